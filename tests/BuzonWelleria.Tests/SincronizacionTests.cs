using System;
using System.IO;
using Xunit;

namespace BuzonWelleria.Tests
{
    public class SincronizacionTests
    {
        private const string Entrada = VaultDePrueba.Buzon + "/chatgpt-a-opencode/";

        [Fact]
        public void ElPrimerArranqueSiembraEnSilencioYElSiguienteAvisaDelMensajeNuevo()
        {
            using (VaultDePrueba v = new VaultDePrueba())
            {
                v.Escribir(Entrada + "2026-12-10/a.md", "---\ntipo: pregunta\ntema: Uno\n---\n");
                v.Escribir(Entrada + "2026-12-10/b.md", "# Dos\n");
                v.Escribir(Entrada + "_plantilla.md", "no cuenta\n");
                v.Escribir(Entrada + "notas.txt", "no cuenta\n");
                v.Escribir(VaultDePrueba.Buzon + "/para-opencode.md", "# Buzón\n\n## CG-1\n- Tema: Antiguo\n\n## CG-2\n- Tema: Otro\n");
                v.Escribir(VaultDePrueba.Buzon + "/para-chatgpt.md", "## OC-1\n- Tema: x\n");
                v.Escribir(VaultDePrueba.Buzon + "/opencode-a-chatgpt/2026-12-10/r.md", "# Respuesta\n");
                v.Subir();

                // La voz: un guion que anota lo que diría.
                string voz = Path.Combine(v.Raiz, "voz.sh");
                string dicho = Path.Combine(v.Raiz, "voz.txt");
                File.WriteAllText(voz, "printf '%s\\n' \"$@\" > \"" + dicho + "\"\n");
                string iniVoz = "Python=/bin/sh\nVoiceScript=" + voz + "\n";

                v.Arrancar(iniVoz);
                string log = v.EsperarLog("Sync OK.", 1);
                Assert.Contains("Sync OK. entrada=4 salida=2 fetch=True", log);
                Assert.DoesNotContain("Nuevos mensajes", log);
                string[] estado = File.ReadAllLines(v.Estado);
                Assert.Contains("seeded=1", estado);
                Assert.Contains("file:" + Entrada + "2026-12-10/a.md", estado);
                Assert.Contains("file:" + Entrada + "2026-12-10/b.md", estado);
                Assert.Contains("CG-1", estado);
                Assert.Contains("CG-2", estado);
                Assert.Equal(7, estado.Length);
                Assert.False(File.Exists(dicho));

                v.Escribir(Entrada + "2026-12-11/c.md", "---\ntipo: decisión\ntema: Migrar el índice\n---\n");
                v.Subir();
                v.Arrancar(iniVoz);
                log = v.EsperarLog("Sync OK.", 2);
                Assert.Contains("Nuevos mensajes: " + Entrada + "2026-12-11/c.md", log);
                Assert.Contains("Sync OK. entrada=5 salida=2 fetch=True", log);
                Assert.Contains("file:" + Entrada + "2026-12-11/c.md", File.ReadAllLines(v.Estado));
                v.EsperarArchivo(dicho);
                Assert.Contains("Buzón OpenCode: Migrar el índice · decisión", File.ReadAllText(dicho));
            }
        }

        [Fact]
        public void SinOriginLaSincronizacionQuedaSinRedYCuentaElBuzonAntiguoLocal()
        {
            using (VaultDePrueba v = new VaultDePrueba())
            {
                v.Escribir(Entrada + "a.md", "# Uno\n");
                v.Escribir(VaultDePrueba.Buzon + "/para-opencode.md", "## CG-1\n\n## CG-2\n\n## CG-3\n");
                v.Subir();
                v.Clonar();
                VaultDePrueba.Git(v.Repo, "remote remove origin");

                v.Arrancar("");
                Assert.Contains("Sync OK. entrada=3 salida=0 fetch=False", v.EsperarLog("Sync OK.", 1));
            }
        }

        [Fact]
        public void ConElOriginColgadoLaSincronizacionTerminaSinRedAlAgotarseElTiempo()
        {
            using (VaultDePrueba v = new VaultDePrueba())
            {
                v.Escribir(Entrada + "a.md", "# Uno\n");
                v.Subir();
                v.Clonar();
                // Una red muerta: la conexión con origin no responde en más tiempo que el límite del fetch (90 s).
                VaultDePrueba.Git(v.Repo, "remote set-url origin ssh://localhost/origin.git");
                VaultDePrueba.Git(v.Repo, "config core.sshCommand \"sleep 150; :\"");

                v.Arrancar("");
                Assert.Contains("Sync OK. entrada=1 salida=0 fetch=False", v.EsperarLog("Sync OK.", 1));
            }
        }
    }
}
