/*
 * Moves play from a shared game folder into a separate copy. Offer asks the player, or reads the
 * test answer, and Make copies the game without per-PC files into the folder DefaultTarget picks.
 * Migration.Convert then fills the copy with the shared settings and profiles, and the starter exe
 * and a lanvetro-copy.txt record are put inside. Recorded shortcuts that started the old starter
 * are rewritten to the copy; only when none was does DesktopIcon add one. StartIn then launches
 * the copy's starter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MiveLia
{
    // [MIGRATE5101] Gets the short, sensible folder for the quick start: C:\Games\MxO Revived, or
    // the next free "C:\Games\MxO Revived 2" when that already exists for something else.
    internal static class SeparateCopy
    {
        /// <summary>
        /// The test override applies only with --test-print on the command line. Otherwise the base
        /// is the Windows folder's drive, or C:\ without one, and a name is taken when it is
        /// missing or empty. Example: if "MxO Revived" and "MxO Revived 2" both hold files, the
        /// result is "MxO Revived 3". The search stops at "MxO Revived 49", which is returned even
        /// when not empty, and Make then refuses it.
        /// </summary>
        public static string DefaultTarget()
        {
            string t = Environment.GetEnvironmentVariable("MXOR_TEST_COPY_TO"); // [MIGRATE5101]
            if (!String.IsNullOrEmpty(t) && Environment.GetCommandLineArgs().Contains("--test-print")) return t;
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows), drive = String.IsNullOrEmpty(windows) ? null : Path.GetPathRoot(windows);   // no Windows folder under Mono
            if (String.IsNullOrEmpty(drive)) drive = @"C:\";
            string baseName = Path.Combine(drive, "Games", "MxO Revived");
            string f = baseName;
            for (int i = 2; i < 50 && Directory.Exists(f) && Directory.EnumerateFileSystemEntries(f).Any(); i++) f = baseName + " " + i;
            return f;
        }

        // Parts that are per-PC and would only confuse a copy that is its own install.
        private static bool Skip(string rel)
        {
            // rel is relative to the game root, e.g. "Local\Profiles\a.cfg". Paths under a listed
            // first-level folder are skipped. The fixed names are skipped only at the root, so
            // "Profiles\portable.txt" is copied. Logs, .mxo-new parts and backup-style names are
            // skipped at any depth, e.g. "Profiles\x.log" or "client.dll.bak-1".
            string r = rel.Replace('/', '\\');
            string name = Path.GetFileName(r).ToLowerInvariant();
            string first = r.Contains("\\") ? r.Substring(0, r.IndexOf('\\')).ToLowerInvariant() : null;
            if (first != null && new[] { "local", "documents", "pictures", "registry", ".rejacked", "temp", "crashdumps" }.Contains(first)) return true;
            if (first == null && new[] { "portable.txt", "launchererrors.txt", "clienterrors.txt", "recoverycf.zcf", "updater-state.json", "updater.log", "lanvetro-play.exe", "lanvetro-play.exe.bak-previous", "lanvetro-copy.txt", "client.dll.pre-key-patch.bak", "lanvetro-portable.txt" }.Contains(name)) return true;
            return name.EndsWith(".log") || name.EndsWith(".mxo-new") || name.Contains(".bak-") || name.Contains(".before-") || name.Contains(".mxo-bak");
        }

        // Asks, copies (read only - the source is never written), repoints the recorded icons to the
        // copy when they pointed at the shared folder (else makes a desktop icon), and converts the
        // copy. Returns the new folder path, or null when nothing was done.
        public static string Offer(string root, string exe, List<string> icon, bool test, Func<string, bool> ask, Action<string, bool> say, Action<string, long, long> progress, Action<string> log)
        {
            // The answer is the only gate: if it is declined, nothing is written and null tells
            // the caller to keep using root. On yes the steps run in order, and any exception
            // stops the rest, is logged and shown, and also returns null. A copy that failed
            // inside Make is removed there; a failure after Make leaves the finished copy in
            // place.
            Migration.OwnReason(root);
            List<string> signs = Migration.SharedSigns(root);
            string target = DefaultTarget();
            string who = signs.Count > 0 ? (signs.Any(x => x.Contains("ReJacked")) ? "ReJacked" : "your other server") : "other servers";
            string msg = "MxO Revived needs its own folder so " + who + " keeps working.\r\n\r\n" +
                         "Create it now?  (your current folder stays untouched)\r\n\r\n    " + target + "\r\n\r\n" +
                         "A copy of the game, about 6 GB. A new desktop icon \"MxO Revived\" starts it.\r\n" +
                         "\"Not now\" = play from this folder as before, without updates.";
            bool yes;
            if (test) { yes = Environment.GetEnvironmentVariable("MXOR_TEST_COPY_ANSWER") == "yes"; log("[MIGRATE5101] TEST answer to the copy question: " + (yes ? "yes" : "no")); }
            else yes = ask(msg);
            if (!yes)
            {
                log("[MIGRATE5101] separate folder declined - " + root + " is used as before (no update, nothing written).");
                say("Not a separate MxO Revived folder - no updates here. Start again and choose \"Yes, set it up\", or run the MxO Revived setup.", true);
                return null;
            }
            try
            {
                Make(root, target, (d, t) => progress("copying the game", d, t), log);
                Migration.Convert(target, log);                                    // portable settings / profiles into the copy
                File.Copy(exe, Path.Combine(target, Core.StarterName), true); // play exe inside the copy too
                File.WriteAllText(Path.Combine(target, "lanvetro-copy.txt"), "MxO Revived copy of " + root + ", made " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by the MxO Revived starter (the original was only read).\r\n", System.Text.Encoding.UTF8);
                if (!Retarget(root, target, log)) DesktopIcon(target, icon, test, log);
                log("[MIGRATE5101] separate MxO Revived folder ready: " + target);
                return target;
            }
            catch (Exception e)
            {
                log("[MIGRATE5101] the separate folder could not be made (" + Core.Safe(e.Message) + ") - " + root + " is used as before.");
                say("The separate MxO Revived folder could not be made: " + e.Message, true);
                return null;
            }
        }

        // The only write is the new folder; the source is read only. An interrupted copy deletes
        // the folder it created, so it can never be mistaken for a finished one.
        private static void Make(string src, string dst, Action<long, long> progress, Action<string> log)
        {
            // Both paths are made full so the nesting test compares like with like; the separator
            // suffix keeps C:\Games\MxO from counting as a parent of C:\Games\MxO Revived.
            src = Path.GetFullPath(src).TrimEnd('\\'); dst = Path.GetFullPath(dst).TrimEnd('\\');
            if (dst.StartsWith(src + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || src.StartsWith(dst + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || String.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                throw new Exception("the new folder must not be inside the old one");
            if (Directory.Exists(dst) && Directory.EnumerateFileSystemEntries(dst).Any()) throw new Exception(dst + " is not empty");
            // The whole file list and its sizes are gathered before anything is written, so the
            // space check and the progress bar know the total from the start.
            var files = new List<KeyValuePair<string, long>>();
            foreach (string f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                FileInfo info = new FileInfo(f);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                string rel = f.Substring(src.Length + 1);
                if (Skip(rel)) continue;
                files.Add(new KeyValuePair<string, long>(rel, info.Length));
            }
            long total = files.Sum(x => x.Value), soFar = 0;
            // This check needs the game's size plus 300 MB, so 6 GB of files need about 6.3 GB
            // free. Only the not-enough error is rethrown; if the drive cannot be queried, the
            // copy goes ahead.
            try { long free = new DriveInfo(Path.GetPathRoot(dst)).AvailableFreeSpace; if (free < total + 300L * 1048576L) throw new Exception(String.Format("not enough free space on {0}: needs {1:N1} GB, {2:N1} GB free", Path.GetPathRoot(dst), (total + 300L * 1048576L) / 1073741824.0, free / 1073741824.0)); } catch (Exception e) when (e.Message.StartsWith("not enough")) { throw; } catch { }
            string keep = Path.Combine(src, "client.dll.pre-key-patch.bak");
            bool hadKeep = File.Exists(keep);
            log(String.Format("[MIGRATE5101] copying the game to {0} ({1:N0} files, {2:N1} GB); {3} is only read{4}", dst, files.Count, total / 1073741824.0, src, hadKeep ? " (client.dll: the original ReJacked kept)" : ""));
            bool createdDst = !Directory.Exists(dst);
            try
            {
                Directory.CreateDirectory(dst);
                foreach (KeyValuePair<string, long> kv in files)
                {
                    string from = Path.Combine(src, kv.Key), to = Path.Combine(dst, kv.Key);
                    // When that backup exists, its bytes become the copy's client.dll instead of
                    // the source's current one. The backup name itself is in the skip list, so it
                    // is not copied a second time.
                    if (hadKeep && String.Equals(kv.Key, "client.dll", StringComparison.OrdinalIgnoreCase)) from = keep; // the untouched client.dll ReJacked kept
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(from, to, false);
                    // Clears the read-only flag a copied file may carry, so every file in the copy
                    // ends up writable.
                    File.SetAttributes(to, File.GetAttributes(to) & ~FileAttributes.ReadOnly);
                    soFar += kv.Value; progress(soFar, total);
                }
            }
            catch
            {
                // createdDst says whether the folder existed before. A folder made here is removed
                // entirely; an existing empty one is emptied and recreated. Cleanup errors are
                // swallowed, so the copy error itself is what propagates.
                try { Directory.Delete(dst, true); if (!createdDst) Directory.CreateDirectory(dst); } catch { }   // it was new or empty before: no half copy stays
                throw;
            }
        }

        // Desktop copy of the freshly set up icon, aimed at the new folder.
        private static void DesktopIcon(string newRoot, List<string> icon, bool test, Action<string> log)
        {
            try
            {
                string desktop = test ? Environment.GetEnvironmentVariable("MXOR_TEST_DESKTOP") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (String.IsNullOrEmpty(desktop)) { log("[MIGRATE5101] (test: no desktop icon)"); return; }
                string path = Path.Combine(desktop, "MxO Revived.lnk");
                if (File.Exists(path)) path = Path.Combine(desktop, "MxO Revived (own folder).lnk"); // do not overwrite a foreign icon
                // Arguments that contain a space are wrapped in quotes, then all are joined with
                // single spaces.
                Lnk.Create(path, Path.Combine(newRoot, Core.StarterName), newRoot, "Play The Matrix Online on MxO Revived", String.Join(" ", icon.Select(x => x.Contains(" ") ? "\"" + x + "\"" : x)), Path.Combine(newRoot, "launcher.exe"));
                log("[MIGRATE5101] desktop icon " + path);
            }
            catch (Exception e) { log("[MIGRATE5101] no desktop icon (" + Core.Safe(e.Message) + ")"); }
        }

        // Start-menu / desktop icons that pointed at the shared folder now start the copy.
        private static bool Retarget(string oldRoot, string newRoot, Action<string> log)
        {
            // Only shortcuts recorded in the setup state are candidates: Shortcut entries ending
            // in .lnk, and the .lnk files of a StartMenuFolder named "MxO Revived". One is
            // rewritten only when it targets the old folder's starter, and it is created again at
            // the same path with the copy's starter and folder, keeping the second value Lnk.Read
            // returned. true means at least one was rewritten.
            bool any = false;
            var links = new List<string>();
            try
            {
                if (File.Exists(Migration.SetupState))
                    foreach (string line in File.ReadAllLines(Migration.SetupState, System.Text.Encoding.UTF8))
                    {
                        int e = line.IndexOf('='); if (e < 1 || line.StartsWith("#")) continue;
                        string k = line.Substring(0, e).Trim(), v = line.Substring(e + 1).Trim();
                        if (k == "Shortcut" && v.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(v)) links.Add(v);
                        if (k == "StartMenuFolder" && Directory.Exists(v) && Path.GetFileName(v) == "MxO Revived") links.AddRange(Directory.GetFiles(v, "*.lnk"));
                    }
            }
            catch { }
            string oldExe = Path.Combine(oldRoot, Core.StarterName), newExe = Path.Combine(newRoot, Core.StarterName);
            foreach (string l in links)
            {
                try
                {
                    string[] t = Lnk.Read(l);
                    if (!String.Equals(Path.GetFullPath(t[0]), Path.GetFullPath(oldExe), StringComparison.OrdinalIgnoreCase)) continue;
                    Lnk.Create(l, newExe, newRoot, "Play The Matrix Online on MxO Revived", t[1], Path.Combine(newRoot, "launcher.exe"));
                    log("[MIGRATE5101] icon " + l + " now starts " + newExe); any = true;
                }
                catch (Exception e) { log("[MIGRATE5101] icon " + l + " not changed (" + Core.Safe(e.Message) + ")"); }
            }
            return any;
        }

        // The copy's own starter takes over: it is started in the new folder with the same arguments.
        public static int StartIn(string target, List<string> icon, bool test, Action<string> log)
        {
            // The list is copied so the test flags leave the caller's list unchanged. The child
            // runs with the copy as its working directory; this method does not wait for it and
            // returns 0 at once.
            List<string> a = new List<string>(icon);
            if (test) { a.Add("--test-print"); a.Add("--test-no-window"); }
            string exe = Path.Combine(target, Core.StarterName); // this process is LanveTro-Play.exe
            log("[MIGRATE5101] starting " + exe + " (the separate folder takes over)");
            Process.Start(new ProcessStartInfo(exe, String.Join(" ", a.Select(x => x.Contains(" ") ? "\"" + x + "\"" : x))) { WorkingDirectory = target, UseShellExecute = false });
            return 0;
        }
    }
}
