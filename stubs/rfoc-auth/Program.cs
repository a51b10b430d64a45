// Stand-in for the game's sign-in helper System/rfoc-auth.exe, which the launcher starts with the
// arguments HeadlessAuthEngine builds. It signs in at the login server (stubs/server.py, one JSON
// line each way), writes the handoff file for the client, and starts the game client stand-in: the
// system's sleep copied as RF_Online beside the client binary, so Process.GetProcessesByName finds it.
//   -status -ip H -port P -authport A
//   -client DIR -email E -password P -ip H -port P -authport A -game V -skip-update [-write-only]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace RfocAuth
{
    static class Program
    {
        static readonly HashSet<string> Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "status", "skip-update", "write-only" };

        static int Main(string[] argv)
        {
            var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < argv.Length; i++)
            {
                if (!argv[i].StartsWith("-")) continue;
                string key = argv[i].Substring(1);
                opts[key] = Flags.Contains(key) || i + 1 >= argv.Length ? "" : argv[++i];
            }
            string host = Get(opts, "ip", "127.0.0.1");
            int authPort = int.Parse(Get(opts, "authport", "27831"));
            return opts.ContainsKey("status") ? Status(host, authPort) : Login(opts, host, authPort);
        }

        static string Get(Dictionary<string, string> opts, string key, string fallback)
        {
            string v;
            return opts.TryGetValue(key, out v) ? v : fallback;
        }

        static Dictionary<string, object> Ask(string host, int port, Dictionary<string, object> request)
        {
            using (var tcp = new TcpClient())
            {
                IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(3000)) throw new IOException("i/o timeout");
                tcp.EndConnect(ar);
                tcp.ReceiveTimeout = 5000;
                NetworkStream stream = tcp.GetStream();
                var ser = new JavaScriptSerializer();
                byte[] line = Encoding.UTF8.GetBytes(ser.Serialize(request) + "\n");
                stream.Write(line, 0, line.Length);
                string reply = new StreamReader(stream, Encoding.UTF8).ReadLine();
                if (reply == null) throw new IOException("connection closed");
                return ser.Deserialize<Dictionary<string, object>>(reply);
            }
        }

        static int Status(string host, int authPort)
        {
            try
            {
                var reply = Ask(host, authPort, new Dictionary<string, object> { { "op", "status" } });
                if (reply.ContainsKey("online") && Convert.ToBoolean(reply["online"]))
                {
                    Console.WriteLine("ONLINE");
                    Console.WriteLine("players " + reply["players"]);
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("rflauncher: cannot reach " + host + ":" + authPort + ": " + ex.Message);
            }
            Console.WriteLine("OFFLINE");
            return 1;
        }

        static int Login(Dictionary<string, string> opts, string host, int authPort)
        {
            string clientDir = Get(opts, "client", ".");
            Dictionary<string, object> reply;
            try
            {
                reply = Ask(host, authPort, new Dictionary<string, object> {
                    { "op", "login" }, { "email", Get(opts, "email", "") }, { "password", Get(opts, "password", "") } });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("rflauncher: cannot reach login server " + host + ":" + authPort + ": " + ex.Message);
                return 2;
            }
            if (!reply.ContainsKey("ok") || !Convert.ToBoolean(reply["ok"]))
            {
                Console.Error.WriteLine("rflauncher: " + (reply.ContainsKey("error") ? reply["error"] : "sign-in refused"));
                return 3;
            }
            Console.WriteLine("signed in as " + reply["name"] + " (#" + reply["account_id"] + ")");

            string sysDir = Path.Combine(clientDir, "System");
            Directory.CreateDirectory(sysDir);
            File.WriteAllLines(Path.Combine(sysDir, "handoff.ini"), new[] {
                "[Handoff]", "Email=" + reply["email"], "AccountId=" + reply["account_id"],
                "Server=" + host + ":" + Get(opts, "port", ""), "Game=" + Get(opts, "game", "") });

            if (!opts.ContainsKey("write-only"))
            {
                var client = ReadClientSection(Path.Combine(sysDir, "launcher.ini"));
                string gameDir = Get(client, "ClientDir", clientDir);
                string binary = Path.Combine(gameDir, Get(client, "ClientBinary", "RF_Online.bin"));
                if (!File.Exists(binary))
                {
                    Console.Error.WriteLine("rflauncher: client binary not found: " + binary);
                    return 4;
                }
                StartGame(gameDir);
            }
            Console.WriteLine("handoff written");
            return 0;
        }

        static Dictionary<string, string> ReadClientSection(string iniPath)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            foreach (string raw in File.Exists(iniPath) ? File.ReadAllLines(iniPath) : new string[0])
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Trim('[', ']'); continue; }
                int eq = line.IndexOf('=');
                if (section.Equals("Client", StringComparison.OrdinalIgnoreCase) && eq > 0)
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        // The game stays running until it is closed; its output goes to pipes of its own, so the
        // launcher reading this helper's output sees the end of it when this helper exits.
        static void StartGame(string gameDir)
        {
            string game = Path.Combine(gameDir, "RF_Online");
            if (!File.Exists(game))
            {
                File.Copy("/bin/sleep", game);
                Process.Start(new ProcessStartInfo("chmod", "+x \"" + game + "\"") { UseShellExecute = false }).WaitForExit();
            }
            Process.Start(new ProcessStartInfo(game, "infinity")
            {
                UseShellExecute = false,
                WorkingDirectory = gameDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
        }
    }
}
