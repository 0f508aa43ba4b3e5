using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BuzonWelleria.Tests
{
    /// <summary>
    /// Vault temporal para las pruebas: un origin desnudo en esta máquina, el clon desde el que
    /// "ChatGPT" sube mensajes y, al arrancar, el clon del programa con su ini y su carpeta de datos.
    /// </summary>
    sealed class VaultDePrueba : IDisposable
    {
        public const string Buzon = "vault/05-Proyectos/buzon-decisiones";

        public readonly string Raiz;
        public readonly string Origin;
        public readonly string ChatGpt;
        public readonly string Repo;
        public readonly string Datos;
        private readonly string ini;

        public VaultDePrueba()
        {
            Raiz = Path.Combine(Path.GetTempPath(), "buzon-prueba-" + Guid.NewGuid().ToString("N"));
            Origin = Path.Combine(Raiz, "origin.git");
            ChatGpt = Path.Combine(Raiz, "chatgpt");
            Repo = Path.Combine(Raiz, "vault");
            Datos = Path.Combine(Raiz, "config", "BuzonWelleria");
            ini = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "BuzonWelleria.ini");
            Directory.CreateDirectory(Raiz);
            Git(Raiz, "init -q --bare -b main origin.git");
            Git(Raiz, "clone -q origin.git chatgpt");
            Git(ChatGpt, "config user.name ChatGPT");
            Git(ChatGpt, "config user.email chatgpt@localhost");
        }

        public string Log { get { return Path.Combine(Datos, "buzon.log"); } }
        public string Estado { get { return Path.Combine(Datos, "estado.txt"); } }

        public static string Git(string dir, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("git", args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                string salida = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("git " + args + ": " + error);
                return salida;
            }
        }

        /// <summary>Escribe un archivo en el clon de ChatGPT.</summary>
        public void Escribir(string rel, string texto)
        {
            string p = Path.Combine(ChatGpt, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, texto, new UTF8Encoding(false));
        }

        /// <summary>ChatGPT commitea y empuja a origin lo escrito.</summary>
        public void Subir()
        {
            Git(ChatGpt, "add -A");
            Git(ChatGpt, "commit -q -m mensajes");
            Git(ChatGpt, "push -q origin main");
        }

        public void Clonar()
        {
            Git(Raiz, "clone -q origin.git vault");
            Git(Repo, "config user.name OpenCode");
            Git(Repo, "config user.email opencode@localhost");
        }

        /// <summary>Arranca el programa como Program.Main, con su ini junto al ejecutable y sus datos en el Vault temporal.</summary>
        public TrayContext Arrancar(string iniExtra)
        {
            if (!Directory.Exists(Repo)) Clonar();
            File.WriteAllText(ini, "# prueba\nRepo=" + Repo + "\n" + iniExtra, new UTF8Encoding(false));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Raiz, "config"));
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            return new TrayContext();
        }

        /// <summary>Espera a que el log tenga 'veces' líneas con 'texto' y lo devuelve.</summary>
        public string EsperarLog(string texto, int veces)
        {
            for (int i = 0; i < 1200; i++)
            {
                string log = File.Exists(Log) ? File.ReadAllText(Log) : "";
                if (log.Split('\n').Count(delegate(string l) { return l.Contains(texto); }) >= veces) return log;
                Thread.Sleep(100);
            }
            throw new TimeoutException("El log no llegó a tener " + veces + " vez/veces: " + texto);
        }

        public void EsperarArchivo(string ruta)
        {
            for (int i = 0; i < 100 && !File.Exists(ruta); i++) Thread.Sleep(100);
        }

        public void Dispose()
        {
            File.Delete(ini);
            try { Directory.Delete(Raiz, true); } catch { }
        }
    }
}
