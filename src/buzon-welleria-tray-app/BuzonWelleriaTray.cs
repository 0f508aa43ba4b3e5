/*
 * Runs a Windows tray app that polls a git repository's origin/main for markdown messages in an
 * inbox folder and in a legacy file, and pops a balloon (plus an optional spoken copy through a
 * Python script) when unseen ones appear. The constructor loads config and saved state, builds the
 * menu and icon, starts a timer and runs a first silent sync. Each timer tick or menu request goes
 * through StartSync, which runs DoSync on a background thread guarded by the busy flag. DoSync
 * compares message ids against the persisted Seen set and posts UI changes back through the
 * captured SynchronizationContext. Publish pulls with rebase, writes one new outbox file, then
 * adds, commits and pushes it before triggering another sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BuzonWelleria
{
    /// <summary>
    /// Aplicación de bandeja del Buzón Welleria. Comprueba periódicamente los mensajes que
    /// ChatGPT deja para OpenCode (y el buzón antiguo para-opencode.md), avisa con un
    /// globo de bandeja cuando hay correos nuevos, y permite publicar un mensaje nuevo
    /// para ChatGPT.
    ///
    /// Regla del buzón: el mensaje informa, no autoriza.
    /// </summary>
    internal sealed class TrayContext : ApplicationContext
    {
        // ------------------------------------------------------------------ estado

        private readonly string appDir;
        /// <summary>
        /// Per-user folder under ApplicationData that holds the state file and the log, kept apart
        /// from the repository; the constructor creates it if missing.
        /// </summary>
        private readonly string dataDir;
        private readonly string statePath;
        private readonly string logPath;
        private readonly Config cfg;
        /// <summary>
        /// Persists Seeded, the Seen id set, LastSync and LastFetchOk across runs; DoSync writes it
        /// at the end of each sync that reaches that point without an exception.
        /// </summary>
        private readonly State state;

        private readonly NotifyIcon ni;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Captured once in the constructor; while it is null, Ui() drops every action, so no
        /// balloon or tooltip update is shown.
        /// </summary>
        private readonly SynchronizationContext ui;

        /// <summary>
        /// Set by StartSync and cleared in DoSync's finally block; it is read on the UI thread and
        /// written on the sync thread.
        /// </summary>
        private volatile bool busy = false;
        /// <summary>
        /// Inbox count: new-style inbox files plus legacy inbox entries, as of the last completed
        /// sync.
        /// </summary>
        private int countOpen = 0;
        /// <summary>
        /// Outbox count: outbox files plus legacy outbox entries.
        /// </summary>
        private int countChat = 0;
        /// <summary>
        /// Placeholder until the first sync finishes; afterwards it holds the local HH:mm, with "
        /// (offline)" appended when the fetch failed.
        /// </summary>
        private string lastSyncText = "sin sincronizar";
        private bool lastFetchOk = true;

        // ------------------------------------------------------------------ ciclo de vida

        public TrayContext()
        {
            appDir = Path.GetDirectoryName(Application.ExecutablePath);
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BuzonWelleria");
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            statePath = Path.Combine(dataDir, "estado.txt");
            logPath = Path.Combine(dataDir, "buzon.log");

            cfg = Config.Load(appDir);
            state = State.Load(statePath);

            // Must be read here, on the thread that runs the tray, because DoSync runs on a
            // separate thread where this context would not be the current one.
            ui = SynchronizationContext.Current; // contexto del hilo de UI de la bandeja

            // --- Menú contextual (clic derecho) ---
            ContextMenuStrip menu = new ContextMenuStrip();
            // Each menu handler runs on the UI thread; OpenPath shows a warning box instead of
            // launching anything when the target does not exist.
            menu.Items.Add("Abrir bandeja de entrada (ChatGPT → OpenCode)", null, delegate { OpenPath(cfg.InboxLocal); });
            menu.Items.Add("Abrir bandeja de salida (OpenCode → ChatGPT)", null, delegate { OpenPath(cfg.OutboxLocal); });
            menu.Items.Add("Abrir buzón antiguo (para-opencode.md)", null, delegate { OpenPath(cfg.OpenLocal); });
            menu.Items.Add("Abrir formato del buzón (README)", null, delegate { OpenPath(cfg.ReadmeLocal); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Publicar en Buzón ChatGPT...", null, delegate { ShowPublish(); });
            // Passing true makes DoSync report every outcome by balloon, including "no news" and
            // errors; timer-driven syncs stay silent unless messages arrive.
            menu.Items.Add("Sincronizar ahora", null, delegate { StartSync(true); });
            menu.Items.Add("Estado", null, delegate { ShowStatus(); });
            menu.Items.Add("Abrir carpeta del Vault", null, delegate { OpenPath(cfg.Repo); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Salir", null, delegate { ExitApp(); });

            // --- Icono de bandeja ---
            Icon icon;
            // Fallback chain: buzon.ico next to the executable, then the executable's own
            // associated icon, then the generic application icon, so the tray entry always has an
            // image.
            try
            {
                icon = new Icon(Path.Combine(appDir, "buzon.ico"));
            }
            catch
            {
                try { icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { icon = SystemIcons.Application; }
            }

            ni = new NotifyIcon();
            ni.Icon = icon;
            ni.Text = "Buzón Welleria";
            ni.ContextMenuStrip = menu;
            ni.Visible = true;
            // Double-clicking the icon and clicking a balloon both open the legacy file, not the
            // inbox folder.
            ni.DoubleClick += delegate { OpenPath(cfg.OpenLocal); };
            ni.BalloonTipClicked += delegate { OpenPath(cfg.OpenLocal); };

            // --- Temporizador de auto-comprobación ---
            timer = new System.Windows.Forms.Timer();
            // Clamped to at least one minute: IntervalMinutes of 0 or -3 gives 60000 ms, and 5
            // gives 300000 ms.
            timer.Interval = Math.Max(1, cfg.IntervalMinutes) * 60 * 1000;
            timer.Tick += delegate { StartSync(false); };
            timer.Start();

            Log("Arranque. Repo=" + cfg.Repo + " intervalo=" + cfg.IntervalMinutes + "min");
            UpdateTooltip();
            // Not manual, so nothing is shown unless new messages arrive; on the very first run
            // seeding suppresses even that.
            StartSync(false); // comprobación inicial silenciosa
        }

        // ------------------------------------------------------------------ registro y utilidades básicas

        private void Log(string msg)
        {
            try
            {
                // One timestamped line per call, UTF-8 without a byte-order mark; write failures
                // are swallowed so logging can never break a sync or a publish.
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>Ejecuta en el hilo de UI (para tocar el NotifyIcon desde el del sync).</summary>
        private void Ui(Action a)
        {
            // Post queues the action on the UI thread and returns at once, so the sync thread
            // never waits on the UI; exceptions inside the action are swallowed.
            if (ui != null) ui.Post(delegate(object o) { try { a(); } catch { } }, null);
        }

        /// <summary>Globo de bandeja.</summary>
        private void Notify(string title, string text)
        {
            Ui(delegate
            {
                try
                {
                    ni.BalloonTipTitle = title;
                    ni.BalloonTipText = text;
                    ni.BalloonTipIcon = ToolTipIcon.Info;
                    ni.ShowBalloonTip(12000);
                }
                catch { }
            });
        }

        private void UpdateTooltip()
        {
            Ui(delegate
            {
                try
                {
                    // Example: 3 inbox, 5 outbox and a failed fetch give "Buzón Welleria · OC=3 ·
                    // CG=5 · 14:05 (offline) (sin red)", which is 56 characters, so both offline
                    // markers appear.
                    string tip = "Buzón Welleria · OC=" + countOpen + " · CG=" + countChat + " · " + lastSyncText + (lastFetchOk ? "" : " (sin red)");
                    // Cut to 63 characters, the longest text the NotifyIcon.Text setter accepts;
                    // longer text would throw inside the catch and leave the old tooltip.
                    if (tip.Length > 63) tip = tip.Substring(0, 63);
                    ni.Text = tip;
                }
                catch { }
            });
        }

        // ------------------------------------------------------------------ sincronización (hilo de fondo)

        private void StartSync(bool manual)
        {
            // A tick or click that arrives during a running sync is dropped rather than queued;
            // only a manual request tells the user why.
            if (busy)
            {
                if (manual) Notify("Buzón Welleria", "Ya hay una sincronización en curso.");
                return;
            }
            busy = true;
            // Temporary tooltip for manual syncs; UpdateTooltip near the end of DoSync replaces it
            // once the sync completes.
            if (manual) Ui(delegate { try { ni.Text = "Buzón Welleria · sincronizando..."; } catch { } });
            // A background thread, so git calls never freeze the tray menu and the thread does not
            // keep the process alive on exit.
            Thread t = new Thread(delegate() { DoSync(manual); });
            t.IsBackground = true;
            t.Name = "BuzonSync";
            t.Start();
        }

        private void DoSync(bool manual)
        {
            try
            {
                // Taken at the start, so the displayed sync time is when the sync began rather
                // than when slow git calls ended.
                string nowStr = DateTime.Now.ToString("HH:mm");

                // A failed fetch is not fatal: later reads use whatever origin/main already held
                // locally, and the legacy files fall back to the working-tree copies.
                GitResult fetch = RunGit("fetch --quiet origin main", 90000);
                lastFetchOk = (fetch.Code == 0 && !fetch.TimedOut);

                // --- Bandeja de entrada (nuevo buzón): un archivo .md por mensaje ---
                List<Entry> inboxFiles = ListRemoteMessages(cfg.InboxDirRel);
                // Legado: para-opencode.md
                List<Entry> inboxLegacy = ParseEntries(GitShowOrLocal(cfg.OpenRel, cfg.OpenLocal));

                // --- Bandeja de salida: solo contadores ---
                int countOutboxFiles = CountRemoteFiles(cfg.OutboxDirRel);
                // Only the number of legacy outbox entries matters; their contents are never
                // compared against Seen.
                int countOutboxLegacy = ParseEntries(GitShowOrLocal(cfg.ChatRel, cfg.ChatLocal)).Count;

                // Collects only ids not present in Seen, in inbox-file order first and then legacy
                // order; it drives the balloon, log line and voice.
                List<Entry> justArrived = new List<Entry>();

                // First run: everything already present is marked seen, so a fresh install does
                // not announce the whole history.
                if (!state.Seeded)
                {
                    // Primer arranque: marcar todo como ya visto, sin avisar.
                    foreach (Entry e in inboxFiles) state.Seen.Add("file:" + e.Id);
                    // Legacy ids are stored bare while file ids carry the "file:" prefix, so a
                    // path and a "## " heading with the same text cannot mask each other in Seen.
                    foreach (Entry e in inboxLegacy) state.Seen.Add(e.Id);
                    state.Seeded = true;
                    if (manual) Notify("Buzón Welleria", "Buzón OpenCode inicializado con " + inboxFiles.Count + " correo(s) y " + inboxLegacy.Count + " entrada(s) antiguas.");
                }
                else
                {
                    foreach (Entry e in inboxFiles)
                    {
                        // Adding to Seen in the same pass means each message is announced once; a
                        // later sync finds it already seen.
                        if (!state.Seen.Contains("file:" + e.Id))
                        {
                            state.Seen.Add("file:" + e.Id);
                            justArrived.Add(e);
                        }
                    }
                    foreach (Entry e in inboxLegacy)
                    {
                        if (!state.Seen.Contains(e.Id))
                        {
                            state.Seen.Add(e.Id);
                            justArrived.Add(e);
                        }
                    }

                    if (justArrived.Count > 0)
                    {
                        StringBuilder body = new StringBuilder();
                        // One new message gives its topic and type, for example "Plan semanal ·
                        // decisión"; several give "N mensajes nuevos de ChatGPT." plus the topic
                        // of justArrived[0].
                        if (justArrived.Count == 1)
                        {
                            Entry e = justArrived[0];
                            body.Append(e.Tema.Length > 0 ? e.Tema : "(sin tema)");
                            if (e.Tipo.Length > 0) body.Append(" · " + e.Tipo);
                        }
                        else
                        {
                            body.Append(justArrived.Count + " mensajes nuevos de ChatGPT.");
                            // justArrived[0] is the new inbox file with the highest path, since
                            // ListRemoteMessages sorts newest first; only when no file is new does
                            // it come from the legacy file.
                            if (justArrived[0].Tema.Length > 0) body.Append(" Último: " + justArrived[0].Tema);
                        }
                        string msg = body.ToString();
                        // Example: a 300-character body becomes its first 237 characters plus
                        // "...", exactly 240.
                        if (msg.Length > 240) msg = msg.Substring(0, 237) + "...";
                        Notify("Nuevo mensaje de ChatGPT", msg);
                        Log("Nuevos mensajes: " + JoinIds(justArrived));
                        Speak(msg);
                    }
                }

                // Saved even when nothing arrived, so LastSync moves forward; if an earlier step
                // throws, the in-memory Seen additions are written only by a later successful
                // sync.
                state.LastSync = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                state.LastFetchOk = lastFetchOk;
                state.Save(statePath);

                // Counts and text are updated only here, so after an exception the tooltip keeps
                // the previous sync's figures.
                countOpen = inboxFiles.Count + inboxLegacy.Count;
                countChat = countOutboxFiles + countOutboxLegacy;
                lastSyncText = nowStr;
                if (!lastFetchOk) lastSyncText = nowStr + " (offline)";
                UpdateTooltip();

                // Only manual syncs confirm an empty result; automatic ones stay silent.
                if (manual && justArrived.Count == 0) Notify("Buzón Welleria", "Sin novedades en el Buzón OpenCode.");
                Log("Sync OK. entrada=" + countOpen + " salida=" + countChat + " fetch=" + lastFetchOk);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and only manual syncs show it to the user.
                Log("ERROR sync: " + ex.Message);
                if (manual) Notify("Buzón Welleria", "Error al sincronizar: " + ex.Message);
            }
            finally
            {
                // Runs on success, on an exception and after every early path, so a failed sync
                // never blocks later ones.
                busy = false;
            }
        }

        /// <summary>
        /// Comma-separated ids for the log, for example "a.md, b.md"; an empty list gives "".
        /// </summary>
        private static string JoinIds(List<Entry> list)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(list[i].Id);
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ voz opcional

        private void Speak(string text)
        {
            try
            {
                // Voice is optional: with no script file present, nothing is started.
                if (!File.Exists(cfg.VoiceScript)) return;
                string py = cfg.Python;
                // A configured interpreter path that does not exist falls back to "python"
                // resolved through PATH.
                if (!File.Exists(py))
                {
                    // Si el Python configurado no existe, usar 'python' del PATH.
                    py = "python";
                }
                // No bloqueamos: fire-and-forget.
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = py;
                // Script path and text are each passed through Quote, so a topic containing
                // spaces, quotes or trailing backslashes stays a single argument.
                psi.Arguments = Quote(cfg.VoiceScript) + " " + Quote("Buzón OpenCode: " + text) + " --tipo default";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // The process is neither awaited nor disposed, and a failure to start it is
                // swallowed.
                Process.Start(psi);
            }
            catch { }
        }

        // ------------------------------------------------------------------ Git

        /// <summary>Lee un fichero desde 'origin/main' sin tocar el árbol de trabajo. Null si falla o no existe.</summary>
        private string GitShow(string relPath)
        {
            // Reads the blob from the local remote-tracking ref, so the content is only as fresh
            // as the last successful fetch.
            GitResult r = RunGit("show " + Quote("origin/main:" + relPath), 30000);
            // A non-zero exit (missing path or ref) or a timeout returns null, so callers can tell
            // "unreadable" apart from an empty file.
            if (r.Code == 0 && !r.TimedOut) return r.Out;
            return null;
        }

        /// <summary>Intenta desde origin/main; si no, lee el fichero local.</summary>
        private string GitShowOrLocal(string relPath, string localPath)
        {
            string t = GitShow(relPath);
            if (t != null) return t;
            // SafeRead returns "" for a missing or unreadable file, so callers always get a
            // non-null string here.
            return SafeRead(localPath);
        }

        /// <summary>Lista ficheros .md bajo un directorio del repo (en origin/main), excluyendo los que empiezan por '_'. Vacío si no hay.</summary>
        private List<string> ListRemoteFileNames(string relDir)
        {
            List<string> res = new List<string>();
            // -r walks subfolders, so dated subfolders such as those Publish creates are listed;
            // "--" marks the rest as a path even if it starts with a dash.
            GitResult r = RunGit("ls-tree -r --name-only origin/main -- " + Quote(relDir), 30000);
            if (r.Code != 0 || r.TimedOut) return res;
            // Newlines are normalised before splitting, so CRLF, CR and LF output all produce the
            // same lines.
            string[] lines = r.Out.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (!line.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;
                // Takes the text after the last '/', or the whole line when there is none, because
                // LastIndexOf returns -1 and -1 + 1 = 0.
                string fname = line.Substring(line.LastIndexOf('/') + 1);
                // Only the file name is checked: "x/_index.md" is skipped, while "x/_drafts/a.md"
                // is kept.
                if (fname.StartsWith("_")) continue; // no cuentan como mensaje
                // Keeps the full repository-relative path, which GitShow needs and which becomes
                // the stable Entry id.
                res.Add(line);
            }
            return res;
        }

        /// <summary>Cuenta los ficheros .md de un directorio remoto.</summary>
        private int CountRemoteFiles(string relDir)
        {
            return ListRemoteFileNames(relDir).Count;
        }

        /// <summary>Lista los mensajes de un directorio remoto como Entry (id = ruta del fichero; id estable para no re-avisar).</summary>
        private List<Entry> ListRemoteMessages(string relDir)
        {
            List<Entry> res = new List<Entry>();
            List<string> files = ListRemoteFileNames(relDir);
            foreach (string path in files)
            {
                // One git show per file on every sync; a null result leaves every front-matter
                // field empty and the topic falls back to the file name.
                string content = GitShow(path);
                Entry e = new Entry();
                e.Id = path;
                e.Tipo = ExtractFront(content, "tipo");
                e.Fecha = ExtractFront(content, "fecha_utc");
                // Topic fallback order: front-matter "tema", then "topic", then the first "# "
                // heading, then the bare file name.
                string tema = ExtractFront(content, "tema");
                if (tema.Length == 0) tema = ExtractFront(content, "topic");
                if (tema.Length == 0) tema = ExtractHeading(content);
                if (tema.Length == 0) tema = path.Substring(path.LastIndexOf('/') + 1);
                e.Tema = tema;
                res.Add(e);
            }
            // Orden inverso por ruta: más recientes primero.
            res.Sort(delegate(Entry a, Entry b)
            {
                // Arguments are swapped for a descending ordinal sort, so paths beginning with a
                // date or timestamp come out newest first regardless of culture.
                return string.CompareOrdinal(b.Id, a.Id);
            });
            return res;
        }

        /// <summary>
        /// Front matter counts only when the first line, after trimming, is exactly "---"; scanning
        /// stops at the closing "---". The first key matching case-insensitively wins, and its
        /// value is everything after the first colon, so "tema: a: b" gives "a: b".
        /// </summary>
        private static string ExtractFront(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != "---") return "";
            int i = 1;
            while (i < lines.Length)
            {
                string s = lines[i].Trim();
                if (s == "---") break;
                int colon = s.IndexOf(':');
                if (colon > 0)
                {
                    string k = s.Substring(0, colon).Trim();
                    if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return s.Substring(colon + 1).Trim();
                }
                i++;
            }
            return "";
        }

        /// <summary>
        /// Returns the first line starting with "# " anywhere in the text; "## x" does not match
        /// because its second character is '#'.
        /// </summary>
        private static string ExtractHeading(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string raw in lines)
            {
                string s = raw.Trim();
                if (s.StartsWith("# ")) return s.Substring(2).Trim();
            }
            return "";
        }

        // ------------------------------------------------------------------ publicar (OpenCode → ChatGPT), un archivo por mensaje

        /// <summary>slug a partir del tema: ASCII, minúsculas, sin tildes, separadores '-', máx 60, '-' recortado.</summary>
        private static string Slugify(string texto)
        {
            // Null, or text with no ASCII letters or digits, yields "mensaje".
            if (texto == null) return "mensaje";
            // FormD splits accented letters into a base letter plus a combining mark, and the next
            // check drops the mark: "Canción" becomes "cancion".
            string formD = texto.Normalize(NormalizationForm.FormD);
            StringBuilder sinTildes = new StringBuilder();
            bool lastDash = false;
            foreach (char ch in formD.ToLowerInvariant())
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    sinTildes.Append(ch);
                    lastDash = false;
                }
                else if (sinTildes.Length > 0 && !lastDash)
                {
                    sinTildes.Append('-');
                    lastDash = true;
                }
            }
            string slug = sinTildes.ToString().Trim('-');
            if (slug.Length == 0) slug = "mensaje";
            if (slug.Length > 60)
            {
                // Cut to 60 and then trimmed again, so a cut that lands on a dash leaves 59
                // characters or fewer.
                slug = slug.Substring(0, 60).Trim('-');
            }
            return slug;
        }

        /// <summary>
        /// Writes the front-matter keys that ExtractFront reads (tipo, fecha_utc, tema), so
        /// published files parse like incoming ones; an empty tipo defaults to "decisión" and an
        /// empty referencia line is omitted. tipo and referencia must not be null, because their
        /// Length is read.
        /// </summary>
        private static string BuildMessage(string id, string iso, string tipo, string tema, string referencia, string contenido)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---");
            sb.AppendLine("id: " + id);
            sb.AppendLine("de: OpenCode");
            sb.AppendLine("para: ChatGPT");
            sb.AppendLine("fecha_utc: " + iso);
            sb.AppendLine("tipo: " + (tipo.Length > 0 ? tipo : "decisión"));
            sb.AppendLine("tema: " + tema);
            if (referencia.Length > 0) sb.AppendLine("referencia: " + referencia);
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine("# " + tema);
            sb.AppendLine();
            sb.AppendLine(contenido);
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Returns "" for a missing file or any read error, and never null.
        /// </summary>
        private static string SafeRead(string path)
        {
            try
            {
                if (File.Exists(path)) return File.ReadAllText(path, Encoding.UTF8);
            }
            catch { }
            return "";
        }

        // ------------------------------------------------------------------ Git (proceso git.exe, salida UTF-8, timeout)

        private GitResult RunGit(string args, int timeoutMs)
        {
            GitResult r = new GitResult();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "git.exe";
                // Both -C and WorkingDirectory point git at the repository, so relative paths in
                // args resolve against it.
                psi.Arguments = "-C " + Quote(cfg.Repo) + " " + args;
                psi.WorkingDirectory = cfg.Repo;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // The encoding setters are guarded, so a runtime that rejects them still runs git
                // with default decoding.
                try
                {
                    psi.StandardOutputEncoding = Encoding.UTF8;
                    psi.StandardErrorEncoding = Encoding.UTF8;
                }
                catch { }
                Process proc = new Process();
                proc.StartInfo = psi;
                proc.Start();
                // Both pipes are drained asynchronously before the wait, so git cannot stall
                // writing to a full stderr pipe while stdout is awaited.
                System.Threading.Tasks.Task<string> readOut = proc.StandardOutput.ReadToEndAsync();
                System.Threading.Tasks.Task<string> readErr = proc.StandardError.ReadToEndAsync();
                bool done = proc.WaitForExit(timeoutMs);
                if (!done)
                {
                    r.TimedOut = true;
                    try { proc.Kill(); } catch { }
                }
                // After a timeout the output is discarded; with a timeout of 90000 the error reads
                // "git no terminó en 90 s.".
                r.Out = done ? readOut.Result : "";
                r.Err = done ? readErr.Result : "git no terminó en " + (timeoutMs / 1000) + " s.";
                // ExitCode can throw right after Kill if the process has not exited yet, and then
                // -1 is used.
                try { r.Code = proc.ExitCode; } catch { r.Code = -1; }
                proc.Dispose();
            }
            catch (Exception ex)
            {
                // Failing to start git at all, for example when git.exe is not on PATH, yields
                // code -1, which every caller treats as failure.
                r.Code = -1;
                r.Err = ex.Message;
            }
            return r;
        }

        /// <summary>Comillas dobles estilo CommandLineToArgvW: escapar '"' como '\"' y duplicar las barras invertidas que preceden a una comilla.</summary>
        private static string Quote(string s)
        {
            // Backslashes are doubled only before a quote or the closing quote: C:\dir\ becomes
            // "C:\dir\\", and a"b becomes "a\"b".
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in s)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"') sb.Append('\\', backslashes * 2 + 1);
                else sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Legacy format: each "## " line starts an entry whose id is the heading text, and "-
        /// Tema:", "- Tipo:" and "- Fecha UTC:" lines fill its fields. Lines before the first
        /// heading are ignored, and duplicate headings produce duplicate entries.
        /// </summary>
        private static List<Entry> ParseEntries(string text)
        {
            List<Entry> list = new List<Entry>();
            if (string.IsNullOrEmpty(text)) return list;
            // Normalizar saltos de línea a '\n'.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            Entry cur = null;
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                if (line.StartsWith("## "))
                {
                    if (cur != null) list.Add(cur);
                    cur = new Entry();
                    cur.Id = line.Substring(3).Trim();
                }
                else if (cur != null)
                {
                    string trimmed = line.Trim();
                    // 7 is the length of "- Tema:" and "- Tipo:", and 12 the length of "- Fecha
                    // UTC:", so the substring starts right after each label.
                    if (trimmed.StartsWith("- Tema:")) cur.Tema = trimmed.Substring(7).Trim();
                    else if (trimmed.StartsWith("- Tipo:")) cur.Tipo = trimmed.Substring(7).Trim();
                    else if (trimmed.StartsWith("- Fecha UTC:")) cur.Fecha = trimmed.Substring(12).Trim();
                }
            }
            // The last entry has no following heading to flush it, so it is added here.
            if (cur != null) list.Add(cur);
            return list;
        }

        // ------------------------------------------------------------------ diálogo de publicar

        private void ShowPublish()
        {
            // PublishForm receives this context and the config; using disposes it when the modal
            // dialog closes.
            using (PublishForm form = new PublishForm(this, cfg))
            {
                form.ShowDialog();
            }
        }

        /// <summary>Actualiza el Vault, escribe el mensaje en un archivo nuevo de la bandeja de salida, lo commitea y lo empuja.</summary>
        internal bool Publish(string tipo, string tema, string referencia, string contenido, out string detalle)
        {
            // Every failure path returns false with detalle naming the step that failed; the
            // caller shows detalle either way.
            detalle = "";
            try
            {
                // 1. Actualizar la rama del Vault antes de tocar nada.
                GitResult pull = RunGit("pull --rebase origin main", 90000);
                // A failed pull aborts before any file is written, so the working tree is left
                // untouched.
                if (pull.Code != 0)
                {
                    detalle = "No se pudo actualizar el Vault (git pull --rebase).\n" + Trim(pull.Err) + "\n" + Trim(pull.Out);
                    Log("Publish pull error: " + Trim(pull.Err));
                    return false;
                }

                // 2. Calcular fecha y slug, evitando colisiones de fichero.
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
                // Two UTC formats: the compact stamp is used in ids and file names, the ISO form
                // in the fecha_utc front-matter field.
                string iso = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                string id = "OC-" + stamp + "-001";

                // The folder uses the local date while the stamp uses UTC, so near midnight the
                // folder's day and the stamp's day can differ.
                string dayStr = DateTime.Now.ToString("yyyy-MM-dd");
                string slug = Slugify(tema);

                // Forward slashes for git; absPath converts them to the platform separator for
                // file checks and writing.
                string relPath = cfg.OutboxDirRel + "/" + dayStr + "/" + stamp + "_" + slug + ".md";
                string absPath = Path.Combine(cfg.Repo, relPath.Replace('/', Path.DirectorySeparatorChar));

                int intento = 1;
                // The first file has no numeric suffix in its name but an id ending "-001"; a
                // collision gives "-002" in both the id and the file name, and so on.
                while (File.Exists(absPath))
                {
                    intento++;
                    id = "OC-" + stamp + "-" + intento.ToString("000");
                    relPath = cfg.OutboxDirRel + "/" + dayStr + "/" + stamp + "-" + intento.ToString("000") + "_" + slug + ".md";
                    absPath = Path.Combine(cfg.Repo, relPath.Replace('/', Path.DirectorySeparatorChar));
                }

                string parent = Path.GetDirectoryName(absPath);
                if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);

                // 3. Escribir el mensaje en su fichero propio.
                File.WriteAllText(absPath, BuildMessage(id, iso, tipo, tema, referencia, contenido), new UTF8Encoding(false));

                // 4. Añadir exactamente ese fichero y commitear con ruta explícita.
                GitResult add = RunGit("add -- " + Quote(relPath), 60000);
                // If add fails, the new file stays on disk, unstaged.
                if (add.Code != 0)
                {
                    detalle = "git add falló:\n" + Trim(add.Err);
                    return false;
                }

                // Commit subject: day and invariant-culture month abbreviation, "[buzon]", the id
                // and the topic.
                string msg = DateTime.Now.ToString("dd-MMM", CultureInfo.InvariantCulture) + ": [buzon] " + id + " " + tema;
                // The trailing path restricts the commit to this one file, so anything else
                // already staged stays out of it.
                GitResult commit = RunGit("commit -m " + Quote(msg) + " -- " + Quote(relPath), 60000);
                // A non-zero exit whose stdout says "nothing to commit" is accepted and the push
                // still runs.
                if (commit.Code != 0 && commit.Out.IndexOf("nothing to commit", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    detalle = "git commit falló:\n" + Trim(commit.Err) + "\n" + Trim(commit.Out);
                    return false;
                }

                // A failed push leaves the commit local; detalle says so explicitly.
                GitResult push = RunGit("push origin main", 120000);
                if (push.Code != 0)
                {
                    detalle = "Mensaje guardado y commiteado en local, pero el push falló:\n" + Trim(push.Err);
                    Log("Publish push error: " + Trim(push.Err));
                    return false;
                }

                Log("Publicado " + id + " en " + relPath);
                detalle = "Publicado en el Buzón ChatGPT.\nID: " + id + "\nArchivo: " + relPath;
                // If a sync is already running, this request is silently dropped by the busy
                // check.
                StartSync(false); // que el contador y el tooltip se actualicen
                return true;
            }
            catch (Exception ex)
            {
                detalle = "Error: " + ex.Message;
                Log("Publish exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the highest "-NNN" suffix following OC-&lt;stamp&gt; in existing and returns the
        /// next one: with "-001" and "-004" present it returns "OC-&lt;stamp&gt;-005". The stamp is
        /// regex-escaped, so its characters match literally.
        /// </summary>
        private static string BuildUniqueId(string existing, string stamp)
        {
            string baseId = "OC-" + stamp;
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("OC-" + System.Text.RegularExpressions.Regex.Escape(stamp) + "-(\\d+)");
            int maxN = 0;
            foreach (System.Text.RegularExpressions.Match m in rx.Matches(existing))
            {
                int v;
                if (int.TryParse(m.Groups[1].Value, out v) && v > maxN) maxN = v;
            }
            return baseId + "-" + (maxN + 1).ToString("000");
        }

        /// <summary>
        /// Null gives "", and long git output is capped for dialogs: 800 characters become 497 plus
        /// "...", exactly 500.
        /// </summary>
        private static string Trim(string s)
        {
            if (s == null) return "";
            s = s.Trim();
            if (s.Length > 500) s = s.Substring(0, 497) + "...";
            return s;
        }

        private void ShowStatus()
        {
            // Counts and times come from the last completed sync, not from a fresh read.
            string txt = "Buzón Welleria\n\nVault: " + cfg.Repo + "\nBandeja de entrada (ChatGPT → OpenCode): " + countOpen + " correo(s) + legado\nBandeja de salida (OpenCode → ChatGPT): " + countChat + " correo(s) + legado\nÚltima sincronización: " + state.LastSync + "\nRed: " + (lastFetchOk ? "OK" : "sin conexión") + "\nIntervalo: " + cfg.IntervalMinutes + " min\n\nEl buzón informa, no autoriza. No se ejecuta nada automáticamente.";
            MessageBox.Show(txt, "Buzón Welleria", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OpenPath(string path)
        {
            try
            {
                // The existence check runs first, so a misconfigured path shows a warning instead
                // of an error from the shell.
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    MessageBox.Show("No existe:\n" + path, "Buzón Welleria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = path;
                // Shell execution opens files in their associated application and folders in the
                // file explorer.
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir:\n" + ex.Message, "Buzón Welleria", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExitApp()
        {
            try { timer.Stop(); } catch { }
            // Hiding the icon before disposing it removes it from the tray at once; ExitThread
            // then ends the message loop, and any running sync thread is a background thread.
            try { ni.Visible = false; ni.Dispose(); } catch { }
            ExitThread();
        }
    }
}
