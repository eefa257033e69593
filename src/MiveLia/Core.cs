/*
 * Checks a signed update list from a server and installs the game and launcher files it names into
 * the starter's folder, and can also replace the starter EXE itself. FindServer picks the server
 * address, and FetchVerified downloads the list and its signature through Get, checks them with
 * CheckSignature, and turns the JSON into a Manifest after comparing its serial with ReadState.
 * UpdateFiles passes every entry through Resolve and downloads each changed file to a ".mxo-new"
 * temp beside its destination. It then swaps the temps in with backups, undoes the swaps in
 * reverse order if anything fails, and saves the state. Server and PublicKeyXml must be set before
 * FetchVerified, Root before Resolve and the state file are used, and Base (set by FetchVerified)
 * is read by every later download. The starter self-update runs StarterDiffers, DownloadStarter
 * and SwapStarter in that order, and RestoreStarter when the new EXE fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MiveLia
{
    /// Update logic of the starter.
    public class Core
    {
        /// <summary>
        /// Seconds to wait for the server to answer; Get multiplies it by 1000, and file downloads
        /// use at least 15 even when this is lower.
        /// </summary>
        public int TimeoutSec = 5;

        /// <summary>
        /// The empty default delegates mean Log and Progress can be called without a null check
        /// when no listener is attached.
        /// </summary>
        public Action<string> Log = delegate { };
        /// (label, done bytes, total bytes) - called while a file is downloaded
        public Action<string, long, long> Progress = delegate { };

        /// The starter's own name. A starter entry in the update list must carry it.
        public const string StarterName = "LanveTro-Play.exe";

        /// Sanity limits: a manifest may not be bigger, a starter file may not be bigger.
        public const long MaxManifest = 1024 * 1024;
        /// <summary>
        /// Cap for the starter entry's listed size, which DownloadStarter also passes to Get as the
        /// byte limit.
        /// </summary>
        public const long MaxStarter = 32L * 1024 * 1024;
        /// <summary>
        /// Upper bound that Resolve accepts for any listed file size (2 GiB).
        /// </summary>
        public const long MaxFileSize = 2048L * 1024 * 1024;
        /// <summary>
        /// Compared with the listed starter version in StarterDiffers after Norm; while it is null
        /// the downgrade check is skipped.
        /// </summary>
        public System.Version OwnVersion;   /* this starter's own version - for the EXE anti-downgrade */

        /// <summary>
        /// FetchVerified refuses a list whose files array has more entries than this.
        /// </summary>
        public const int MaxFiles = 5000;
        /// <summary>
        /// Floor for the manifest serial, checked even when the state file is missing and its
        /// serial falls back to "0".
        /// </summary>
        public const long MinSerial = 20261029164319L;   /* anti-rollback floor */
        /// <summary>
        /// One to sixteen characters, the first one alphanumeric, with no slashes. The build ends
        /// up in backup file names (".bak-" + build), so this keeps those names inside their
        /// folder.
        /// </summary>
        public const string BuildPattern = @"^[A-Za-z0-9][A-Za-z0-9._-]{0,15}$";
        /// <summary>
        /// The only start file accepted from the list's launch section, and the only path that may
        /// carry a stamp flag.
        /// </summary>
        public const string LaunchFile = "launcher.exe";
        /// <summary>
        /// The only value accepted for an entry's "dest", and only together with the path
        /// pubkey.dat.
        /// </summary>
        public const string PubkeyDest = "localappdata-matrix-online";
        /// <summary>
        /// Compared lowercased in IsLauncherItem.
        /// </summary>
        public const string LauncherExe = "LanveTro-Launcher.exe"; /* real installed name */
        /// <summary>
        /// When true, UpdateFiles skips every entry that is not a launcher item and leaves the
        /// saved Build and Serial unchanged.
        /// </summary>
        public bool OnlyLauncher = false;      /* launcher-only mode */
        /// <summary>
        /// Reset at the start of each UpdateFiles call and set when launcher files are locked and
        /// their update is put off.
        /// </summary>
        public bool LauncherDeferred = false;   /* [ONEICON]: the launcher was open; its update waits for its next start */
        /// Written when a launcher update has to wait for the next start.
        public const string LauncherUpdateMarker = "lanvetro-launcher-update.txt";

        /// Where everything lives: the folder of the starter exe.
        public string Root;
        /// The server (from the icon or a settings file).
        public string Server;
        /// Where the files are: {Server}files/..., or {Server}k5100/files/... when the
        /// server has a k5100 folder.
        public string Base;
        /// The public key.
        public string PublicKeyXml;
        /// <summary>
        /// Reset to 0 at the start of UpdateFiles; it stays 0 when nothing needs changing or the
        /// run fails.
        /// </summary>
        public int LastChanged;            /* number of files that were newly installed */

        /// <summary>
        /// SaveState writes this through a ".tmp" file next to it.
        /// </summary>
        public string StateFile { get { return Path.Combine(Root, "updater-state.json"); } }

        /// <summary>
        /// Every launch argument must be in this list and "-nopatch" must be among them, or the
        /// list's whole start command is ignored.
        /// </summary>
        static readonly string[] AllowedArgs = { "-nopatch", "-noeula" };
        /// <summary>
        /// EXE names allowed directly in the game folder; Resolve compares the lowercased name
        /// against them.
        /// </summary>
        static readonly string[] RootExeNames = { "launcher.exe", "crashreporter.exe", "autodetect_settings.exe", "lanvetro-launcher.exe" };
        /// <summary>
        /// Extensions allowed for files directly in the game folder.
        /// </summary>
        static readonly string[] RootExt = { ".exe", ".dll", ".cfg", ".ltb", ".lta", ".txt", ".rtf", ".html" };
        /// <summary>
        /// JSON files allowed in the game folder even though .json is not in RootExt;
        /// IsLauncherItem also counts them as launcher files.
        /// </summary>
        static readonly string[] RootJsonNames = { "lanvetro-launcher.deps.json", "lanvetro-launcher.runtimeconfig.json" };
        /// <summary>
        /// Maps a lowercased first path segment to the extensions allowed anywhere below it, up to
        /// the eight-segment depth limit. Because the extension is taken from the lowercased name,
        /// "resource/Script.LUA" passes as ".lua".
        /// </summary>
        static readonly Dictionary<string, string[]> FolderExt = new Dictionary<string, string[]>
        {
            { "packmaps", new[] { ".pkb" } },
            { "p_dlls", new[] { ".dll" } },
            { "auto_cfgs", new[] { ".cfg" } },
            { "assets", new[] { ".mp4" } },
            { "resource", new[] { ".bik", ".mob", ".mgb", ".rsb", ".jpg", ".cnb", ".metr", ".tsec", ".txb", ".ffb", ".tlb", ".prop", ".cbb", ".gcb", ".anb", ".png", ".html", ".flv", ".swf", ".gif", ".xml", ".ilmb", ".lua", ".tla", ".txt", ".sgt", ".wav", ".mfa", ".mfb", ".ltp", ".rlb", ".btb", ".cooked_cod", ".cooked_ssr" } }
        };
        /// <summary>
        /// Lowercased last path segments that Resolve refuses in any folder. They cover the
        /// starter's own settings, key, state, log and marker files and the starter EXE, so a list
        /// cannot overwrite them.
        /// </summary>
        static readonly string[] DeniedNames =
        {
            "useropts.cfg", "options.cfg", "config.xml", "hosts", "updater-settings.txt", "updater-public-key.xml",
            "updater-state.json", "updater.log", "patchctl.log", "readme-players.txt", "lanvetro-play.exe",
            "launcher-settings.json", "launcher-login.dat", "patchnotes-cache.txt", "launcher.log",
            "lanvetro-launcher-icon.txt", "lanvetro-one-icon.txt", "lanvetro-launcher-update.txt",
            "lanvetro-launcher-noask.txt", "lanvetro-report-id.dat", "lanvetro-report-server.txt",
            "launcher-running.txt", "lanvetro-launcher-welcome.txt", "lanvetro-launcher-welcome.txt.shown"
        };

        /* ------------------------------------------------------------------ */
        // Is this among the files of the update list that belong to the launcher?
        // [KEYS5100]: its runtime files are DLLs, its config JSONs, and its user-guide
        // assets - everything else (the game) is left alone when only the launcher's
        // files are updated.
        /// <summary>Is this list entry part of the launcher's own files?</summary>
        public static bool IsLauncherItem(Item it)
        {
            // Resolve builds Key as lowercased path + "|" + dest, so only entries without a dest
            // end in "|"; the pubkey.dat entry, whose key has text after the bar, is never a
            // launcher item.
            if (it == null || !it.Key.EndsWith("|")) return false;   /* only pubkey.dat has a destination folder */
            // Lowercasing makes every comparison below case-insensitive; Rel already uses
            // backslashes.
            string rel = it.Rel.Replace('/', '\\').ToLowerInvariant();
            // Example: "Assets/guide.mp4" becomes "assets\guide.mp4" and matches the assets
            // prefix, while the launcher EXE, the launcher DLL and the two runtime JSONs match
            // only at the game folder's top level.
            return rel == LauncherExe.ToLowerInvariant() || rel == "lanvetro-launcher.dll"
                || RootJsonNames.Contains(rel)
                || rel.StartsWith("assets\\");
        }

        /* ------------------------------------------------------------------ */
        // which server to use
        public static string FindServer(string root, IList<string> iconArgs, out int timeout, out string from)
        {
            // Defaults when no settings file exists: a five-second timeout and no source.
            timeout = 5; from = null;
            string server = null;
            string cfg = Path.Combine(root, "updater-settings.txt");
            if (File.Exists(cfg))
            {
                // Lines are key=value pairs, blank lines and lines starting with # are skipped,
                // and a later Server or TimeoutSeconds line overrides an earlier one.
                foreach (string raw in File.ReadAllLines(cfg))
                {
                    string line = raw.Trim();
                    if (line == "" || line.StartsWith("#")) continue;
                    int i = line.IndexOf('=');
                    // Skips lines with no '=' and lines where '=' is the first character, that is,
                    // lines with an empty key.
                    if (i < 1) continue;
                    string key = line.Substring(0, i).Trim();
                    // Surrounding quotes are removed, so Server="..." and Server=... are read the
                    // same way.
                    string val = line.Substring(i + 1).Trim().Trim('"');
                    if (key.Equals("Server", StringComparison.OrdinalIgnoreCase) && val != "") server = val;
                    int n;
                    // Clamped to 2..60: a value of 90 gives 60 and a value of 1 gives 2; text that
                    // is not a number leaves the previous value.
                    if (key.Equals("TimeoutSeconds", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out n))
                        timeout = Math.Max(2, Math.Min(60, n));
                }
                // The source label is set only when the settings file actually supplied a server.
                if (server != null) from = "updater-settings.txt";
            }
            if (server == null)
            {
                // Falls back to the game icon's argument. The pattern allows only letters, digits,
                // dots and hyphens (up to 100), so no port, path or user part can be slipped in;
                // scheme and port 8080 are fixed here.
                string host = GameArgs.Value(iconArgs, "AuthServerDNSName");
                if (host != null && Regex.IsMatch(host, @"^[A-Za-z0-9.-]{1,100}$"))
                {
                    server = "http://" + host + ":8080/";
                    from = "the game icon's server address";
                }
            }
            // No server from either source means there is nothing to check.
            if (server == null) return null;

            Uri u;
            // This check applies to both sources; a settings-file address may use https, another
            // port or a subfolder.
            if (!Uri.TryCreate(server, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https") || u.UserInfo != "")
                return null;   // tricky addresses spelled with a user part are refused
            // AbsoluteUri gives the normalised form. The trailing slash makes "manifest.json" and
            // "files/..." append inside the given folder instead of replacing its last segment.
            string s = u.AbsoluteUri;
            return s.EndsWith("/") ? s : s + "/";
        }

        /* ------------------------------------------------------------------ */
        // write something someone sent out safely: only printable ASCII, length capped
        public static string Safe(object o)
        {
            // Every character outside printable ASCII, including CR and LF, becomes '?', so text
            // from the server cannot split a log line; a null converts to "".
            string s = Regex.Replace(Convert.ToString(o, CultureInfo.InvariantCulture) ?? "", @"[^\x20-\x7E]", "?");
            // Text longer than 200 characters is cut to 200 and "..." is added.
            return s.Length > 200 ? s.Substring(0, 200) + "..." : s;
        }
        public static string FileSha(string path)
        {
            // The sharing flags let this read-only open succeed alongside other handles that write
            // to or delete the file.
            using (SHA256 h = SHA256.Create())
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                return Hex(h.ComputeHash(f));
        }
        /// <summary>
        /// Lowercase hex, two characters per byte, so a 32-byte SHA-256 becomes the 64-character
        /// form that Resolve and the starter checks expect.
        /// </summary>
        static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }

        // the pubkey.dat entries of a manifest, as a canonical string
        public static string ListKeySha(Manifest m)
        {
            // Returns the lowercased sha256 of the first entry whose path is exactly pubkey.dat,
            // ignoring case. It returns "" when that entry has no sha256, and null when there is
            // no manifest or no such entry; a path such as "x/pubkey.dat" does not match.
            if (m == null) return null;
            foreach (object e in m.Files)
                if (string.Equals(Str(P(e, "path")), "pubkey.dat", StringComparison.OrdinalIgnoreCase))
                    return (Str(P(e, "sha256")) ?? "").ToLowerInvariant();
            return null;
        }

        // small helpers for digging in the JSON
        static string Str(object o) { return o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns null both for a missing key and for anything that is not a JSON object, so
        /// lookups can be chained on untrusted JSON without a type check at each step.
        /// </summary>
        static object P(object o, string n)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            object v; return d != null && d.TryGetValue(n, out v) ? v : null;
        }

        /// <summary>
        /// Errors are swallowed because it is only used for cleanup, where a failed delete must not
        /// replace the real result or error.
        /// </summary>
        static void RemoveQuiet(string p)
        {
            try { if (p != null && File.Exists(p)) File.Delete(p); }
            catch { }
        }

        /* ------------------------------------------------------------------ */
        // web request (no cache, timeouts) that reports when a download has started
        public Fetched Get(string url, long maxBytes, string outFile, int timeoutSec, string label)
        {
#pragma warning disable SYSLIB0014 /* HttpWebRequest.Create: compatible with .NET Framework 4.x */
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
#pragma warning restore SYSLIB0014
            http.Method = "GET";
            // Timeout covers connecting and getting the response headers; ReadWriteTimeout limits
            // each read of the body to 20 seconds.
            http.Timeout = timeoutSec * 1000;
            http.ReadWriteTimeout = 20000;
            // With redirects off, a 3xx answer comes back as a response and is refused by the
            // status check below, so every byte comes from the address that was asked for.
            http.AllowAutoRedirect = false;   /* no redirects */
            http.UserAgent = "MxO-Revived-Starter/1";
            http.KeepAlive = false;
            // A null proxy makes the request go straight to the server, ignoring any system proxy
            // setting.
            http.Proxy = null;                /* no proxy */
            http.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

            // Hashing happens while the data streams in, so the caller gets size and SHA-256
            // without reading the file a second time.
            using (SHA256 sha = SHA256.Create())
            using (HttpWebResponse resp = (HttpWebResponse)http.GetResponse())
            {
                // Only 200 is accepted.
                if (resp.StatusCode != HttpStatusCode.OK) throw new IOException("server answered " + (int)resp.StatusCode);
                // An unknown length (-1) passes here; the running total in the loop still enforces
                // the limit.
                if (resp.ContentLength > maxBytes) throw new IOException("the server sends more data than announced");
                using (Stream net = resp.GetResponseStream())
                using (Stream outp = outFile == null ? (Stream)new MemoryStream() : new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // 81920 bytes, the "80 KB at a time" of the download step.
                    byte[] buf = new byte[81920];
                    long total = 0; int r;
                    while ((r = net.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += r;
                        // The check runs before the write, so no more than maxBytes bytes are ever
                        // written out.
                        if (total > maxBytes) throw new IOException("the server sends more data than announced");
                        outp.Write(buf, 0, r);
                        sha.TransformBlock(buf, 0, r, null, 0);
                        // The listed size is passed as the total, so for a file download the
                        // progress reaches its total exactly when the expected size has arrived.
                        if (label != null) Progress(label, total, maxBytes);
                    }
                    // An empty final block completes the hash over all blocks already fed in.
                    sha.TransformFinalBlock(buf, 0, 0);
                    Fetched f = new Fetched { Size = total, Sha = Hex(sha.Hash) };
                    FileStream fs = outp as FileStream;
                    // Flush(true) pushes the file's data to disk before the caller renames it into
                    // place; a memory download instead hands back its bytes.
                    if (fs != null) fs.Flush(true); else f.Bytes = ((MemoryStream)outp).ToArray();
                    return f;
                }
            }
        }
        /// <summary>
        /// Bytes is filled only for in-memory downloads; Sha is lowercase hex.
        /// </summary>
        public class Fetched { public long Size; public string Sha; public byte[] Bytes; }
        /// <summary>
        /// The persisted install record. Build "" and Serial "0" mean nothing is known yet, and
        /// Backups maps an item Key to the file name of its last backup in the same folder.
        /// </summary>
        public class State
        {
            public string Build = "";
            public string Serial = "0";
            public Dictionary<string, string> Backups = new Dictionary<string, string>();
        }
        static bool Unreachable(Exception e)
        {
            // Walks the exception chain, and the first WebException decides. Connect, timeout,
            // name-lookup, closed, send and receive failures count as unreachable, while any other
            // status, such as an HTTP error answer, returns false at once.
            for (Exception x = e; x != null; x = x.InnerException)
            {
                WebException w = x as WebException;
                if (w != null)
                    return w.Status == WebExceptionStatus.ConnectFailure || w.Status == WebExceptionStatus.Timeout
                        || w.Status == WebExceptionStatus.NameResolutionFailure
                        || w.Status == WebExceptionStatus.ConnectionClosed || w.Status == WebExceptionStatus.ReceiveFailure
                        || w.Status == WebExceptionStatus.SendFailure;
                // A bare socket error also means the server could not be reached.
                if (x is System.Net.Sockets.SocketException) return true;
            }
            return false;
        }

        /* ------------------------------------------------------------------ */
        // verify the RSA-SHA256 signature
        public bool CheckSignature(byte[] data, byte[] sigText)
        {
            // Refuses before parsing anything, so an update can never be accepted without a
            // configured key.
            if (string.IsNullOrEmpty(PublicKeyXml))
                throw new UpdateProblem("REFUSED", "no public key - no update can be trusted without it");
            using (RSACryptoServiceProvider r = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine's stored key containers.
                r.PersistKeyInCsp = false;
                try { r.FromXmlString(PublicKeyXml); }
                catch { throw new UpdateProblem("REFUSED", "the public key is not a valid key"); }
                // Keys shorter than 2048 bits are refused rather than used.
                if (r.KeySize < 2048) throw new UpdateProblem("REFUSED", "the public key is too short");
                byte[] sig;
                // The signature file is base64 text; surrounding whitespace and line ends are
                // trimmed before decoding.
                try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(sigText).Trim()); }
                catch { return false; }   /* broken signature = not verifiable = refuse */
                // VerifyData hashes the exact bytes with SHA-256 and checks the PKCS#1 v1.5
                // signature; any exception counts as a failed check.
                try { return r.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig); }
                catch { return false; }
            }
        }

        /* ------------------------------------------------------------------ */
        // fetch and check the manifest. The owner-signed [KEYS5100] list is asked for
        // first; the ordinary server list is used when it does not exist.
        public Manifest FetchVerified()
        {
            Log("Checking for updates at " + Server + " ...");

            Fetched mf = null, sig = null;
            // Reset first so a k5100 Base from an earlier call does not carry over into this
            // check.
            Base = Server;
            try
            {
                // Both k5100 files must arrive before Base switches to the k5100 folder; if either
                // fails, the plain list at the server root is used.
                mf = Get(Server + "k5100/manifest.json", MaxManifest, null, TimeoutSec, null);
                sig = Get(Server + "k5100/manifest.json.sig", 8192, null, TimeoutSec, null);
                Base = Server + "k5100/";
                Log("[KEYS5100] using the k5100 update list (owner-signed login key generation)");
            }
            catch (Exception e)
            {
                // Only an unreachable server ends the check here; any other failure, such as a
                // missing k5100 folder, falls through to the plain list.
                if (Unreachable(e))
                    throw new UpdateProblem("OFFLINE", "the update server did not answer within " + TimeoutSec + " seconds");
                // Drops a k5100 manifest whose signature download failed, so the list and
                // signature always come from the same folder.
                mf = null; sig = null; Base = Server;
            }
            if (mf == null)
            {
                try
                {
                    mf = Get(Server + "manifest.json", MaxManifest, null, TimeoutSec, null);
                    sig = Get(Server + "manifest.json.sig", 8192, null, TimeoutSec, null);
                }
                catch (Exception e)
                {
                    if (Unreachable(e)) throw new UpdateProblem("OFFLINE", "the update server did not answer within " + TimeoutSec + " seconds");
                    // A reachable server without a usable plain list is also reported as OFFLINE,
                    // with the cleaned-up reason attached.
                    throw new UpdateProblem("OFFLINE", "the update server has no usable update list (" + Safe(e.GetBaseException().Message) + ")");
                }
            }
            // The signature covers the raw downloaded bytes and is checked before any JSON is
            // parsed, so nothing unsigned is ever interpreted.
            if (!CheckSignature(mf.Bytes, sig.Bytes))
                throw new UpdateProblem("REFUSED", "the update list is not signed by the server owner (bad signature). Nothing was downloaded.");

            Dictionary<string, object> doc;
            // Decoded as UTF-8 and any leading byte-order mark is removed; the 2M-character parser
            // limit is above the 1 MiB byte cap, so it never cuts a list that passed Get.
            try { doc = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 }
                        .DeserializeObject(Encoding.UTF8.GetString(mf.Bytes).TrimStart('\uFEFF')) as Dictionary<string, object>; }
            catch { doc = null; }
            if (doc == null) throw new UpdateProblem("REFUSED", "the update list is not readable");
            // Format and product must match exactly as strings, so a list for another product or
            // format version is refused.
            if (Str(P(doc, "format")) != "1" || Str(P(doc, "product")) != "MxO Revived")
                throw new UpdateProblem("REFUSED", "the update list is for a different program or a newer updater");

            Manifest m = new Manifest
            {
                Build = Str(P(doc, "build")), Serial = Str(P(doc, "serial")), Date = Str(P(doc, "date"))
            };
            if (m.Build == null || !Regex.IsMatch(m.Build, BuildPattern))
                throw new UpdateProblem("REFUSED", "the update list has no valid build id");
            // Up to 18 digits, so the long.Parse calls below cannot overflow.
            if (m.Serial == null || !Regex.IsMatch(m.Serial, @"^\d{1,18}$"))
                throw new UpdateProblem("REFUSED", "the update list has no serial number");

            State cur = ReadState();
            // An equal serial is accepted, so the same list can run again and repair damaged
            // files; only a lower one is refused.
            if (long.Parse(m.Serial) < long.Parse(cur.Serial))
                throw new UpdateProblem("REFUSED", "the server offers an OLDER update list (serial " + m.Serial + ") than the one already installed (" + cur.Serial + ")");

            /* implausibly old serial for the starter generation - a downgrade through the back door */
            if (long.Parse(m.Serial) < MinSerial)
                throw new UpdateProblem("REFUSED", "the server offers an OLDER update list (serial " + m.Serial + ") than this starter accepts (" + MinSerial + ") [SEC-STARTER-FLOOR]");

            object[] files = P(doc, "files") as object[];
            if (files != null) m.Files = files.ToList();
            // Counted after the conversion to a list.
            if (m.Files.Count > MaxFiles) throw new UpdateProblem("REFUSED", "the update list is too long");

            // What the game icon shall pass: only arguments on the allow-list.
            Dictionary<string, object> launch = P(doc, "launch") as Dictionary<string, object>;
            if (launch != null)
            {
                // Arguments are split on spaces and tabs, and empty pieces are dropped.
                string[] args = (Str(P(launch, "args")) ?? "").Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // All three conditions must hold, or the whole launch section is ignored and
                // m.LaunchArgs keeps its Manifest default. Example: "-nopatch -noeula" is
                // accepted, while "-nopatch -console" is dropped entirely.
                if (Str(P(launch, "file")) != LaunchFile || args.Any(x => !AllowedArgs.Contains(x)) || !args.Contains("-nopatch"))
                    Log("Note: the start command in the update list is not on the allow-list - using '" + LaunchFile + " -nopatch'.");
                else m.LaunchArgs = String.Join(" ", args);   // remaining allowed arguments, e.g. -noeula
            }

            // the starter itself - this program will fetch and install it
            Dictionary<string, object> st = P(doc, "starter") as Dictionary<string, object>;
            if (st != null)
            {
                // The sha256 is lowercased before the pattern test, so an uppercase hash in the
                // list still matches FileSha's lowercase output later.
                StarterEntry s = new StarterEntry { File = Str(P(st, "file")), Sha = (Str(P(st, "sha256")) ?? "").ToLowerInvariant(), Version = Str(P(st, "version")) };
                // The name must be exact, the size must be between 1024 bytes and MaxStarter, and
                // the hash must be 64 hex characters. An invalid entry leaves m.Starter null,
                // which makes StarterDiffers return false.
                if (s.File != StarterName
                    || !long.TryParse(Str(P(st, "size")), out s.Size) || s.Size < 1024 || s.Size > MaxStarter
                    || !Regex.IsMatch(s.Sha, "^[0-9a-f]{64}$"))
                    Log("Note: the starter entry in the update list is not valid - the starter is not updated.");
                else m.Starter = s;
            }

            // launcher button addresses. Only known names and only
            // plain http/https addresses are accepted.
            Dictionary<string, object> urls = P(doc, "urls") as Dictionary<string, object>;
            // Each address is judged on its own: an unknown name or a bad address drops only that
            // entry.
            if (urls != null) foreach (KeyValuePair<string, object> u in urls)
            {
                string v = Str(u.Value);
                // The name comparison is ordinal, so names must match in case.
                if (GameArgs.UrlVars.Contains(u.Key, StringComparer.Ordinal) && GameArgs.GoodUrl(v)) m.Urls[u.Key] = v;
                else Log("Note: launcher button address '" + Safe(u.Key) + "' in the update list is not allowed - left out.");
            }

            Log("Server build: " + m.Build + "   (list of " + m.Files.Count + " files, serial " + m.Serial + ", dated " + Safe(m.Date) + "); installed here: " + (cur.Build == "" ? "unknown" : cur.Build));
            return m;
        }

        /* ------------------------------------------------------------------ */
        public State ReadState()
        {
            // Any read or parse failure returns the defaults (no build, serial "0", no backups).
            // That still lets FetchVerified accept any serial at or above MinSerial.
            State s = new State();
            try
            {
                if (!File.Exists(StateFile)) return s;
                Dictionary<string, object> d = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(StateFile)) as Dictionary<string, object>;
                if (d == null) return s;
                string b = Str(P(d, "build")), z = Str(P(d, "serial"));
                // Build and serial are validated separately; a bad field keeps its default while
                // the other is still used.
                if (b != null && Regex.IsMatch(b, BuildPattern)) s.Build = b;
                if (z != null && Regex.IsMatch(z, @"^\d{1,18}$")) s.Serial = z;
                Dictionary<string, object> bk = P(d, "backups") as Dictionary<string, object>;
                // Every backup value is stored as a string; a null value stays null.
                if (bk != null) foreach (KeyValuePair<string, object> e in bk) s.Backups[e.Key] = Str(e.Value);
            }
            catch { Log("Note: updater-state.json could not be read - starting fresh."); }
            return s;
        }
        public void SaveState(State st)
        {
            // The new content is written fully to the temp file first, and the old state file is
            // deleted only once that write has succeeded. Exceptions are not caught, so the caller
            // sees a failed save.
            string tmp = StateFile + ".tmp";
            Dictionary<string, object> d = new Dictionary<string, object> {
                { "build", st.Build }, { "serial", st.Serial }, { "backups", st.Backups } };
            File.WriteAllText(tmp, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(d));
            if (File.Exists(StateFile)) File.Delete(StateFile);
            File.Move(tmp, StateFile);
        }

        /* ------------------------------------------------------------------ */
        // Test one file entry from the list before anything is downloaded.
        public Item Resolve(object e)
        {
            string pathIn = Str(P(e, "path"));
            // Checks run on the raw text first, then on each segment, and only then touch the
            // disk; the first failure throws.
            if (string.IsNullOrEmpty(pathIn) || pathIn.Length > 200) throw new Exception("a file entry has no path or a too long path");
            // Only letters, digits, space, underscore, dot, hyphen and both slash kinds are
            // allowed.
            if (!Regex.IsMatch(pathIn, @"^[A-Za-z0-9 _.\-/\\]+$")) throw new Exception("path '" + Safe(pathIn) + "' contains characters that are not allowed");
            string p = pathIn.Replace('/', '\\');
            // This refuses rooted paths, drive letters and alternate-stream colons, and doubled
            // separators that would make empty segments.
            if (p.StartsWith("\\") || p.Contains(":") || p.Contains("\\\\")) throw new Exception("path '" + Safe(pathIn) + "' is not a plain relative path");

            string[] parts = p.Split('\\');
            // At most eight segments, counting the file name.
            if (parts.Length > 8) throw new Exception("path '" + Safe(pathIn) + "' is too deep");
            foreach (string q in parts)
            {
                // Segments may not be empty, be dot names, or start or end with a dot or space.
                // Windows drops trailing dots and spaces, so two different list paths could
                // otherwise name the same file.
                if (q == "" || q == "." || q == ".." || q.StartsWith(".") || q.StartsWith(" ") || q.EndsWith(".") || q.EndsWith(" ") || q.Contains(".."))
                    throw new Exception("path '" + Safe(pathIn) + "' is not allowed (dots / spaces)");
                // Device names are refused with any extension, such as "nul.txt", because Windows
                // opens the device for them instead of a file.
                if (Regex.IsMatch(q, @"^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\..*)?$", RegexOptions.IgnoreCase))
                    throw new Exception("path '" + Safe(pathIn) + "' uses a reserved name");
                // Names in the updater's own backup and temp patterns (".bak-", ".mxo-new",
                // ".mxo-undo") are refused so a list entry cannot overwrite or take over those
                // files.
                if (Regex.IsMatch(q, @"\.bak-|\.mxo-|\.before-stamp$|^_patch", RegexOptions.IgnoreCase))
                    throw new Exception("path '" + Safe(pathIn) + "' names a backup / work file");
            }
            // Lowercased once, so the deny list and all extension checks ignore case.
            string name = parts[parts.Length - 1].ToLowerInvariant();
            if (DeniedNames.Contains(name)) throw new Exception("path '" + Safe(pathIn) + "' is on the never-touch list");
            string ext = Path.GetExtension(name);

            // destination: the game folder, or only pubkey.dat into the key folder
            string url = String.Join("/", parts.Select(Uri.EscapeDataString));
            string dest = Str(P(e, "dest")) ?? "";
            string full;
            if (dest != "")
            {
                if (dest != PubkeyDest || p != "pubkey.dat")
                    throw new Exception("path '" + Safe(pathIn) + "': only pubkey.dat may go to '" + PubkeyDest + "'");
                // For the key file the local target comes from KeyGuard and the server path is
                // fixed, so the listed path only decides whether the entry is allowed.
                full = KeyGuard.ActiveKeyFile(Root);
                url = "_localappdata/pubkey.dat";
            }
            else
            {
                if (parts.Length == 1)
                {
                    // Top-level files need an allowed extension or a listed JSON name, so
                    // "notes.json" is refused unless it is one of the two runtime files.
                    if (!RootExt.Contains(ext) && !RootJsonNames.Contains(name)) throw new Exception("path '" + Safe(pathIn) + "': this kind of file is not allowed in the game folder");
                    // Among top-level EXEs only the listed names pass, so "launcher.exe" is
                    // accepted and "other.exe" is refused.
                    if (ext == ".exe" && !RootExeNames.Contains(name)) throw new Exception("path '" + Safe(pathIn) + "': unknown program name");
                }
                else
                {
                    // For deeper paths only the first segment selects the allowed extensions, so
                    // "packmaps/a/b.pkb" is checked against packmaps.
                    string folder = parts[0].ToLowerInvariant();
                    if (!FolderExt.ContainsKey(folder)) throw new Exception("path '" + Safe(pathIn) + "': folder '" + Safe(parts[0]) + "' is not on the allow-list");
                    if (!FolderExt[folder].Contains(ext)) throw new Exception("path '" + Safe(pathIn) + "': this kind of file is not allowed in '" + folder + "'");
                }
                // The text checks above are repeated on the final absolute path, which must lie
                // strictly below Root.
                full = Path.GetFullPath(Path.Combine(Root, p.Replace('\\', Path.DirectorySeparatorChar)));
                if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("path '" + Safe(pathIn) + "' leaves the game folder");
                // Every existing parent folder between the file and Root is tested for a reparse
                // point, so a junction or symlink inside the game folder cannot send a write
                // elsewhere.
                for (string d = Path.GetDirectoryName(full); d.Length > Root.Length; d = Path.GetDirectoryName(d))
                    if (Directory.Exists(d) && (File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) throw new Exception("path '" + Safe(pathIn) + "' goes through a link folder");
            }
            // These disk checks apply to both destinations, including the key file.
            if (Directory.Exists(full)) throw new Exception("path '" + Safe(pathIn) + "' is a folder on this PC");
            if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("path '" + Safe(pathIn) + "' is a link on this PC");

            long size;
            // The size must be an integer from 0 to MaxFileSize; zero-byte files are allowed.
            if (!long.TryParse(Str(P(e, "size")), out size) || size < 0 || size > MaxFileSize) throw new Exception("path '" + Safe(pathIn) + "': bad size");
            // The key file has a much smaller cap of 4096 bytes.
            if (dest != "" && size > 4096) throw new Exception("pubkey.dat is too large");
            string sha = (Str(P(e, "sha256")) ?? "").ToLowerInvariant();
            if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$")) throw new Exception("path '" + Safe(pathIn) + "': bad sha256");
            // Only a JSON true counts as a stamp; strings or numbers are treated as false.
            bool stamp = P(e, "stamp") is bool b && b;
            if (stamp && p != LaunchFile) throw new Exception("path '" + Safe(pathIn) + "': only launcher.exe can be stamped");

            // Key is the lowercased backslash path plus "|" plus dest. It is used for duplicate
            // detection, for IsLauncherItem and as the Backups index, and Url is later appended to
            // Base.
            return new Item { Rel = p, Key = p.ToLowerInvariant() + "|" + dest, Dest = full,
                              Url = "files/" + url, Size = size, Sha = sha, Stamp = stamp };
        }

        /* ------------------------------------------------------------------ */
        // Download and install the files of the update list. First everything is
        // downloaded and checked, only then is anything in the game folder changed,
        // and a failure before the first change changes nothing at all.
        static bool Writable(string p)
        {   // is the file free for writing? (the game keeps its EXE and bootlib.dll open)
            // Opening for read-write with no sharing fails if any other handle is open, the file
            // is read-only or access is denied; nothing is written to the file.
            try { using (new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true; }
            catch { return false; }
        }
        public string UpdateFiles(Manifest m)
        {
            List<Item> items = new List<Item>();
            HashSet<string> seen = new HashSet<string>();
            // Every entry is resolved before any network or disk change, and the first bad entry
            // refuses the whole list.
            foreach (object e in m.Files)
            {
                Item it;
                try { it = Resolve(e); }
                catch (Exception ex) { throw new UpdateProblem("REFUSED", "the update list contains an entry that is not allowed - " + ex.Message + ". Nothing was downloaded."); }
                // Keys are lowercased with unified slashes, so "A/x.txt" and "a\X.txt" count as
                // the same file.
                if (!seen.Add(it.Key)) throw new UpdateProblem("REFUSED", "the update list names '" + Safe(it.Rel) + "' twice");
                items.Add(it);
            }

            State cur = ReadState();
            // Both outputs are reset so a failed or empty run does not report a previous run's
            // values.
            LastChanged = 0;
            LauncherDeferred = false;

            // What is missing / differs?
            List<Item> todo = new List<Item>();
            foreach (Item it in items)
            {
                // Skipped items are neither checked nor downloaded in launcher-only mode.
                if (OnlyLauncher && !IsLauncherItem(it)) continue;   /* [ONEICON] the game is not part of this mode */
                // Stamped entries are never downloaded or compared.
                if (it.Stamp)
                    Log("Note: " + it.Rel + " is listed with a green-line stamp, which this starter does not apply - left as it is.");
                else if (!File.Exists(it.Dest) || new FileInfo(it.Dest).Length != it.Size || FileSha(it.Dest) != it.Sha)
                { it.NeedContent = true; todo.Add(it); }
            }

            /* ---- [ONEICON] a launcher file to change but the launcher is open ----
               Its files wait for the next start (a marker file notes this); the
               other files are still updated now. */
            List<Item> todoLauncher = todo.Where(IsLauncherItem).ToList();
            string marker = Path.Combine(Root, LauncherUpdateMarker);

            // Only an existing launcher file that is locked triggers the deferral; missing
            // launcher files alone do not.
            bool inUse = todoLauncher.Count > 0 && todoLauncher.Any(it => File.Exists(it.Dest) && !Writable(it.Dest));
            if (inUse)
            {
                // The launcher's items are removed from this run, and the marker tells the next
                // start to install them.
                todo = todo.Except(todoLauncher).ToList();   /* the game can still be patched now */
                LauncherDeferred = true;
                Log("[ONEICON] the MxO Revived Launcher is open (its files are in use) - its " + todoLauncher.Count + " new file(s) are installed at the next start, before the launcher opens.");
                // The marker holds the build and local time as a note; a failed write is ignored
                // because the deferral does not depend on it.
                try { File.WriteAllText(marker, "MxO Revived Launcher update waiting (build " + m.Build + "), noted " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n", Encoding.UTF8); }
                catch { }
            }
            else if (File.Exists(marker)) { try { File.Delete(marker); } catch { } }

            if (todo.Count == 0)
            {
                Log(OnlyLauncher ? "[ONEICON] the launcher files are up to date (build " + m.Build + ")."
                                 : "Everything is up to date (build " + m.Build + ").");
                // Saved only when the record would change, and never in launcher-only mode.
                if (!OnlyLauncher && (cur.Build != m.Build || cur.Serial != m.Serial))
                { cur.Build = m.Build; cur.Serial = m.Serial; SaveState(cur); }
                return m.LaunchArgs;
            }

            // game and map updates need the game (and the launcher) to be closed
            foreach (Item it in todo) if (File.Exists(it.Dest) && !Writable(it.Dest))
                throw new UpdateProblem("INUSE", "'" + it.Rel + "' is in use or write-protected (is the game or the launcher still open?). The update will be installed the next time you start. Nothing was changed.");

            // 1) download everything next to its destination, 80 KB at a time
            List<string> temps = new List<string>();
            // Each step records how to undo one disk change; the rollback walks this list
            // backwards.
            List<string[]> steps = new List<string[]>();     /* {action, current file, backup file} */
            // Old backups that are deleted only after the whole run succeeds.
            List<string> keep = new List<string>();
            // New backup names are merged into the state only after success, so a failed run keeps
            // the old record.
            Dictionary<string, string> newBk = new Dictionary<string, string>();
            // Backup suffix: with a recorded build of "b7", "x.dll" is kept as "x.dll.bak-b7";
            // with no build it becomes ".bak-previous".
            string prev = cur.Build == "" ? "previous" : cur.Build;
            string curFile = "the update";
            try
            {
                foreach (Item it in todo)
                {
                    curFile = it.Rel;
                    Directory.CreateDirectory(Path.GetDirectoryName(it.Dest));
                    // The temp sits beside its destination on the same volume, so the later rename
                    // and replace do not copy data.
                    string tmp = it.Dest + ".mxo-new";
                    temps.Add(tmp);
                    Log(string.Format("  downloading {0} ({1:N0} bytes)", it.Rel, it.Size));
                    Fetched f;
                    // The listed size is the byte limit, so a server sending more data aborts the
                    // download, and the timeout is at least 15 seconds.
                    try { f = Get((Base ?? Server) + it.Url, it.Size, tmp, Math.Max(TimeoutSec, 15), it.Rel); }
                    catch (Exception ex) { throw new UpdateProblem("DOWNLOAD", "could not download '" + it.Rel + "' (" + Safe(ex.GetBaseException().Message) + ")"); }
                    // size + hash again vs update list
                    if (f.Size != it.Size) throw new UpdateProblem("MISMATCH", "'" + it.Rel + "' from the server has the wrong size (" + f.Size + " instead of " + it.Size + " bytes)");
                    if (f.Sha != it.Sha) throw new UpdateProblem("MISMATCH", "'" + it.Rel + "' from the server does not match the signed update list (wrong SHA-256)");
                    // Temp is set only after size and hash both match.
                    it.Temp = tmp;
                }

                /* 2) installieren - bei einem Fehler wird jede bereits geaenderte Datei
                   sofort wieder zurueckgelegt. */
                foreach (Item it in todo)
                {
                    curFile = it.Rel;
                    if (File.Exists(it.Dest))
                    {
                        string bk = it.Dest + ".bak-" + prev;
                        string rolled;
                        // rolled is the backup name this updater recorded for the item in a
                        // previous run, or null.
                        cur.Backups.TryGetValue(it.Key, out rolled);
                        if (File.Exists(bk))
                        {
                            // The existing backup is the recorded one, so it is moved to
                            // ".mxo-undo" to free its name. The "moved" step restores it if the
                            // run fails, and it is deleted after success.
                            if (rolled != null && rolled.Equals(Path.GetFileName(bk), StringComparison.OrdinalIgnoreCase))
                            {   /* die Sicherung aus einem frueheren Lauf: zur Seite legen, nach Erfolg entfernen */
                                string freed = bk + ".mxo-undo";
                                RemoveQuiet(freed);
                                File.Move(bk, freed);
                                steps.Add(new string[] { "moved", bk, freed });
                                keep.Add(freed);
                            }
                            else
                            {   /* unbekannter Inhalt: nicht ueberschreiben - freien Namen waehlen */
                                // The name is taken by a file this updater did not record, so the
                                // first free numbered name is used. If ".bak-b7" and ".bak-b7-2"
                                // exist, the backup becomes ".bak-b7-3".
                                int n = 2;
                                while (File.Exists(bk + "-" + n)) n++;
                                bk = bk + "-" + n;
                            }
                        }
                        /* aktuelle Datei + frischer Download wechselseitig - keine zweite Kopie der Datei (2 GB!) */
                        File.Replace(it.Temp, it.Dest, bk);
                        steps.Add(new string[] { "replaced", it.Dest, bk });
                        // A recorded backup under a different name is deleted after success, so
                        // each file keeps only its latest recorded backup.
                        if (rolled != null && !rolled.Equals(Path.GetFileName(bk), StringComparison.OrdinalIgnoreCase))
                            keep.Add(Path.Combine(Path.GetDirectoryName(it.Dest), rolled));   /* aeltere Sicherung, nach Erfolg entfernt */
                        newBk[it.Key] = Path.GetFileName(bk);
                        Log("  updated " + it.Rel + "   (previous version kept as " + Path.GetFileName(bk) + ")");
                    }
                    else
                    {
                        // A new file is simply renamed into place; rollback deletes it.
                        File.Move(it.Temp, it.Dest);
                        steps.Add(new string[] { "created", it.Dest, null });
                        Log("  added " + it.Rel);
                    }
                }
            }
            catch (Exception ex)
            {
                // An UpdateProblem keeps its kind and message; any other exception becomes FAILED
                // and names the file being worked on.
                string lead = ex is UpdateProblem ? ((UpdateProblem)ex).Kind + ": " + ((UpdateProblem)ex).Message
                                                  : "FAILED: could not install '" + curFile + "' (" + Safe(ex.GetBaseException().Message) + ")";
                // ROLLBACK in reverse order
                string outKind = ex is UpdateProblem ? ((UpdateProblem)ex).Kind : "FAILED";
                bool undone = true;
                // Reverse order matters. For one file the steps are "moved" (backup name freed)
                // and then "replaced" (backup name reused). Undoing "replaced" first moves the
                // backup back to the destination and frees the name, so the "moved" undo can
                // return the older backup to it.
                for (int n = steps.Count - 1; n >= 0; n--)
                {
                    string[] st = steps[n];
                    try
                    {
                        if (st[0] == "replaced")
                        { if (File.Exists(st[1])) File.Delete(st[1]); File.Move(st[2], st[1]); }
                        else if (st[0] == "created")
                            File.Delete(st[1]);
                        else if (st[0] == "moved")
                        { if (File.Exists(st[1])) File.Delete(st[1]); File.Move(st[2], st[1]); }
                    }
                    catch (Exception re) { undone = false; Log("  ROLLBACK PROBLEM with " + Safe(st[1]) + ": " + Safe(re.Message)); }
                }
                // Leftover downloads are removed whether or not they were already moved.
                foreach (string t in temps) RemoveQuiet(t);
                // Keeps the text after the first ": " of lead. "DOWNLOAD: could not download 'x'
                // (timeout)" becomes "could not download 'x' (timeout)." before the outcome
                // sentence is added.
                string why = lead.Substring(lead.IndexOf(": ") + 2).TrimEnd();
                if (!why.EndsWith(".") && !why.EndsWith("!")) why += ".";
                why += steps.Count > 0 ? (undone ? " All files changed in this run were put back." : " NOT every file could be put back - see updater.log.") : " No game file was changed.";
                // The same kind is raised again, and the message now states whether the disk was
                // fully restored.
                throw new UpdateProblem(outKind, why);
            }
            // Each temp was moved into place by now, so this normally finds nothing to delete.
            foreach (string t in temps) RemoveQuiet(t);
            // alte Sicherungen fort
            foreach (string p in keep) RemoveQuiet(p);
            foreach (KeyValuePair<string, string> kv in newBk) cur.Backups[kv.Key] = kv.Value;

            /* 3) finished - save state, hand out the game's launch arguments.
                  In launcher-only mode the game's bookkeeping (Build/Serial) is NOT touched,
                  so a later full update check still sees its own older serial and updates it. */
            if (!OnlyLauncher) { cur.Build = m.Build; cur.Serial = m.Serial; }
            SaveState(cur);
            // Counts only the files handled in this run, not the deferred launcher files.
            LastChanged = todo.Count;
            Log(OnlyLauncher ? "[ONEICON] launcher files updated (" + todo.Count + ", build " + m.Build + ")."
                             : "Update installed: build " + m.Build + ".");
            return m.LaunchArgs;
        }

        /* ------------------------------------------------------------------ */
        /* STARTER SELF-UPDATE                                                 */
        /* ------------------------------------------------------------------ */
        /// True if the update list names a starter that is different from the
        /// one now running (compares the SHA-256 of the EXE). Refuses a
        /// built-in-version regression ([SEC-STARTER-NODOWNGRADE]).
        public bool StarterDiffers(Manifest m, string exePath)
        {
            // With no valid starter entry or no EXE at the given path there is nothing to compare.
            if (m.Starter == null || !File.Exists(exePath)) return false;
            // Identical hashes mean the running starter already is the listed one.
            if (FileSha(exePath) == m.Starter.Sha) return false;   // already this one
            Version listedV = Norm(m.Starter.Version);
            if (OwnVersion != null && listedV != null && listedV < Norm(OwnVersion.ToString()))
            { Log("Note: the update list names an OLDER starter (" + Safe(m.Starter.Version) + ") than this one (" + OwnVersion + ") - not installed [SEC-STARTER-NODOWNGRADE]."); return false; }
            /* a build that failed before is not installed the same way again */
            string fail = exePath + ".failed";
            // RestoreStarter leaves the failed EXE as ".failed"; if the list still names that
            // exact build, it is not tried again, while a different build goes ahead.
            if (File.Exists(fail) && FileSha(fail) == m.Starter.Sha)
            { Log("Note: the listed starter failed its start check here before - keeping this one."); return false; }
            return true;
        }
        /// Version normalisieren (fehlende Teile -> 0).
        static Version Norm(string s)
        {
            Version v;
            // Unparseable or missing text gives null, which disables the version comparison.
            if (s == null || !Version.TryParse(s.Trim(), out v)) return null;
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// Download the new starter EXE to a temp file (size + sha verified).
        /// Returns the temp path. Does NOT touch the installed EXE.
        public string DownloadStarter(Manifest m, string exePath)
        {
            // Written beside the EXE so SwapStarter can rename it within one volume; the caller
            // passes this path to SwapStarter.
            string tmp = exePath + ".mxo-new";
            Log("  downloading the new MxO Revived starter" + (m.Starter.Version != null ? " (version " + Safe(m.Starter.Version) + ")" : "") + string.Format(" ({0:N0} bytes)", m.Starter.Size));
            Fetched f;
            // The server path is fixed under files/_starter of the active Base, and the listed
            // size is the byte limit.
            try { f = Get((Base ?? Server) + "files/_starter/" + StarterName, m.Starter.Size, tmp, Math.Max(TimeoutSec, 15), "MxO Revived starter"); }
            catch (Exception ex) { RemoveQuiet(tmp); throw new UpdateProblem("DOWNLOAD", "could not download the new starter (" + Safe(ex.GetBaseException().Message) + ")"); }
            // Size and hash are both checked against the signed list, and the temp is deleted on
            // any failure.
            if (f.Size != m.Starter.Size || f.Sha != m.Starter.Sha)
            { RemoveQuiet(tmp); throw new UpdateProblem("MISMATCH", "the new starter from the server does not match the signed update list"); }
            return tmp;
        }

        /// Swap the starter EXE: current -> ".bak-previous", new -> exePath.
        /// Returns the backup path. If the second move fails, the current EXE is
        /// put back and the error is passed on.
        public static string SwapStarter(string exePath, string newPath)
        {
            string bak = exePath + ".bak-previous";
            // The read-only flag is cleared first so an old backup with that attribute can still
            // be deleted.
            if (File.Exists(bak)) { File.SetAttributes(bak, FileAttributes.Normal); File.Delete(bak); }

            // A file of the running program may be renamed and deleted, not overwritten.
            File.Move(exePath, bak);                 // current (running) -> backup
            // If the new EXE cannot be moved in, the running EXE is moved back and the original
            // error is raised again.
            try { File.Move(newPath, exePath); }
            catch { File.Move(bak, exePath); throw; } /* put back, then report */
            // The caller keeps this path for RestoreStarter if the new starter fails its start
            // check.
            return bak;
        }

        /// Undo a failed starter self-update: put the failed new EXE aside as
        /// ".failed" (so the same build is not installed again) and move the
        /// backup back into place.
        public static void RestoreStarter(string exePath, string bak)
        {
            // Without a backup there is nothing to restore, and the current EXE is left as it is.
            if (!File.Exists(bak)) return;
            string failed = exePath + ".failed";
            // The failed EXE replaces any older ".failed" file; StarterDiffers later compares its
            // hash to avoid reinstalling it.
            if (File.Exists(exePath)) { RemoveQuiet(failed); File.Move(exePath, failed); }
            // The backup returns to the EXE path, putting the previous starter back in place.
            File.Move(bak, exePath);
        }
    }
}
