using System;
using System.IO;
using Xunit;

namespace BuzonWelleria.Tests
{
    /// <summary>Las reglas en que se apoya la sincronización: el ini y el estado guardado.</summary>
    public class ReglasTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "buzon-reglas-" + Guid.NewGuid().ToString("N"));

        public ReglasTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private Config Cargar(string ini)
        {
            File.WriteAllText(Path.Combine(dir, "BuzonWelleria.ini"), ini);
            return Config.Load(dir);
        }

        [Fact]
        public void ConfigLeeLasClavesSaltaComentariosYValidaElIntervalo()
        {
            Config c = Cargar("# comentario\n; otro = x\nsin igual\n repo = /datos/vault \nIntervalMinutes=7\nPython=/usr/bin/python3\nVoiceScript=/v/voz.py\nBuzonDirRel=vault\\05-Proyectos\\buzon\\\n");
            Assert.Equal("/datos/vault", c.Repo);
            Assert.Equal(7, c.IntervalMinutes);
            Assert.Equal("/usr/bin/python3", c.Python);
            Assert.Equal("/v/voz.py", c.VoiceScript);
            Assert.Equal("vault/05-Proyectos/buzon", c.BuzonDirRel);
            Assert.Equal("vault/05-Proyectos/buzon/chatgpt-a-opencode", c.InboxDirRel);

            Assert.Equal(5, Cargar("IntervalMinutes=0\n").IntervalMinutes);
            Assert.Equal(5, Cargar("IntervalMinutes=cinco\n").IntervalMinutes);
            Assert.Equal("vault/05-Proyectos/buzon-decisiones", Cargar("").BuzonDirRel);
        }

        [Fact]
        public void ElEstadoGuardadoSeLeeIgual()
        {
            string ruta = Path.Combine(dir, "datos", "estado.txt");
            Assert.False(State.Load(ruta).Seeded);

            State st = new State();
            st.Seeded = true;
            st.LastSync = "2026-12-11 10:00";
            st.LastFetchOk = false;
            st.Seen.Add("file:vault/a.md");
            st.Seen.Add("CG-1");
            st.Save(ruta);

            State leido = State.Load(ruta);
            Assert.True(leido.Seeded);
            Assert.Equal("2026-12-11 10:00", leido.LastSync);
            Assert.False(leido.LastFetchOk);
            Assert.Equal(2, leido.Seen.Count);
            Assert.Contains("cg-1", leido.Seen);
            Assert.Contains("file:vault/a.md", leido.Seen);
        }
    }
}
