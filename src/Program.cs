/*
 * Hosts the program's entry point and several shared helpers: a streaming 64-bit hash of file
 * contents, a per-user encrypted store of saved accounts, INI-driven settings, and plain result
 * records. Main checks the first argument for one of three command-line self-test modes, exits
 * with that test's code, and otherwise opens the main window. LauncherConfig.Load layers the field
 * defaults, an embedded INI resource and at most one INI file from the given folder, then derives
 * web URLs from WebsiteUrl. AccountVault round-trips AccountEntry lists through JSON and DPAPI, so
 * Save and Load must share the same entropy and run as the same Windows user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Concurrent;

namespace DalneNor
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread, because dialogs and
        /// the clipboard go through COM.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Set before any request is made, because this process-wide setting decides which TLS
            // versions later HTTP connections may negotiate.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;

            // Both calls must come before the first window is created;
            // SetCompatibleTextRenderingDefault throws once any window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // --check-only
            if (args != null && args.Length > 0 && args[0].Equals("--check-only", StringComparison.OrdinalIgnoreCase))
            {
                // The test's return value becomes the process exit code, and no window is ever
                // shown in this mode.
                int code = PatchCliSelfTest.Run();
                Environment.Exit(code);
                return;
            }

            // --test-auth <email> <password>
            if (args != null && args.Length >= 3 && args[0].Equals("--test-auth", StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when an email and a password both follow the flag; "--test-auth"
                // with fewer than three arguments skips this branch and, unless a later flag
                // matches, opens the normal window.
                int code = AuthCliSelfTest.Run(args[1], args[2]);
                Environment.Exit(code);
                return;
            }

            // --test-vault
            if (args != null && args.Length > 0 && args[0].Equals("--test-vault", StringComparison.OrdinalIgnoreCase))
            {
                int code = VaultCliSelfTest.Run();
                Environment.Exit(code);
                return;
            }

            // Blocks in the message loop until the form closes, and Main returns after that.
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Hashes a whole file in one pass with the four-lane XXH64 layout, so memory use stays fixed
    /// however large the file is.
    /// </summary>
    public static class XxHash64
    {
        /// <summary>
        /// The five 64-bit multipliers of the XXH64 scheme; all arithmetic with them wraps modulo
        /// 2^64 because ulong math here is unchecked.
        /// </summary>
        const ulong P1 = 11400714785074694791UL;
        const ulong P2 = 14029467366897019727UL;
        const ulong P3 = 1609587929392839161UL;
        const ulong P4 = 9650029242287828579UL;
        const ulong P5 = 2870177450012600261UL;

        static ulong RotL(ulong x, int r) { return (x << r) | (x >> (64 - r)); }

        /// <summary>
        /// Mixes one 8-byte word into a lane: add the word times P2, rotate left by 31, then
        /// multiply by P1.
        /// </summary>
        static ulong Round(ulong acc, ulong input)
        {
            acc += input * P2;
            acc = RotL(acc, 31);
            acc *= P1;
            return acc;
        }

        /// <summary>
        /// Folds a finished lane into the combined hash; the lane is first re-mixed by Round
        /// starting from zero.
        /// </summary>
        static ulong MergeRound(ulong acc, ulong val)
        {
            val = Round(0, val);
            acc ^= val;
            acc = acc * P1 + P4;
            return acc;
        }

        /// <summary>
        /// Reads the word as little-endian whatever the machine's byte order is, so bytes 01 00 00
        /// 00 00 00 00 00 give 1 and the hash is the same on every platform.
        /// </summary>
        static ulong ReadU64(byte[] buf, int offset)
        {
            return (ulong)buf[offset] | ((ulong)buf[offset+1] << 8) | ((ulong)buf[offset+2] << 16) | ((ulong)buf[offset+3] << 24)
                 | ((ulong)buf[offset+4] << 32) | ((ulong)buf[offset+5] << 40) | ((ulong)buf[offset+6] << 48) | ((ulong)buf[offset+7] << 56);
        }

        static uint ReadU32(byte[] buf, int offset)
        {
            return (uint)buf[offset] | ((uint)buf[offset+1] << 8) | ((uint)buf[offset+2] << 16) | ((uint)buf[offset+3] << 24);
        }

        /// <summary>
        /// Returns 16 lowercase hex digits, zero-padded. An empty file skips the lanes entirely and
        /// yields the avalanche of P5; a missing or locked file throws from the FileStream
        /// constructor.
        /// </summary>
        public static string ComputeFileHex(string filePath)
        {
            // The starting lanes equal P1+P2, P2, 0 and 0−P1, all wrapped modulo 2^64, which is
            // the seed-zero setup.
            ulong v1 = 6983438078262162902UL;
            ulong v2 = P2;
            ulong v3 = 0UL;
            ulong v4 = 7046029288634856825UL;
            ulong totalLen = 0;

            const int BufSize = 65536;
            // Keeps bytes left over from a read that did not fill a whole 32-byte stripe, so
            // stripes stay aligned to the file rather than to the read calls.
            byte[] partial = new byte[32];
            int partialLen = 0;
            byte[] chunk = new byte[BufSize];

            // FileShare.Read lets other readers keep the file open while it is being hashed.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufSize))
            {
                int n;
                while ((n = fs.Read(chunk, 0, chunk.Length)) > 0)
                {
                    totalLen += (ulong)n;
                    int offset = 0;

                    // Finishes a stripe that a previous read left incomplete. For example, if 4
                    // bytes are pending and this read returns 50, then 28 bytes complete the
                    // stripe, it is mixed in, and processing resumes at offset 28.
                    if (partialLen > 0)
                    {
                        int fill = 32 - partialLen;
                        // When the read is too short to finish the stripe, its bytes are only
                        // appended and the next read continues the same stripe.
                        if (n < fill)
                        {
                            Buffer.BlockCopy(chunk, 0, partial, partialLen, n);
                            partialLen += n;
                            continue;
                        }
                        Buffer.BlockCopy(chunk, 0, partial, partialLen, fill);
                        v1 = Round(v1, ReadU64(partial, 0));
                        v2 = Round(v2, ReadU64(partial, 8));
                        v3 = Round(v3, ReadU64(partial, 16));
                        v4 = Round(v4, ReadU64(partial, 24));
                        partialLen = 0;
                        offset = fill;
                    }

                    // Consumes whole 32-byte stripes, each feeding one word into each lane. A
                    // 100-byte read at offset 0 handles three stripes (96 bytes) and leaves 4
                    // bytes.
                    while (offset <= n - 32)
                    {
                        v1 = Round(v1, ReadU64(chunk, offset)); offset += 8;
                        v2 = Round(v2, ReadU64(chunk, offset)); offset += 8;
                        v3 = Round(v3, ReadU64(chunk, offset)); offset += 8;
                        v4 = Round(v4, ReadU64(chunk, offset)); offset += 8;
                    }
                    // The remainder is always under 32 bytes and is saved from index 0 of partial;
                    // this can only happen when partial was empty or just emptied, so nothing
                    // pending is overwritten.
                    if (offset < n)
                    {
                        partialLen = n - offset;
                        Buffer.BlockCopy(chunk, offset, partial, 0, partialLen);
                    }
                }
            }

            ulong h64;
            // The lanes are used only when at least one full stripe was mixed in; shorter inputs
            // start from P5 alone.
            if (totalLen >= 32)
            {
                h64 = RotL(v1, 1) + RotL(v2, 7) + RotL(v3, 12) + RotL(v4, 18);
                h64 = MergeRound(h64, v1);
                h64 = MergeRound(h64, v2);
                h64 = MergeRound(h64, v3);
                h64 = MergeRound(h64, v4);
            }
            else
            {
                h64 = P5;
            }

            // The total length is added as a 64-bit count, so files that differ only in trailing
            // bytes still hash differently.
            h64 += totalLen;

            // The leftover tail (0 to 31 bytes) is consumed in 8-byte, then 4-byte, then
            // single-byte steps. A 13-byte tail takes one 8-byte step, one 4-byte step and one
            // 1-byte step.
            int pos = 0;
            while (pos + 8 <= partialLen)
            {
                ulong k1 = Round(0, ReadU64(partial, pos));
                pos += 8;
                h64 ^= k1;
                h64 = RotL(h64, 27) * P1 + P4;
            }
            while (pos + 4 <= partialLen)
            {
                h64 ^= (ulong)ReadU32(partial, pos) * P1;
                pos += 4;
                h64 = RotL(h64, 23) * P2 + P3;
            }
            while (pos < partialLen)
            {
                h64 ^= (ulong)partial[pos] * P5;
                pos += 1;
                h64 = RotL(h64, 11) * P1;
            }

            // The final avalanche of shifts and multiplies spreads every input bit across the
            // whole output.
            h64 ^= h64 >> 33;
            h64 *= P2;
            h64 ^= h64 >> 29;
            h64 *= P3;
            h64 ^= h64 >> 32;

            return h64.ToString("x16");
        }
    }

    public class ManifestEntry
    {
        public string Hash;
        public string RelativePath;
        public long Size;
    }

    // Multi-Account entry
    public class AccountEntry
    {
        /// <summary>
        /// Email and Password default to empty rather than null; Load discards entries where either
        /// one is empty.
        /// </summary>
        public string Email = "";
        public string Name = "";
        public string Password = "";
        public int AccountId;
        public int PremiumLevel;
        public int Credits;
        /// <summary>
        /// Never written by Save or read by Load, so after a reload it is always 0.
        /// </summary>
        public int RunningPid;
        /// <summary>
        /// Save writes only entries with this flag set; Load sets it to true on everything it
        /// returns.
        /// </summary>
        public bool Persist = true;
        /// <summary>
        /// Falls back to Email whenever Name is null or empty.
        /// </summary>
        public string DisplayName { get { return string.IsNullOrEmpty(Name) ? Email : Name; } }
    }

    // AccountVault — file-based encrypted storage using ProtectedData (DPAPI CurrentUser)
    public static class AccountVault
    {
        /// <summary>
        /// Passed to both Protect and Unprotect; if it changes, files written earlier fail to
        /// decrypt and Load returns an empty list.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvroVio.DPAPI.MultiAccount.v3");

        public static string GetVaultPath()
        {
            string appDataLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(appDataLocal, "EvroVio");
            return Path.Combine(folder, "accounts.dat");
        }

        /// <summary>
        /// Any failure, whether from a missing file, a different Windows user, corrupt bytes or
        /// malformed JSON, is swallowed, so callers always get a list and never an exception.
        /// </summary>
        public static List<AccountEntry> Load(string customPath = null)
        {
            var list = new List<AccountEntry>();
            string p = string.IsNullOrEmpty(customPath) ? GetVaultPath() : customPath;
            
            try
            {
                if (!File.Exists(p)) return list;
                byte[] encrypted = File.ReadAllBytes(p);
                // CurrentUser scope ties the data to the Windows account that wrote it; another
                // user's attempt throws, which the catch below turns into an empty result.
                byte[] decrypted = System.Security.Cryptography.ProtectedData.Unprotect(encrypted, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(decrypted);
                
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                object obj = serializer.DeserializeObject(json);
                // JavaScriptSerializer yields object[] for a JSON array and Dictionary<string,
                // object> for each object; any other top-level shape gives an empty list.
                var arr = obj as object[];
                if (arr == null) return list;

                foreach (var item in arr)
                {
                    var dict = item as Dictionary<string, object>;
                    if (dict == null) continue;
                    var acc = new AccountEntry();
                    // Each key is optional and a null value is skipped; a value Convert cannot
                    // handle throws and ends the whole load at that entry.
                    if (dict.ContainsKey("accountId") && dict["accountId"] != null) acc.AccountId = Convert.ToInt32(dict["accountId"]);
                    if (dict.ContainsKey("email") && dict["email"] != null) acc.Email = Convert.ToString(dict["email"]);
                    if (dict.ContainsKey("name") && dict["name"] != null) acc.Name = Convert.ToString(dict["name"]);
                    if (dict.ContainsKey("password") && dict["password"] != null) acc.Password = Convert.ToString(dict["password"]);
                    if (dict.ContainsKey("premiumLevel") && dict["premiumLevel"] != null) acc.PremiumLevel = Convert.ToInt32(dict["premiumLevel"]);
                    if (dict.ContainsKey("credits") && dict["credits"] != null) acc.Credits = Convert.ToInt32(dict["credits"]);
                    acc.Persist = true;
                    
                    if (!string.IsNullOrEmpty(acc.Email) && !string.IsNullOrEmpty(acc.Password))
                        list.Add(acc);
                }
            }
            catch { }
            // After a mid-loop exception the entries already added are still returned, so a
            // failure at the third item yields the first two.
            return list;
        }

        /// <summary>
        /// Failures are swallowed, so a caller cannot tell whether the file was written.
        /// </summary>
        public static void Save(List<AccountEntry> accounts, string customPath = null)
        {
            string p = string.IsNullOrEmpty(customPath) ? GetVaultPath() : customPath;
            try
            {
                var list = new List<Dictionary<string, object>>();
                foreach (var a in accounts)
                {
                    // Skipped accounts are dropped from the file; after the next Load they are
                    // gone.
                    if (!a.Persist) continue;
                    var dict = new Dictionary<string, object>();
                    dict["accountId"] = a.AccountId;
                    dict["email"] = a.Email ?? "";
                    dict["name"] = a.Name ?? "";
                    dict["password"] = a.Password ?? "";
                    dict["premiumLevel"] = a.PremiumLevel;
                    dict["credits"] = a.Credits;
                    list.Add(dict);
                }

                // With nothing to store, the old file is deleted rather than replaced by an empty
                // encrypted array, so Load then sees no file.
                if (list.Count == 0)
                {
                    if (File.Exists(p)) File.Delete(p);
                    return;
                }

                string dir = Path.GetDirectoryName(p);
                // The directory is created on first save because GetVaultPath points into a folder
                // that may not exist yet.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                string json = serializer.Serialize(list);
                byte[] raw = Encoding.UTF8.GetBytes(json);
                byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(raw, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                
                // WriteAllBytes replaces the whole file in one call; the previous contents are not
                // kept.
                File.WriteAllBytes(p, encrypted);
            }
            catch { }
        }
    }

    /// <summary>
    /// The field initialisers are the lowest layer of settings; anything set by the embedded
    /// resource or the INI file overrides them.
    /// </summary>
    public class LauncherConfig
    {
        public string Title = "RF Overclock";
        public string Subtitle = "RISING FORCE 4.55  •  MID-RATE RPG  •  LEVEL CAP 80";
        public string Host = "127.0.0.1";
        public int GamePort = 27830;
        public int AuthPort = 27831;
        public string GameVersion = "455";
        public string WebsiteUrl = "http://127.0.0.1:8088";
        public string RegisterUrl = "http://127.0.0.1:8088/register";
        public string ForgotPasswordUrl = "http://127.0.0.1:8088/forgot-password";
        public string StatusApiUrl = "http://127.0.0.1:8088/api/live-status";
        public string AuthVerifyUrl = "http://127.0.0.1:8088/api/launcher/verify";
        public bool RequireWebVerify = true;
        public bool StrictPatch = true;
        public string ManifestUrl = "http://127.0.0.1:8088/download/manifest.txt";
        public string PatchBaseUrl = "http://127.0.0.1:8088/download/";
        public string FullClientUrl = "";
        public string DiscordUrl = "https://discord.gg/";
        public string Rates = "EXP 20x (Prem 30x)   |   PT / Force / Animus 25x   |   Drop 5x   |   Mining 4x   |   CW 06:00 / 14:00 / 22:00";
        public string Announcement = "Welcome to RF Overclock! Multi-Account Manager ready — sign in multiple accounts and click PLAY anytime!";

        /// <summary>
        /// Later layers win: field defaults, then the embedded resource, then one file from
        /// baseDir. Register, forgot-password and verify URLs are then rebuilt from WebsiteUrl
        /// unless a layer set them explicitly.
        /// </summary>
        public static LauncherConfig Load(string baseDir)
        {
            LauncherConfig cfg = new LauncherConfig();

            // Shared by reference across both INI passes, so an explicit URL in the embedded
            // resource still blocks derivation even when the disk file sets only WebsiteUrl.
            bool explicitRegisterUrl = false;
            bool explicitForgotUrl = false;
            bool explicitAuthVerifyUrl = false;

            // Load default embedded fallback options
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // If the resource is absent, the stream is null and this layer is skipped silently.
            using (var stream = assembly.GetManifestResourceStream("EvroVio.default.ini"))
            {
                if (stream != null)
                {
                    using (StreamReader defReader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string content = defReader.ReadToEnd();
                        // Splitting on both CR and LF with empty entries removed handles either
                        // line-ending style; blank lines would be skipped anyway.
                        ApplyIniLines(cfg, content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
                            ref explicitRegisterUrl, ref explicitForgotUrl, ref explicitAuthVerifyUrl);
                    }
                }
            }

            // Look for overclock_launcher.ini first, then evrovio.ini
            string filePath = Path.Combine(baseDir, "overclock_launcher.ini");
            // Only one file is read: overclock_launcher.ini when it exists, otherwise evrovio.ini,
            // otherwise none.
            if (!File.Exists(filePath))
            {
                string filePath2 = Path.Combine(baseDir, "evrovio.ini");
                if (File.Exists(filePath2)) filePath = filePath2;
                else filePath = null;
            }

            if (filePath != null)
            {
                ApplyIniLines(cfg, File.ReadAllLines(filePath, Encoding.UTF8),
                    ref explicitRegisterUrl, ref explicitForgotUrl, ref explicitAuthVerifyUrl);
            }

            // If WebsiteUrl is defined but derived URLs are not explicitly overridden, compute them
            if (!string.IsNullOrEmpty(cfg.WebsiteUrl))
            {
                // TrimEnd removes every trailing slash, so a base ending in "//" still produces
                // exactly one slash before "register".
                string webBase = cfg.WebsiteUrl.TrimEnd('/');
                if (!explicitRegisterUrl) cfg.RegisterUrl = webBase + "/register";
                if (!explicitForgotUrl) cfg.ForgotPasswordUrl = webBase + "/forgot-password";
                if (!explicitAuthVerifyUrl) cfg.AuthVerifyUrl = webBase + "/api/launcher/verify";
            }

            // Ensure PatchBaseUrl has trailing slash
            if (!string.IsNullOrEmpty(cfg.PatchBaseUrl) && !cfg.PatchBaseUrl.EndsWith("/"))
            {
                // Guarantees that relative patch paths can be appended directly, so "base" and
                // "base/" both lead to "base/file".
                cfg.PatchBaseUrl += "/";
            }

            return cfg;
        }

        /// <summary>
        /// Applies lines in order, so a later duplicate key overrides an earlier one; unknown
        /// sections and keys are ignored.
        /// </summary>
        private static void ApplyIniLines(LauncherConfig cfg, string[] lines, ref bool explicitRegisterUrl,
            ref bool explicitForgotUrl, ref bool explicitAuthVerifyUrl)
        {
            string currentSection = "";
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                // Only whole-line comments are recognised; a ';' after a value stays part of the
                // value.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Section names are trimmed and compared case-insensitively below; keys that
                    // appear before any header fall into the empty section and are ignored.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty (a leading '=').
                if (eq <= 0) continue;

                string key = line.Substring(0, eq).Trim();
                // Only the first '=' splits the line, so a value such as a query string may itself
                // contain '='.
                string value = line.Substring(eq + 1).Trim();

                // Empty string values here are ignored and keep the earlier value; ports change
                // only when int.TryParse succeeds.
                if (currentSection.Equals("Server", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("Title", StringComparison.OrdinalIgnoreCase) && value.Length > 0) cfg.Title = value;
                    else if (key.Equals("Subtitle", StringComparison.OrdinalIgnoreCase) && value.Length > 0) cfg.Subtitle = value;
                    else if (key.Equals("Host", StringComparison.OrdinalIgnoreCase) && value.Length > 0) cfg.Host = value;
                    else if (key.Equals("GamePort", StringComparison.OrdinalIgnoreCase))
                    { int p; if (int.TryParse(value, out p)) cfg.GamePort = p; }
                    else if (key.Equals("AuthPort", StringComparison.OrdinalIgnoreCase))
                    { int p; if (int.TryParse(value, out p)) cfg.AuthPort = p; }
                    else if (key.Equals("GameVersion", StringComparison.OrdinalIgnoreCase) && value.Length > 0) cfg.GameVersion = value;
                }
                else if (currentSection.Equals("Update", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike the Server section, empty values are accepted here and clear the
                    // setting; an empty RegisterUrl also counts as explicit, which stops
                    // derivation from WebsiteUrl.
                    if (key.Equals("WebsiteUrl", StringComparison.OrdinalIgnoreCase)) cfg.WebsiteUrl = value;
                    else if (key.Equals("RegisterUrl", StringComparison.OrdinalIgnoreCase)) { cfg.RegisterUrl = value; explicitRegisterUrl = true; }
                    else if (key.Equals("ForgotPasswordUrl", StringComparison.OrdinalIgnoreCase)) { cfg.ForgotPasswordUrl = value; explicitForgotUrl = true; }
                    else if (key.Equals("StatusApiUrl", StringComparison.OrdinalIgnoreCase)) cfg.StatusApiUrl = value;
                    else if (key.Equals("AuthVerifyUrl", StringComparison.OrdinalIgnoreCase)) { cfg.AuthVerifyUrl = value; explicitAuthVerifyUrl = true; }
                    else if (key.Equals("RequireWebVerify", StringComparison.OrdinalIgnoreCase)) cfg.RequireWebVerify = ParseBool(value, true);
                    else if (key.Equals("StrictPatch", StringComparison.OrdinalIgnoreCase)) cfg.StrictPatch = ParseBool(value, true);
                    else if (key.Equals("ManifestUrl", StringComparison.OrdinalIgnoreCase)) cfg.ManifestUrl = value;
                    else if (key.Equals("PatchBaseUrl", StringComparison.OrdinalIgnoreCase)) cfg.PatchBaseUrl = value;
                    else if (key.Equals("FullClientUrl", StringComparison.OrdinalIgnoreCase)) cfg.FullClientUrl = value;
                    else if (key.Equals("DiscordUrl", StringComparison.OrdinalIgnoreCase)) cfg.DiscordUrl = value;
                }
                else if (currentSection.Equals("Info", StringComparison.OrdinalIgnoreCase))
                {
                    // Empty values are ignored, so the previous text remains.
                    if (key.Equals("Rates", StringComparison.OrdinalIgnoreCase) && value.Length > 0) cfg.Rates = value;
                    else if (key.Equals("Announcement", StringComparison.OrdinalIgnoreCase) && value.Length > 0) cfg.Announcement = value;
                }
            }
        }

        /// <summary>
        /// Accepts 1/true/yes and 0/false/no, the words case-insensitively; anything else, such as
        /// "on", returns the fallback.
        /// </summary>
        private static bool ParseBool(string v, bool fallback)
        {
            if (string.IsNullOrEmpty(v)) return fallback;
            if (v.Equals("1") || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("0") || v.Equals("false", StringComparison.OrdinalIgnoreCase) || v.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
            return fallback;
        }
    }

    /// <summary>
    /// Ok and Unreachable are separate flags; the string fields start as empty strings, not null.
    /// </summary>
    public class PortalVerifyResult
    {
        public bool Ok;
        public bool Unreachable;
        public string Code = "";
        public string Message = "";
        public int AccountId;
        public string Email = "";
        public string Name = "";
        public int PremiumLevel;
        public int Credits;
    }

    /// <summary>
    /// Its string fields start empty, so they can be shown or joined without null checks.
    /// </summary>
    public class HeadlessLaunchResult
    {
        public bool Ok;
        public int ExitCode;
        public int SpawnedPid;
        public string ErrorMessage = "";
        public string Summary = "";
    }
}
