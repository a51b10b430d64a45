/*
 * Gets the game client folder ready and runs an external login helper executable. It moves a
 * legacy copy of the helper into the System folder, regenerates the helper's ini file and sets the
 * engine's language key. It can also check credentials against a portal URL. RunHeadlessLoginAsync
 * then starts the helper with quoted command-line arguments and reads its output and exit code,
 * recording running game process ids first so it can report the one launched afterwards. The same
 * helper answers server status probes in "-status" mode. Three self-test classes each write a
 * one-line result file next to the executable and return a numeric exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalneNor
{
    // =====================================================================
    // HEADLESS AUTH ENGINE
    // EvroVio.exe handles identity and updates; rfoc-auth.exe handles RF_Online login.
    // =====================================================================
    public static class HeadlessAuthEngine
    {
        /// <summary>
        /// Forward-slash form of the same relative location that GetAuthHelperPath builds with
        /// local separators.
        /// </summary>
        public const string AuthHelperUrlPath = "System/rfoc-auth.exe";

        /// <summary>
        /// Every helper lookup in this class goes through here, so the helper's location is defined
        /// in one place: baseDir\System\rfoc-auth.exe.
        /// </summary>
        public static string GetAuthHelperPath(string baseDir)
        {
            return Path.Combine(Path.Combine(baseDir, "System"), "rfoc-auth.exe");
        }

        /// <summary>
        /// Produces the folder form sent to the helper as -client and written as ClientDir, so both
        /// always match. Trailing slashes are dropped, "D:\Games\RF\" becomes "D:\Games\RF", and
        /// null or empty becomes ".".
        /// </summary>
        public static string NormalizeClientDir(string baseDir)
        {
            if (String.IsNullOrEmpty(baseDir)) return ".";
            string trimmed = baseDir.TrimEnd('\\', '/');
            // A bare drive such as "C:" means the current directory on that drive, so "C:\"
            // trimmed to "C:" gets its backslash back.
            if (trimmed.Length == 2 && trimmed[1] == ':') trimmed += "\\";
            return trimmed;
        }

        /// <summary>
        /// Migrates the old layout: a root-level rflauncher.exe is copied into System when the
        /// helper is missing there. The copy comes before the delete, so the legacy file is removed
        /// only once a helper exists at the new path. Every failure is swallowed so this cleanup
        /// cannot stop a login.
        /// </summary>
        public static void CleanupLegacyHelperFiles(string baseDir)
        {
            try
            {
                string helperPath = GetAuthHelperPath(baseDir);
                string legacyPath = Path.Combine(baseDir, "rflauncher.exe");
                if (!File.Exists(helperPath) && File.Exists(legacyPath))
                {
                    string sysDir = Path.GetDirectoryName(helperPath);
                    if (!String.IsNullOrEmpty(sysDir) && !Directory.Exists(sysDir))
                        Directory.CreateDirectory(sysDir);
                    File.Copy(legacyPath, helperPath, true);
                }
                if (File.Exists(helperPath) && File.Exists(legacyPath))
                {
                    try { File.Delete(legacyPath); } catch { }
                }
                string legacyIni = Path.Combine(baseDir, "launcher.ini");
                if (File.Exists(legacyIni))
                {
                    try { File.Delete(legacyIni); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Quotes one argument by Windows command-line parsing rules, where backslashes are literal
        /// except before a quote. Example: say "hi" becomes "say \"hi\"", and C:\dir\ becomes
        /// "C:\dir\\". Null gives "", which keeps the argument slot as an empty value.
        /// </summary>
        public static string QuoteArg(string arg)
        {
            if (arg == null) return "\"\"";
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            int backslashes = 0;
            for (int i = 0; i < arg.Length; i++)
            {
                char c = arg[i];
                // Backslashes are only counted here, because how many to emit depends on the
                // character that follows them.
                if (c == '\\') backslashes++;
                else if (c == '"')
                {
                    // n backslashes before a quote become 2n+1: the first 2n yield n literal
                    // backslashes and the last escapes the quote, so \" becomes \\\".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                }
                else
                {
                    // Before an ordinary character, pending backslashes are literal and are
                    // emitted unchanged.
                    if (backslashes > 0) { sb.Append('\\', backslashes); backslashes = 0; }
                    sb.Append(c);
                }
            }
            // Trailing backslashes are doubled so the closing quote added next is not escaped.
            if (backslashes > 0) sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Rewrites System\launcher.ini completely from cfg on each call, replacing any hand edits,
        /// and creates System if needed. Credential fields are always written empty; the login
        /// values travel as helper arguments instead. Unlike CleanupLegacyHelperFiles, errors from
        /// creating the folder or writing the file reach the caller.
        /// </summary>
        public static void SyncGoMmoLauncherIni(string baseDir, LauncherConfig cfg)
        {
            string sysDir = Path.Combine(baseDir, "System");
            if (!Directory.Exists(sysDir)) Directory.CreateDirectory(sysDir);
            string path = Path.Combine(sysDir, "launcher.ini");
            List<string> lines = new List<string>();
            lines.Add("; Managed by EvroVio.exe — do not store credentials here.");
            lines.Add("[Game]");
            lines.Add("Version      = " + cfg.GameVersion);
            lines.Add("");
            lines.Add("[Server]");
            lines.Add("Host         = " + cfg.Host);
            lines.Add("GamePort     = " + cfg.GamePort);
            lines.Add("AuthPort     = " + cfg.AuthPort);
            lines.Add("");
            lines.Add("[Client]");
            // Uses the same normalized folder that RunHeadlessLoginAsync passes as -client.
            lines.Add("ClientDir    = " + NormalizeClientDir(baseDir));
            lines.Add("ClientBinary = RF_Online.bin");
            lines.Add("");
            lines.Add("[Credentials]");
            lines.Add("Remember     = false");
            lines.Add("Email        =");
            lines.Add("Password     =");
            lines.Add("");
            lines.Add("[National]");
            lines.Add("NationCode   = -1");
            lines.Add("");
            lines.Add("[Update]");
            lines.Add("; Patching is handled by EvroVio.exe (Cloudflare R2 / Portal Manifest).");
            lines.Add("URL          =");
            // A UTF8Encoding built with false writes no byte order mark, so the file begins
            // directly with the ';' comment line.
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
            string legacyIni = Path.Combine(baseDir, "launcher.ini");
            if (File.Exists(legacyIni))
            {
                try { File.Delete(legacyIni); } catch { }
            }
        }

        /// <summary>
        /// Ensures R3Engine.ini sets Language to the fixed value. A missing file gets a full
        /// default template. An existing file is rewritten only when its Language line is absent or
        /// differs, and every other line is kept byte for byte. All errors are swallowed.
        /// Encoding.Default reads and writes in the system ANSI code page, so existing text
        /// round-trips in that page.
        /// </summary>
        public static void EnsureR3EngineLanguage(string baseDir)
        {
            try
            {
                string path = Path.Combine(baseDir, "R3Engine.ini");
                if (!File.Exists(path))
                {
                    string[] template = new string[] {
                        "[Setup]", "Language=Taiwan",
                        "[Path]", "MapPath=.\\Map\\", "SystemPath=.\\System\\",
                        "EntityPath=.\\Map\\Entity\\", "ScreenShotsPath=.\\ScreenShots\\",
                        "[RenderState]", "ScreenXSize=1280", "ScreenYSize=720", "RenderBits=32",
                        "Adapter=", "SeeDistance=3", "TextureDetail=3", "ShadowDetail=3",
                        "DynamicLight=3", "BboShasi=2", "Gamma=1.0",
                        "bMouseAccelation=TRUE", "bDetailTexture=TRUE", "bFullScreen=FALSE", "ZbufferBits=24",
                        "[Sound]", "Sound=TRUE", "music=TRUE", "SoundVol=0.7", "MusicVol=0.0", "AmbVol=0.7",
                        "[Launcher]", "LauncherVersion=720",
                        "[Etc]", "AviPlayCodec=TRUE"
                    };
                    // The template already holds the Language line, so the edit pass below is
                    // skipped.
                    File.WriteAllLines(path, template, Encoding.Default);
                    return;
                }
                string[] lines = File.ReadAllLines(path, Encoding.Default);
                // The extra capacity covers the two lines that may be inserted when no Language
                // key exists.
                List<string> outLines = new List<string>(lines.Length + 2);
                bool hasLanguage = false;
                bool modified = false;
                int setupInsert = -1;
                for (int i = 0; i < lines.Length; i++)
                {
                    string raw = lines[i];
                    string trimmed = raw.Trim();
                    // setupInsert is the output index where this header is about to go. Because it
                    // is updated at each match, the last [Setup] header in the file wins.
                    if (trimmed.Equals("[Setup]", StringComparison.OrdinalIgnoreCase)) setupInsert = outLines.Count;
                    int eq = trimmed.IndexOf('=');
                    // eq > 0 skips lines without '=' or starting with '='. The key is matched
                    // case-insensitively in any section, not only [Setup].
                    if (eq > 0 && trimmed.Substring(0, eq).Trim().Equals("Language", StringComparison.OrdinalIgnoreCase))
                    {
                        hasLanguage = true;
                        string val = trimmed.Substring(eq + 1).Trim();
                        if (!val.Equals("Taiwan", StringComparison.OrdinalIgnoreCase))
                        {
                            // A differing value is replaced by a normalized line, which drops the
                            // original spacing and key casing. A matching value such as "language
                            // = taiwan" is kept as it stands.
                            outLines.Add("Language=Taiwan");
                            modified = true;
                            continue;
                        }
                    }
                    // Lines are kept untrimmed, so the original formatting survives a rewrite.
                    outLines.Add(raw);
                }
                if (!hasLanguage)
                {
                    // Example: a file holding "[Setup]" then "Foo=1" gives setupInsert 0, so the
                    // result is "[Setup]", "Language=Taiwan", "Foo=1". Without any header, both
                    // lines are prepended at the top.
                    if (setupInsert >= 0) outLines.Insert(setupInsert + 1, "Language=Taiwan");
                    else { outLines.Insert(0, "[Setup]"); outLines.Insert(1, "Language=Taiwan"); }
                    modified = true;
                }
                // Writing only on change leaves an already correct file untouched.
                if (modified) File.WriteAllLines(path, outLines.ToArray(), Encoding.Default);
            }
            catch { }
        }

        /// <summary>
        /// With no AuthVerifyUrl configured, this succeeds without any network call and uses
        /// identity as the email. Otherwise it POSTs {"identity","password"} as JSON. A reply with
        /// a true "ok" fills the account fields. Other JSON yields code and message, with defaults.
        /// A non-JSON body yields an HTTP status code. Any exception, including a failed Convert on
        /// a reply field, is reported as unreachable.
        /// </summary>
        public static async Task<PortalVerifyResult> VerifyWithPortalAsync(HttpClient http, LauncherConfig cfg, string identity, string password)
        {
            PortalVerifyResult result = new PortalVerifyResult();
            if (String.IsNullOrEmpty(cfg.AuthVerifyUrl))
            {
                result.Ok = true;
                result.Email = identity;
                return result;
            }
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, string> body = new Dictionary<string, string>();
                body["identity"] = identity;
                body["password"] = password;
                string json = ser.Serialize(body);
                // The token cancels the POST after 10 s. The cancellation exception lands in the
                // catch below and is reported as unreachable.
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage resp = await http.PostAsync(cfg.AuthVerifyUrl, content, cts.Token))
                {
                    string text = await resp.Content.ReadAsStringAsync();
                    Dictionary<string, object> data = null;
                    // A body that is not JSON, such as an HTML error page, leaves data null and
                    // falls through to the HTTP-status branch.
                    try { data = ser.Deserialize<Dictionary<string, object>>(text); } catch { }
                    // Convert.ToBoolean accepts a JSON boolean or a "true"/"false" string. Any
                    // other value throws and is handled by the outer catch.
                    if (data != null && data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]))
                    {
                        result.Ok = true;
                        result.Email = data.ContainsKey("email") && data["email"] != null ? Convert.ToString(data["email"]) : identity;
                        result.Name = data.ContainsKey("name") && data["name"] != null ? Convert.ToString(data["name"]) : "";
                        if (data.ContainsKey("account_id") && data["account_id"] != null) result.AccountId = Convert.ToInt32(data["account_id"]);
                        if (data.ContainsKey("premium_level") && data["premium_level"] != null) result.PremiumLevel = Convert.ToInt32(data["premium_level"]);
                        if (data.ContainsKey("credits") && data["credits"] != null) result.Credits = Convert.ToInt32(data["credits"]);
                        return result;
                    }
                    result.Ok = false;
                    if (data != null)
                    {
                        result.Code = data.ContainsKey("code") && data["code"] != null ? Convert.ToString(data["code"]) : "auth_failed";
                        result.Message = data.ContainsKey("message") && data["message"] != null ? Convert.ToString(data["message"]) : "Authentication failed.";
                    }
                    else
                    {
                        // Only non-JSON replies are judged by status. A 502 gives Unreachable true
                        // and Code "http_502"; a 404 gives "http_404" with Unreachable false. A
                        // JSON reply with ok false is never marked unreachable, whatever its
                        // status.
                        result.Unreachable = (int)resp.StatusCode >= 500;
                        result.Code = "http_" + (int)resp.StatusCode;
                        result.Message = "Portal auth returned HTTP " + (int)resp.StatusCode + ".";
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Unreachable = true;
                result.Code = "unreachable";
                result.Message = "Cannot reach account portal (" + ex.Message + ").";
                return result;
            }
        }

        /// <summary>
        /// Records which game processes already exist before the helper starts. Each Process object
        /// is disposed because only the id is kept. A failure returns whatever ids were collected
        /// so far.
        /// </summary>
        static HashSet<int> SnapshotGamePids()
        {
            HashSet<int> pids = new HashSet<int>();
            try
            {
                foreach (Process p in Process.GetProcessesByName("RF_Online"))
                {
                    pids.Add(p.Id);
                    p.Dispose();
                }
            }
            catch { }
            return pids;
        }

        /// <summary>
        /// Returns the first game process id not in the snapshot, in enumeration order, or 0 when
        /// none is new or enumeration fails.
        /// </summary>
        static int FindNewGamePid(HashSet<int> beforePids)
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName("RF_Online"))
                {
                    int pid = p.Id;
                    p.Dispose();
                    if (!beforePids.Contains(pid)) return pid;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Runs on the thread pool because the body blocks on waits and sleeps. Result codes are -1
        /// when the helper is missing, -2 on timeout, and otherwise the helper's own exit code.
        /// writeOnly passes -write-only, skips the process snapshot and spawned-pid search, and
        /// does not end the wait early on the handoff line.
        /// </summary>
        public static Task<HeadlessLaunchResult> RunHeadlessLoginAsync(string baseDir, LauncherConfig cfg, string email, string password, bool writeOnly)
        {
            return Task.Run(() =>
            {
                HeadlessLaunchResult result = new HeadlessLaunchResult();
                CleanupLegacyHelperFiles(baseDir);
                string helperPath = GetAuthHelperPath(baseDir);
                if (!File.Exists(helperPath))
                {
                    result.Ok = false;
                    result.ExitCode = -1;
                    result.ErrorMessage = "System\\rfoc-auth.exe not found in client folder. Click VERIFY FILES to restore it.";
                    return result;
                }
                // In write-only mode no game process is expected, so the empty set is never
                // consulted.
                HashSet<int> pidsBefore = writeOnly ? new HashSet<int>() : SnapshotGamePids();
                StringBuilder args = new StringBuilder();
                // The client folder is normalized exactly as in SyncGoMmoLauncherIni, and every
                // string value passes through QuoteArg so spaces and quotes survive.
                args.Append("-client ").Append(QuoteArg(NormalizeClientDir(baseDir)));
                args.Append(" -email ").Append(QuoteArg(email));
                args.Append(" -password ").Append(QuoteArg(password));
                args.Append(" -ip ").Append(QuoteArg(cfg.Host));
                args.Append(" -port ").Append(cfg.GamePort);
                args.Append(" -authport ").Append(cfg.AuthPort);
                args.Append(" -game ").Append(QuoteArg(cfg.GameVersion));
                // Patching is done by EvroVio.exe, so the helper is told not to check for updates
                // itself.
                args.Append(" -skip-update");
                if (writeOnly) args.Append(" -write-only");
                List<string> stdoutLines = new List<string>();
                List<string> stderrLines = new List<string>();
                // Set from the output callback thread when a stdout line contains "handoff
                // written", ignoring case. The polling loop reads it as an early success signal
                // while the helper keeps running.
                ManualResetEventSlim handoffSeen = new ManualResetEventSlim(false);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = helperPath;
                psi.Arguments = args.ToString();
                psi.WorkingDirectory = baseDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Both streams are redirected and drained asynchronously below, so neither pipe
                // can fill and stall the helper.
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = new Process())
                {
                    p.StartInfo = psi;
                    p.OutputDataReceived += delegate(object s, DataReceivedEventArgs ev)
                    {
                        if (ev.Data != null)
                        {
                            // Callbacks run on other threads, so each list is locked. The same
                            // locks guard the joins below and CleanRflauncherError.
                            lock (stdoutLines) { stdoutLines.Add(ev.Data); }
                            if (ev.Data.IndexOf("handoff written", StringComparison.OrdinalIgnoreCase) >= 0)
                                handoffSeen.Set();
                        }
                    };
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs ev)
                    {
                        if (ev.Data != null)
                        {
                            lock (stderrLines) { stderrLines.Add(ev.Data); }
                        }
                    };
                    p.Start();
                    // Async line reading can only begin after Start.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // Polls in 150 ms slices until 15000 ms of timed-out slices accumulate, which
                    // is 100 slices. Example: the helper prints the handoff at about 2 s and stays
                    // running. The next slice sees the flag and waits up to 1.5 s more; if the
                    // helper still runs, finished stays false and the handoff branch reports
                    // success.
                    int waited = 0;
                    bool finished = false;
                    while (waited < 15000)
                    {
                        if (p.WaitForExit(150)) { finished = true; break; }
                        waited += 150;
                        if (handoffSeen.IsSet && !writeOnly)
                        {
                            finished = p.WaitForExit(1500);
                            break;
                        }
                    }
                    if (finished)
                    {
                        // The parameterless WaitForExit, after a timed one returned true, waits
                        // until the async output and error callbacks have delivered their last
                        // lines.
                        p.WaitForExit();
                        result.ExitCode = p.ExitCode;
                        if (p.ExitCode == 0)
                        {
                            result.Ok = true;
                            // All stdout lines are joined with " | " into one summary string.
                            lock (stdoutLines) { result.Summary = String.Join(" | ", stdoutLines.ToArray()); }
                        }
                        else
                        {
                            result.Ok = false;
                            result.ErrorMessage = CleanRflauncherError(stderrLines, stdoutLines);
                        }
                    }
                    else
                    {
                        // The helper is still running but the handoff was printed, so this counts
                        // as success with ExitCode 0. The helper is left running; disposing the
                        // Process object does not stop it.
                        if (handoffSeen.IsSet)
                        {
                            result.Ok = true;
                            result.ExitCode = 0;
                            lock (stdoutLines) { result.Summary = String.Join(" | ", stdoutLines.ToArray()); }
                        }
                        else
                        {
                            // A Kill failure is ignored, for example when the helper exited
                            // between the last wait and this call.
                            try { p.Kill(); } catch { }
                            result.Ok = false;
                            result.ExitCode = -2;
                            result.ErrorMessage = "Login timed out waiting for game server at " + cfg.Host + ":" + cfg.AuthPort + ".";
                        }
                    }
                }
                // After a successful game launch, looks for a new game process up to 12 times, 200
                // ms apart, about 2.4 s in all. SpawnedPid stays 0 if none appears, and the 1.8 s
                // sleep that follows runs in every such case.
                if (result.Ok && !writeOnly)
                {
                    int newPid = 0;
                    for (int retry = 0; retry < 12; retry++)
                    {
                        newPid = FindNewGamePid(pidsBefore);
                        if (newPid > 0) break;
                        Thread.Sleep(200);
                    }
                    result.SpawnedPid = newPid;
                    Thread.Sleep(1800);
                }
                return result;
            });
        }

        /// <summary>
        /// Builds a user-facing error from stderr. It drops blank lines and the helper's notices
        /// about skipping update checks, strips an "rflauncher:" prefix, joins the rest with spaces
        /// and maps known phrases to short messages. Example: "rflauncher: login failed: wrong
        /// password" gives "Wrong password for this account.". With no usable stderr it falls back
        /// to joined stdout, then to a generic message.
        /// </summary>
        public static string CleanRflauncherError(List<string> stderrLines, List<string> stdoutLines)
        {
            List<string> cleaned = new List<string>();
            lock (stderrLines)
            {
                foreach (string raw in stderrLines)
                {
                    string s = raw.Trim();
                    if (s.Length == 0) continue;
                    if (s.IndexOf("-skip-update", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (s.StartsWith("Your client will not be checked", StringComparison.OrdinalIgnoreCase)) continue;
                    if (s.StartsWith("client that is out of date", StringComparison.OrdinalIgnoreCase)) continue;
                    if (s.StartsWith("than at launch", StringComparison.OrdinalIgnoreCase)) continue;
                    if (s.StartsWith("rflauncher:", StringComparison.OrdinalIgnoreCase))
                        s = s.Substring("rflauncher:".Length).Trim();
                    cleaned.Add(s);
                }
            }
            if (cleaned.Count > 0)
            {
                string joined = String.Join(" ", cleaned.ToArray());
                // Phrases are tested in order, so a text mentioning both a wrong password and a
                // connection error gets the password message.
                if (joined.IndexOf("wrong password", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "Wrong password for this account.";
                if (joined.IndexOf("cannot reach", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    joined.IndexOf("connectex", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    joined.IndexOf("i/o timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "Game server is offline or unreachable.";
                return joined;
            }
            lock (stdoutLines)
            {
                if (stdoutLines.Count > 0) return String.Join(" ", stdoutLines.ToArray());
            }
            return "Unable to sign in to game server.";
        }

        /// <summary>
        /// Runs the helper in -status mode. It returns null when the helper is missing, on an
        /// exception, or after 3.5 s (the helper is then killed). It returns "ONLINE" when the exit
        /// code is 0 and stdout contains ONLINE, otherwise "OFFLINE". players takes the second
        /// whitespace token of a line starting with "players", so "players 42" and "players: 42"
        /// both give 42. "players=42" leaves -1, and the last such line wins.
        /// </summary>
        public static string ProbeStatusViaRflauncher(string baseDir, LauncherConfig cfg, out int players)
        {
            players = -1;
            string helperPath = GetAuthHelperPath(baseDir);
            if (!File.Exists(helperPath)) return null;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = helperPath,
                    Arguments = "-status -ip " + QuoteArg(cfg.Host) + " -port " + cfg.GamePort + " -authport " + cfg.AuthPort,
                    WorkingDirectory = baseDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process p = Process.Start(psi))
                {
                    // Reads both pipes in the background, so a full pipe buffer cannot block the
                    // helper and the 3.5 s limit applies from the start.
                    Task<string> stdoutTask = p.StandardOutput.ReadToEndAsync();
                    // Only started to drain stderr; its content is discarded.
                    p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(3500))
                    {
                        try { p.Kill(); } catch { }
                        return null;
                    }
                    // Result blocks until the stdout pipe closes after the helper's exit.
                    string stdout = stdoutTask.Result;
                    if (p.ExitCode == 0 && stdout.IndexOf("ONLINE", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string[] lines = stdout.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string line in lines)
                        {
                            string t = line.Trim();
                            if (t.StartsWith("players", StringComparison.OrdinalIgnoreCase))
                            {
                                string[] tok = t.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                                if (tok.Length >= 2)
                                {
                                    int pv;
                                    if (Int32.TryParse(tok[1], out pv)) players = pv;
                                }
                            }
                        }
                        return "ONLINE";
                    }
                    // A nonzero exit or output without ONLINE reports OFFLINE, and players stays
                    // -1.
                    return "OFFLINE";
                }
            }
            catch { return null; }
        }
    }

    // =====================================================================
    // AUTH CLI SELF-TEST
    // =====================================================================
    public static class AuthCliSelfTest
    {
        /// <summary>
        /// Runs the login chain without starting the game. It does a portal check only when
        /// RequireWebVerify is set and a URL exists, syncs the ini, then runs the helper in
        /// write-only mode. It returns 10 on portal failure, 20 on helper failure and 0 on success,
        /// overwriting launcher_authtest.txt with the stage each time. Other exceptions propagate
        /// and no log is written.
        /// </summary>
        public static int Run(string identity, string password)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            LauncherConfig cfg = LauncherConfig.Load(baseDir);
            string logPath = Path.Combine(baseDir, "launcher_authtest.txt");
            using (HttpClient http = new HttpClient())
            {
                // The client allows 15 s overall, and the portal call also cancels itself after 10
                // s.
                http.Timeout = TimeSpan.FromSeconds(15);
                string email = identity;
                if (cfg.RequireWebVerify && !String.IsNullOrEmpty(cfg.AuthVerifyUrl))
                {
                    PortalVerifyResult v = HeadlessAuthEngine.VerifyWithPortalAsync(http, cfg, identity, password).GetAwaiter().GetResult();
                    if (!v.Ok)
                    {
                        File.WriteAllText(logPath, "STAGE=PORTAL_FAIL CODE=" + v.Code + " MSG=" + v.Message);
                        return 10;
                    }
                    // The helper receives the email the portal returned, which can differ from the
                    // identity typed in.
                    email = v.Email;
                }
                HeadlessAuthEngine.SyncGoMmoLauncherIni(baseDir, cfg);
                HeadlessLaunchResult result = HeadlessAuthEngine.RunHeadlessLoginAsync(baseDir, cfg, email, password, true).GetAwaiter().GetResult();
                if (!result.Ok)
                {
                    File.WriteAllText(logPath, "STAGE=RFLAUNCHER_FAIL EXIT=" + result.ExitCode + " MSG=" + result.ErrorMessage);
                    return 20;
                }
                File.WriteAllText(logPath, "STAGE=OK EMAIL=" + email + " SUMMARY=" + result.Summary);
                return 0;
            }
        }
    }

    // =====================================================================
    // VAULT CLI SELF-TEST, no network
    // =====================================================================
    public static class VaultCliSelfTest
    {
        /// <summary>
        /// Round-trips the account vault through a throwaway file with no network. It saves three
        /// entries, one with Persist false, and expects exactly the two persisted ones back. It
        /// then removes the first and expects one left, and finally saves an empty list and expects
        /// the file to be gone. It returns 0 when all three checks hold, else 30.
        /// </summary>
        public static int Run()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string vaultPath = Path.Combine(baseDir, "vault_selftest.dat");
            string logPath = Path.Combine(baseDir, "launcher_vaulttest.txt");
            try
            {
                List<AccountEntry> multi = new List<AccountEntry>();
                AccountEntry a1 = new AccountEntry();
                a1.AccountId = 101; a1.Email = "main@evrovio.local"; a1.Name = "MainDPS"; a1.Password = "P@ss 1 \"quoted\""; a1.PremiumLevel = 1; a1.Credits = 500; a1.Persist = true;
                AccountEntry a2 = new AccountEntry();
                a2.AccountId = 102; a2.Email = "buff@evrovio.local"; a2.Name = "Buffer"; a2.Password = "Buff!2026"; a2.PremiumLevel = 0; a2.Credits = 0; a2.Persist = true;
                AccountEntry a3 = new AccountEntry();
                a3.AccountId = 103; a3.Email = "temp@evrovio.local"; a3.Name = "WarnetSession"; a3.Password = "TempOnly"; a3.Persist = false;
                multi.Add(a1); multi.Add(a2); multi.Add(a3);
                AccountVault.Save(multi, vaultPath);
                List<AccountEntry> loaded = AccountVault.Load(vaultPath);
                // Also checks order and that a password with a space and embedded quotes survives
                // unchanged.
                bool multiOk = loaded.Count == 2
                    && loaded[0].Email == a1.Email && loaded[0].Password == a1.Password && loaded[0].Credits == 500
                    && loaded[1].Email == a2.Email && loaded[1].Password == a2.Password;

                loaded.RemoveAt(0);
                AccountVault.Save(loaded, vaultPath);
                List<AccountEntry> afterLogout = AccountVault.Load(vaultPath);
                bool logoutOk = afterLogout.Count == 1 && afterLogout[0].Email == a2.Email;

                afterLogout.Clear();
                AccountVault.Save(afterLogout, vaultPath);
                // The test expects saving an empty list to delete the vault file rather than leave
                // an empty one.
                bool clearedOk = !File.Exists(vaultPath);

                File.WriteAllText(logPath, "VAULT_OK=" + multiOk + " LOGOUT_OK=" + logoutOk + " CLEARED_OK=" + clearedOk);
                return multiOk && logoutOk && clearedOk ? 0 : 30;
            }
            finally
            {
                // Cleanup runs even when a step throws; with no catch, the exception still
                // propagates and no log is written.
                if (File.Exists(vaultPath)) File.Delete(vaultPath);
            }
        }
    }

    // =====================================================================
    // PATCH CLI SELF-TEST: manifest, hash
    // =====================================================================
    public static class PatchCliSelfTest
    {
        /// <summary>
        /// Downloads the manifest and counts entries whose local file exists, matches the listed
        /// size and matches the xxHash64 hex. It writes the counts to launcher_selftest.txt and
        /// returns 0 when nothing needs patching, else 2. The size test short-circuits before
        /// hashing, and the hash comparison is ordinal, so both sides must use the same hex casing.
        /// Download or parse errors propagate.
        /// </summary>
        public static int Run()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            LauncherConfig cfg = LauncherConfig.Load(baseDir);
            using (HttpClient http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(15);
                string manifestText = http.GetStringAsync(cfg.ManifestUrl).GetAwaiter().GetResult();
                List<ManifestEntry> entries = MainForm.ParseManifest(manifestText);
                int ok = 0; int need = 0;
                foreach (ManifestEntry e in entries)
                {
                    // Manifest paths use '/', which is converted to the local separator before
                    // joining with baseDir.
                    string local = Path.Combine(baseDir, e.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(local) && new FileInfo(local).Length == e.Size &&
                        XxHash64.ComputeFileHex(local) == e.Hash) ok++;
                    else need++;
                }
                File.WriteAllText(Path.Combine(baseDir, "launcher_selftest.txt"),
                    String.Format("Entries={0}, VerifiedOK={1}, NeedPatch={2}", entries.Count, ok, need));
                return need == 0 ? 0 : 2;
            }
        }
    }
}
