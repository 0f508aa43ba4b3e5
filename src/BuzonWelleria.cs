/*
 * Defines the settings, the saved state and two plain data records for a tool that watches a
 * mailbox folder inside a repository. Config starts from built-in defaults and then overrides them
 * from a key=value file next to the application. Its derived properties build forward-slash
 * repo-relative paths and local absolute paths from Repo and BuzonDirRel. State round-trips a
 * line-based file: three prefixed lines hold flags, and every other non-comment line is a seen id.
 * Both loaders swallow every exception and return whatever was parsed before the failure, so a
 * missing or unreadable file yields defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace BuzonWelleria
{
    sealed class Config
    {
        public string Repo;
        public int IntervalMinutes;
        public string Python;
        public string VoiceScript;
        public string BuzonDirRel;

        /// <summary>
        /// These defaults stay in effect for any key the ini file leaves out, or when the file is
        /// absent.
        /// </summary>
        public Config()
        {
            Repo = @"C:\Users\usuario\Documents\Github\vault_braravik";
            IntervalMinutes = 5;
            Python = @"C:\Python314\python.exe";
            VoiceScript = @"C:\Users\usuario\Documents\GitHub\INFRAESTRUCTURA\scripts\voz_mensaje.py";
            BuzonDirRel = "vault/05-Proyectos/buzon-decisiones";
        }

        /// <summary>
        /// Skips blank lines, lines starting with # or ;, and lines whose '=' is missing or first
        /// (i &lt;= 0). Keys match case-insensitively, unknown keys are ignored, and a repeated key
        /// overwrites the earlier one.
        /// </summary>
        public static Config Load(string appDir)
        {
            Config c = new Config();
            try
            {
                string p = Path.Combine(appDir, "BuzonWelleria.ini");
                if (File.Exists(p))
                {
                    string[] lines = File.ReadAllLines(p, Encoding.UTF8);
                    foreach (string raw in lines)
                    {
                        string s = raw.Trim();
                        if (s.Length == 0 || s.StartsWith("#") || s.StartsWith(";")) continue;
                        int i = s.IndexOf('=');
                        if (i <= 0) continue;
                        string k = s.Substring(0, i).Trim();
                        // Only the first '=' splits the line, so "Repo=a=b" gives the value "a=b".
                        string v = s.Substring(i + 1).Trim();
                        // IntervalMinutes keeps its default of 5 unless the value parses to 1 or
                        // more. BuzonDirRel is normalized, so "x\y\" becomes "x/y", and the *Rel
                        // properties can append "/name" without doubled separators.
                        if (k.Equals("Repo", StringComparison.OrdinalIgnoreCase)) c.Repo = v;
                        else if (k.Equals("IntervalMinutes", StringComparison.OrdinalIgnoreCase)) { int m; if (int.TryParse(v, out m) && m >= 1) c.IntervalMinutes = m; }
                        else if (k.Equals("Python", StringComparison.OrdinalIgnoreCase)) c.Python = v;
                        else if (k.Equals("VoiceScript", StringComparison.OrdinalIgnoreCase)) c.VoiceScript = v;
                        else if (k.Equals("BuzonDirRel", StringComparison.OrdinalIgnoreCase)) c.BuzonDirRel = v.Replace('\\', '/').TrimEnd('/');
                    }
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// The *Rel properties keep '/' separators, while the *Local ones convert to the platform
        /// separator and join with Repo through Path.Combine.
        /// </summary>
        public string RelDirLocal { get { return BuzonDirRel.Replace('/', Path.DirectorySeparatorChar); } }
        public string OpenRel { get { return BuzonDirRel + "/para-opencode.md"; } }
        public string ChatRel { get { return BuzonDirRel + "/para-chatgpt.md"; } }
        public string ReadmeRel { get { return BuzonDirRel + "/README.md"; } }
        public string InboxDirRel { get { return BuzonDirRel + "/chatgpt-a-opencode"; } }
        public string OutboxDirRel { get { return BuzonDirRel + "/opencode-a-chatgpt"; } }
        public string OpenLocal { get { return Path.Combine(Repo, RelDirLocal, "para-opencode.md"); } }
        public string ChatLocal { get { return Path.Combine(Repo, RelDirLocal, "para-chatgpt.md"); } }
        public string ReadmeLocal { get { return Path.Combine(Repo, RelDirLocal, "README.md"); } }
        public string InboxLocal { get { return Path.Combine(Repo, InboxDirRel.Replace('/', Path.DirectorySeparatorChar)); } }
        public string OutboxLocal { get { return Path.Combine(Repo, OutboxDirRel.Replace('/', Path.DirectorySeparatorChar)); } }
    }

    /// <summary>
    /// All four fields start as empty strings rather than null.
    /// </summary>
    sealed class Entry
    {
        public string Id = "";
        public string Tipo = "";
        public string Tema = "";
        public string Fecha = "";
    }

    sealed class State
    {
        public bool Seeded = false;
        public string LastSync = "";
        public bool LastFetchOk = true;
        /// <summary>
        /// Ids that differ only in letter case count as the same entry.
        /// </summary>
        public HashSet<string> Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Prefixes are matched case-sensitively and before the '#' check, so any other non-comment
        /// line is added as a seen id. A missing file gives Seeded false and LastFetchOk true.
        /// </summary>
        public static State Load(string path)
        {
            State st = new State();
            try
            {
                if (!File.Exists(path)) return st;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string raw in lines)
                {
                    string s = raw.Trim();
                    if (s.Length == 0) continue;
                    // 7, 9 and 8 are the lengths of the prefixes, and only an exact "1" reads as
                    // true.
                    if (s.StartsWith("seeded=")) st.Seeded = s.Substring(7) == "1";
                    else if (s.StartsWith("lastsync=")) st.LastSync = s.Substring(9);
                    else if (s.StartsWith("fetchok=")) st.LastFetchOk = s.Substring(8) == "1";
                    else if (!s.StartsWith("#")) st.Seen.Add(s);
                }
            }
            catch { }
            return st;
        }

        /// <summary>
        /// Writes the format Load parses: three flag lines, then one id per line, as UTF-8 without
        /// a BOM. It creates the directory first, and any failure is silently ignored.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                string d = Path.GetDirectoryName(path);
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("seeded=" + (Seeded ? "1" : "0"));
                sb.AppendLine("lastsync=" + LastSync);
                sb.AppendLine("fetchok=" + (LastFetchOk ? "1" : "0"));
                foreach (string id in Seen) sb.AppendLine(id);
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// <summary>
    /// Out and Err start empty rather than null, and TimedOut starts false.
    /// </summary>
    sealed class GitResult
    {
        public int Code;
        public string Out = "";
        public string Err = "";
        public bool TimedOut = false;
    }
}
