/*
 * A test's game folder and update server. Game makes a unique temporary folder, copies the built
 * starter and the launcher.exe stub into it, points the starter's shared folders at a sibling
 * ".home" folder through environment variables, and runs the starter with redirected output; At,
 * Text and Write work on paths relative to that folder. ListServer serves byte arrays from a local
 * HttpListener: List stores file bodies and builds a manifest, Publish serializes and signs it,
 * and Game.Use writes the server's address and public key into the folder. Dispose deletes both
 * the folder and its ".home" sibling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MiveLia
{
    // A temporary game folder with the built starter and the stand-in launcher.exe in it, started the way
    // a player's icon starts it: LanveTro-Play.exe --test-print --test-no-window in that folder.
    sealed class Game : IDisposable
    {
        /// <summary>
        /// Looked up once for all tests, by walking up from the test binaries' folder.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        /// <summary>
        /// Ten hex characters of a new GUID keep the folders of parallel tests apart; Home and
        /// Dispose use Root + ".home" beside it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "mxor-test-" + Guid.NewGuid().ToString("N").Substring(0, 10));
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        public int ExitCode;

        public Game(bool portable = true)
        {
            Directory.CreateDirectory(Root);
            // the shared game folders, the setup state and ReJacked's folder of this test, never the real ones
            Env["MXOR_TEST_APPDATA"] = Home("appdata");
            // These values reach the starter only through Start, which copies every Env entry into
            // the child's environment.
            Env["MXOR_TEST_LOCALAPPDATA"] = Home("localappdata");
            Env["MXOR_TEST_REJACKED"] = "";
            // The starter is taken from the test output folder, so the build has to put
            // LanveTro-Play.exe there.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanveTro-Play.exe"), Exe);
            File.Copy(Path.Combine(Stubs, "launcher.exe"), At(Core.LaunchFile));
            // portable.txt is written by default; Game(false) gives a folder without it, which
            // KeyTests uses as a shared folder.
            if (portable) File.WriteAllText(At("portable.txt"), "");
        }

        public string Home(string rel) { return Path.Combine(Root + ".home", rel); }
        public string Exe { get { return At("LanveTro-Play.exe"); } }
        /// <summary>
        /// Backslashes become the platform separator, so "Local\\pubkey.dat" and "Local/pubkey.dat"
        /// name the same file.
        /// </summary>
        public string At(string rel) { return Path.Combine(Root, rel.Replace('\\', Path.DirectorySeparatorChar)); }
        /// <summary>
        /// null for a missing file lets a test check that a file was never written.
        /// </summary>
        public string Text(string rel) { return File.Exists(At(rel)) ? File.ReadAllText(At(rel)) : null; }
        public void Write(string rel, string text) { Put(At(rel), text); }
        /// <summary>
        /// Parent folders are created first, so nested paths such as "Local/x" work in a fresh
        /// folder.
        /// </summary>
        public static void Put(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }
        /// <summary>
        /// Trimmed text of launcher-args.txt; null while that file does not exist.
        /// </summary>
        public string LauncherGot { get { string t = Text("launcher-args.txt"); return t == null ? null : t.Trim(); } }

        public void Use(ListServer server)
        {
            // The folder's updater settings point at the server, and the public half of its key is
            // the one Publish signs with.
            Write("updater-settings.txt", "Server = " + server.Url + "\r\n");
            Write("updater-public-key.xml", server.Key.ToXmlString(false));
        }

        // Returns what the starter printed; the read ends when every process it started has let go of its output.
        public string Run(params string[] args)
        {
            // Run adds --test-no-window, and Start adds --test-print in front of every command
            // line.
            using (var p = Start("--test-no-window " + String.Join(" ", args)))
            {
                // Output is read asynchronously before any wait so a full pipe can't block the
                // starter; the read ends only when every holder of the pipe, children included,
                // has closed it.
                var output = p.StandardOutput.ReadToEndAsync();
                // After two minutes the starter is killed and the test fails with
                // TimeoutException.
                if (!output.Wait(TimeSpan.FromMinutes(2))) { try { p.Kill(); } catch { } throw new TimeoutException("the starter did not end"); }
                // The wait comes after the read, so ExitCode is set when it is read.
                p.WaitForExit();
                ExitCode = p.ExitCode;
                return output.Result;
            }
        }

        public Process Start(string args)
        {
            // UseShellExecute must be false for both the output redirection and the
            // EnvironmentVariables set below.
            var psi = new ProcessStartInfo(Exe, "--test-print " + args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Root };
            foreach (var kv in Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        /// <summary>
        /// Each folder is deleted in its own try, so one that is in use or missing doesn't keep the
        /// other.
        /// </summary>
        public void Dispose() { foreach (string d in new[] { Root, Root + ".home" }) try { Directory.Delete(d, true); } catch { } }

        static string FindStubs()
        {
            // Walks from the output folder up to the drive root; the first folder that has a
            // "stubs" subfolder wins.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return Path.Combine(d.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/");
        }
    }

    // The update server of a test: an HttpListener on 127.0.0.1 that serves what the test put into Files,
    // with lists signed by the test's own RSA key.
    sealed class ListServer : IDisposable
    {
        /// <summary>
        /// The serial every list built by List carries.
        /// </summary>
        public const string Serial = "20261201000000";
        public readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Asked = new List<string>();
        public readonly string Url;
        readonly HttpListener http = new HttpListener();

        public ListServer()
        {
            // Port 0 lets the system pick a free port; it is released again so that HttpListener
            // can take it.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            http.Prefixes.Add(Url);
            http.Start();
            // A background thread doesn't keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request arrives; once Dispose stops the listener
                    // it throws, and the catch below ends the thread.
                    var c = http.GetContext();
                    string path = c.Request.Url.AbsolutePath.TrimStart('/');
                    byte[] body;
                    // Asked records every path requested, including ones that get 404.
                    lock (Asked) Asked.Add(path);
                    // A path not in Files answers 404 with no body.
                    if (Files.TryGetValue(path, out body)) { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }
            catch { }   // stopped
        }

        // A list of these files (path, content), served under prefix ("" or "k5100/"), signed.
        public Dictionary<string, object> List(string prefix, params object[] files)
        {
            var entries = new List<object>();
            // files come in pairs, a path and then its content as byte[] or as a string sent as
            // UTF-8; for example List("k5100/", "a\\b.txt", "x") serves "x" under
            // "k5100/files/a/b.txt".
            for (int i = 0; i < files.Length; i += 2)
            {
                byte[] data = files[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)files[i + 1]);
                entries.Add(Entry((string)files[i], data));
                Files[prefix + "files/" + ((string)files[i]).Replace('\\', '/')] = data;
            }
            // Every list names launcher.exe with -nopatch as the file to launch.
            return new Dictionary<string, object> { { "format", 1 }, { "product", "MxO Revived" }, { "build", "b100" }, { "serial", Serial }, { "date", "2026-12-01" },
                { "files", entries }, { "launch", new Dictionary<string, object> { { "file", "launcher.exe" }, { "args", "-nopatch" } } } };
        }

        public static Dictionary<string, object> Entry(string path, byte[] data)
        {
            // The hash is written as lowercase hex, two characters per byte.
            using (var sha = SHA256.Create())
                return new Dictionary<string, object> { { "path", path }, { "size", data.Length }, { "sha256", string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))) } };
        }

        public void Publish(string prefix, Dictionary<string, object> list)
        {
            // The signature is made over exactly these JSON bytes, stored Base64-encoded as ASCII
            // next to the manifest under the same prefix.
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(list));
            Files[prefix + "manifest.json"] = json;
            Files[prefix + "manifest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(Key.SignData(json, CryptoConfig.MapNameToOID("SHA256"))));
        }

        /// <summary>
        /// The listener is stopped first, which also ends the Serve thread.
        /// </summary>
        public void Dispose() { try { http.Stop(); } catch { } Key.Dispose(); }
    }
}
