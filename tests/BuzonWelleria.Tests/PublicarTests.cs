using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BuzonWelleria.Tests
{
    public class PublicarTests
    {
        [Fact]
        public void PublicarDejaElMensajeEnOriginYLaSincronizacionLoCuenta()
        {
            using (VaultDePrueba v = new VaultDePrueba())
            {
                v.Escribir(VaultDePrueba.Buzon + "/README.md", "# Formato\n");
                v.Subir();
                TrayContext app = v.Arrancar("");
                v.EsperarLog("Sync OK.", 1); // que el fetch inicial no pise el pull --rebase

                string detalle;
                Assert.True(app.Publish("", "¿Migración del índice? Sí, ya", "CG-7", "Hola ChatGPT.", out detalle), detalle);
                Assert.Contains("Sync OK. entrada=0 salida=1 fetch=True", v.EsperarLog("Sync OK.", 2));

                string dia = DateTime.Now.ToString("yyyy-MM-dd");
                string archivos = VaultDePrueba.Git(v.Origin, "ls-tree -r --name-only main");
                Match m = Regex.Match(archivos, VaultDePrueba.Buzon + "/opencode-a-chatgpt/" + dia + "/(\\d{8}T\\d{6}Z)_migracion-del-indice-si-ya\\.md");
                Assert.True(m.Success, archivos);
                string id = "OC-" + m.Groups[1].Value + "-001";
                string texto = VaultDePrueba.Git(v.Origin, "show main:" + m.Value);
                Assert.StartsWith("---\nid: " + id + "\nde: OpenCode\npara: ChatGPT\nfecha_utc: ", texto);
                Assert.Contains("\ntipo: decisión\ntema: ¿Migración del índice? Sí, ya\nreferencia: CG-7\n---\n\n# ¿Migración del índice? Sí, ya\n\nHola ChatGPT.\n", texto);
                Assert.Equal(DateTime.Now.ToString("dd-MMM", CultureInfo.InvariantCulture) + ": [buzon] " + id + " ¿Migración del índice? Sí, ya\n", VaultDePrueba.Git(v.Origin, "log -1 --format=%s"));

                // Con tipo propio y sin referencia: no hay línea "referencia:".
                Assert.True(app.Publish("nota", "Sin referencia", "", "Texto.", out detalle), detalle);
                Assert.Contains("Sync OK. entrada=0 salida=2 fetch=True", v.EsperarLog("Sync OK.", 3));
                Assert.Contains("\n+tipo: nota\n+tema: Sin referencia\n+---\n", VaultDePrueba.Git(v.Origin, "show main --format="));
            }
        }

        [Fact]
        public void ConOriginInalcanzablePublicarFallaSinEscribirNada()
        {
            using (VaultDePrueba v = new VaultDePrueba())
            {
                v.Escribir(VaultDePrueba.Buzon + "/README.md", "# Formato\n");
                v.Subir();
                v.Clonar();
                VaultDePrueba.Git(v.Repo, "remote set-url origin " + Path.Combine(v.Raiz, "no-existe.git"));
                TrayContext app = v.Arrancar("");
                v.EsperarLog("fetch=False", 1);

                string detalle;
                Assert.False(app.Publish("", "Tema", "", "Contenido", out detalle));
                Assert.StartsWith("No se pudo actualizar el Vault", detalle);
                Assert.False(Directory.Exists(Path.Combine(v.Repo, VaultDePrueba.Buzon, "opencode-a-chatgpt")));
            }
        }
    }
}
