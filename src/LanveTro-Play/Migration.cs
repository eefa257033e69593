using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace MiveLia
{
    // [MIGRATE5101] Old hosted installs became portable folders (portable.txt) that still read
    // the shared %APPDATA% stores. On a PC with ReJacked the shared options.cfg / profiles /
    // client.dll are ReJacked's - converting in place looks like hijacking.
    //
    // Rule: a folder that only we use can be converted in place (copy-and-repoint, like server
    // 2010); every other folder gets a separate MxO Revived copy (SeparateCopy). Both restore
    // exactly the settings / profiles the shared folders hold.
    public static class Migration
    {
        // Redirectable in tests ([MIGRATE5101] MXOR_TEST_APPDATA / MXOR_TEST_LOCALAPPDATA /
        // MXOR_TEST_REJACKED): production always uses the real well-known folders.
        public static string Roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "The Matrix Online");
        /// <summary>
        /// TestOverrides reassigns these fields, so it has to run before anything reads them.
        /// OneIcon and SeparateCopy read SetupState directly.
        /// </summary>
        public static string LocalMxo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "The Matrix Online");
        public static string SetupState = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MxO Revived Setup", "undo-info.txt");
        public static string NoticeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MxO Revived Updater");
        // Test-overridable [MIGRATE5101]: ReJacked's install dir; the registry key only exists
        // on PCs where the ReJacked launcher was used (every value operation fails safely without it).
        public static Func<string> ReJackedInstallDir = () => {
            // A registry failure, a missing key or a missing value all yield null, and Same
            // matches null to no folder.
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Rejacked\Rejacked Launcher\game"))
                    return k == null ? null : k.GetValue("install_dir") as string;
            } catch { return null; }
        };

        /// <summary>
        /// Byte offset in client.dll where a 256-byte key block is read. A file shorter than
        /// KeySlot + 256 cannot hold it.
        /// </summary>
        private const long KeySlot = 9241080L;
        /// <summary>
        /// Compared with Sha() of that block, so it must stay 64 lowercase hex characters.
        /// </summary>
        private const string KeySha2009 = "d02dc4399250b84d53905917a0831eecdfa064904a1218dab30a556a14455149";
        /// <summary>
        /// Compared with the first 16 lowercase hex characters of Sha() over the launcher's signer
        /// bytes.
        /// </summary>
        private static readonly string[] OurSigners = { "f54d3a47445ffcb9", "2317a7e6dd835274" }; // our websig keys (2010 / 2009)

        // [MIGRATE5101] TEST HOOKS (env-activated, dormant in production).
        public static void TestOverrides(Action<string> log)
        {
            string a = Environment.GetEnvironmentVariable("MXOR_TEST_APPDATA");
            if (!String.IsNullOrEmpty(a)) Roaming = Path.Combine(a, "The Matrix Online");
            string l = Environment.GetEnvironmentVariable("MXOR_TEST_LOCALAPPDATA");
            if (!String.IsNullOrEmpty(l)) { LocalMxo = Path.Combine(l, "The Matrix Online"); SetupState = Path.Combine(l, "MxO Revived Setup", "undo-info.txt"); NoticeDir = Path.Combine(l, "MxO Revived Updater"); }
            // MXOR_TEST_REJACKED set (even "") overrides the registry lookup.
            string rj = Environment.GetEnvironmentVariable("MXOR_TEST_REJACKED");
            // An empty value maps to null, so the launcher-folder check in SharedSigns never
            // matches.
            if (rj != null) ReJackedInstallDir = () => (rj == "" ? null : rj);
            // C# concatenation treats null as empty, so this logs only when at least one variable
            // is non-empty.
            if (!String.IsNullOrEmpty(a + l + rj))
                log("[MIGRATE5101] TEST places: " + Roaming + " | " + LocalMxo + " | " + SetupState + " | ReJacked " + (ReJackedInstallDir() ?? "-"));
        }

        private static bool Same(string a, string b)
        {
            // Null or empty never matches, so an absent registry value cannot equal any root.
            if (String.IsNullOrEmpty(a) || String.IsNullOrEmpty(b)) return false;
            // Trailing separators are trimmed and case is ignored: "D:\Games\X\" equals
            // "d:\games\x". A path that GetFullPath rejects counts as different.
            try { return String.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        /// <summary>
        /// Lowercase hex without dashes, 64 characters. This is the format KeySha2009 and
        /// OurSigners are written in.
        /// </summary>
        private static string Sha(byte[] b) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        // Which part of OUR records points at this folder? Null = this is not an install we made.
        public static string OwnReason(string root)
        {
            try
            {
                // The marker file inside the folder is checked before the setup state and needs no
                // path comparison.
                if (File.Exists(Path.Combine(root, "lanvetro-copy.txt"))) return "the copy the MxO Revived setup made (lanvetro-copy.txt)";
                if (File.Exists(SetupState))
                    foreach (string line in File.ReadAllLines(SetupState, System.Text.Encoding.UTF8))
                    {
                        // Lines without '=', with '=' as the first character, or starting with '#'
                        // are ignored.
                        int e = line.IndexOf('='); if (e < 1 || line.StartsWith("#")) continue;
                        string k = line.Substring(0, e).Trim(), v = line.Substring(e + 1).Trim();
                        // Only these two keys name install folders. Other keys such as Shortcut
                        // never make a folder ours.
                        if ((k == "InstalledFolder" || k == "CopiedFolder") && Same(v, root))
                            return k == "InstalledFolder" ? "downloaded by the MxO Revived installer" : "the copy the MxO Revived setup made";
                    }
            }
            catch { }
            // Read or parse failures of the setup state also end here.
            return null; // never claim our ownership without a record
        }

        // Signs that another server / modding tool shares this folder; empty list = a plain game folder.
        public static List<string> SharedSigns(string root)
        {
            List<string> s = new List<string>();
            try
            {
                // Each check adds its own sign independently, so one folder can produce several
                // entries.
                if (Directory.Exists(Path.Combine(root, ".rejacked"))) s.Add("ReJacked folder .rejacked");
                if (File.Exists(Path.Combine(root, "client.dll.pre-key-patch.bak"))) s.Add("ReJacked's client.dll.pre-key-patch.bak");
                if (Same(ReJackedInstallDir(), root)) s.Add("the ReJacked launcher's game folder");
                string p = Path.Combine(root, "client.dll");
                if (File.Exists(p))
                    using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // A file too short to hold the key block at KeySlot is reported as a sign
                        // as well.
                        if (fs.Length < KeySlot + 256) { s.Add("an unknown client.dll"); }
                        else
                        {
                            // readers may return fewer bytes - keep reading until the key is complete
                            byte[] kb = new byte[256]; fs.Position = KeySlot;
                            int total = 0;
                            while (total < 256) { int n = fs.Read(kb, total, 256 - total); if (n <= 0) break; total += n; }
                            // A file that ends before all 256 bytes were read is treated like a
                            // different key.
                            if (total < 256 || Sha(kb) != KeySha2009) s.Add("a client.dll with another server's login key");
                        }
                    }
                // A launcher with no readable signer (null) counts as another server's. So does
                // any signer whose hash prefix is not listed.
                byte[] own = KeyGuard.LauncherSigner(Path.Combine(root, "launcher.exe"));
                if (own == null || Array.IndexOf(OurSigners, Sha(own).Substring(0, 16)) < 0) s.Add("a launcher.exe of another server");
            }
            catch (Exception e) { s.Add("the folder could not be checked (" + Core.Safe(e.Message) + ")"); }
            // Any exception adds a sign, so a folder that could not be checked is never returned
            // as an empty list.
            return s;
        }

        // The portable conversion: copy the user data INTO the folder (read only) and write portable.txt.
        // Returns the number of files copied. Idempotent enough for a wizard that runs once.
        public static int Convert(string root, Action<string> log)
        {
            // Counts only files actually copied. On a rerun where every target exists it stays 0.
            int n = 0;
            System.Text.StringBuilder record = new System.Text.StringBuilder("MxO Revived starter 1.0.4 [MIGRATE5101] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": this folder became self-contained.\r\nCopied (read only) from the shared folders - the originals were not changed:\r\n");
            Action<string, string> Add = (src, dst) =>
            {
                // Existing targets are never overwritten and missing sources are skipped, so a
                // rerun only fills in what is absent.
                if (!File.Exists(src) || File.Exists(dst)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // Writing under a .mxo-new name and moving afterwards means an interrupted copy
                // leaves no partial file under the real name. FileMode.Create replaces a stale
                // leftover, and Skip in SeparateCopy drops such files.
                string part = dst + ".mxo-new";
                using (FileStream i = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream o = new FileStream(part, FileMode.Create, FileAccess.Write)) i.CopyTo(o);
                File.Move(part, dst);
                // Stores the path relative to root: root "D:\G" and dst "D:\G\Profiles\a.cfg" give
                // "Profiles\a.cfg".
                n++; record.Append("  ").Append(src).Append(" -> ").Append(dst.Substring(root.Length + 1)).Append("\r\n");
            };
            Action<string, string> Tree = null; Tree = (src, dst) =>
            {
                if (!Directory.Exists(src)) return;
                foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                {
                    // Files that are reparse points are not copied.
                    if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0) continue;
                    // Mirrors the path below src under dst: src\A\x.cfg lands at dst\A\x.cfg.
                    Add(f, Path.Combine(dst, f.Substring(src.Length).TrimStart('\\', Path.DirectorySeparatorChar)));
                }
            };
            // 2009 settings and profiles (the 2010 client lets portable.txt re-point these itself)
            Add(Path.Combine(Roaming, "options.cfg"), Path.Combine(root, "options.cfg"));
            Add(Path.Combine(Roaming, "cin_client_viewed.cva"), Path.Combine(root, "cin_client_viewed.cva"));
            Tree(Path.Combine(Roaming, "Profiles"), Path.Combine(root, "Profiles"));
            Tree(Path.Combine(Roaming, "Registry"), Path.Combine(root, "Registry"));
            // Local profiles go under Local\Profiles so they do not collide with the roaming
            // Profiles tree.
            Tree(Path.Combine(LocalMxo, "Profiles"), Path.Combine(root, "Local", "Profiles"));
            // Local must exist even when nothing was copied into it.
            Directory.CreateDirectory(Path.Combine(root, "Local"));
            // If any copy above throws, neither this record nor portable.txt is written, and the
            // folder is not switched.
            File.WriteAllText(Path.Combine(root, "lanvetro-portable.txt"), record.Append("files: ").Append(n).Append("\r\n").ToString(), System.Text.Encoding.UTF8);
            // portable.txt is empty; its presence alone is the switch, so it comes last.
            File.WriteAllText(Path.Combine(root, "portable.txt"), "", System.Text.Encoding.ASCII);
            log("[MIGRATE5101] folder is self-contained now: portable.txt + " + n + " settings / profile file(s) copied (read only) from the shared folders (record: lanvetro-portable.txt)");
            return n;
        }

        // The human note shown in the offer explains WHICH folder belongs to whom.
        public static string Explain(string root, string own, List<string> signs)
        {
            // A non-empty sign list is named in full; otherwise the text describes a folder set up
            // in place.
            return (signs.Count > 0 ? "This game folder is also used by another server (" + String.Join(", ", signs) + ")." :
                "This game folder was not made by the MxO Revived setup (it is a game folder that was set up in place).") +
                " MxO Revived now gets its own folder, so it never interferes with ReJacked or other servers.";
        }

        // One message per unconverted folder - merged starters must not over-count.
        public static bool FirstNotice(string root)
        {
            // Any failure returns true, so the notice is shown rather than lost.
            try
            {
                // Takes the first 8 bytes of SHA-256 over the lowercased path as 16 uppercase hex
                // characters, so case variants share one marker. A trailing separator still gives
                // a different key.
                string key; using (SHA256 s = SHA256.Create()) key = BitConverter.ToString(s.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant())), 0, 8).Replace("-", "");
                string marker = Path.Combine(NoticeDir, "not-converted-" + key + ".txt");
                if (File.Exists(marker)) return false;
                Directory.CreateDirectory(NoticeDir); File.WriteAllText(marker, root + "\r\n", System.Text.Encoding.UTF8);
                return true;
            }
            catch { return true; }
        }
    }
}
