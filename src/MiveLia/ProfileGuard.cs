/*
 * Guards the game's Profiles folder around a start using two things on disk: the ProfilesBackup
 * folder and a tab-separated streak file inside it. BeforeStart stages a copy in pending.new and
 * renames it to pending. MarkGood clears the streak file and rotates pending into good-1 to
 * good-3, so it promotes only a copy taken by this run's BeforeStart. WorldLoadCrash raises one
 * account's streak, AccountOf picks that account from recent write times, and MoveAside moves the
 * folder away and drops its streak entry. Each public step catches its own exceptions and reports
 * through the log callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MiveLia
{
    // Backs up the game's Profiles folder before a start, keeps the last good
    // copies, counts world-load crashes in a row per account and can move a
    // broken account folder aside so the game makes fresh settings.
    public static class ProfileGuard
    {
        /// <summary>
        /// Tag prefixes each log line and the text written into the marker files, so all of these
        /// lines can be found together.
        /// </summary>
        public const string Tag = "[PROFILE6300]";
        public const string BackupDir = "ProfilesBackup";
        // last N good copies are kept
        public const int KeepGood = 3;
        // crashes in a row after which the settings reset is offered
        public const int AskAt = 2;

        static string Prof(string root) { return Path.Combine(root, "Profiles"); }
        static string Bak(string root) { return Path.Combine(root, BackupDir); }
        /// <summary>
        /// The state file lives inside the backup folder, so deleting ProfilesBackup also clears
        /// every crash streak.
        /// </summary>
        static string StateFile(string root) { return Path.Combine(Bak(root), "guard-state.txt"); }

        // called before the game is started: copies Profiles to
        // ProfilesBackup\pending unless it is bigger than MaxCopyBytes
        public static void BeforeStart(string root, Action<string> log)
        {
            try
            {
                string prof = Prof(root);
                string pending = Path.Combine(Bak(root), "pending");
                if (Directory.Exists(pending)) Directory.Delete(pending, true);   // an earlier run's copy: MarkGood must not promote it
                if (!Directory.Exists(prof)) { log(Tag + " no Profiles folder yet (new install or fresh settings) - nothing to back up."); return; }
                long total = 0; int copied = 0;
                // Files skips reparse points, so links inside Profiles are neither counted toward
                // the size nor copied; copied is the count seen here, not the count Copy later
                // writes.
                foreach (string f in Files(prof)) { total += new FileInfo(f).Length; copied++; }
                // Example: 70 MB is 73,400,320 bytes, above the 67,108,864 limit, so no copy is
                // taken and pending stays absent, which makes the next MarkGood rotate nothing;
                // total >> 20 rounds down to whole megabytes.
                if (total > MaxCopyBytes) { log(Tag + " Profiles is " + (total >> 20) + " MB - too big for the start copy, skipped."); return; }
                Directory.CreateDirectory(Bak(root));
                // Copying into a staging folder first means a copy that fails halfway never shows
                // up as pending; a leftover pending.new is deleted by the next run before it
                // copies again.
                string stage = pending + ".new";
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
                Copy(prof, stage);
                File.WriteAllText(Path.Combine(stage, "_copied.txt"), "MxO Revived " + Tag + " copy of Profiles taken before the start at " + Now() + "\r\n", Encoding.UTF8);
                // Directory.Move throws if the target exists, so pending is cleared once more
                // right before the rename.
                if (Directory.Exists(pending)) Directory.Delete(pending, true);
                Directory.Move(stage, pending);
                log(Tag + " Profiles copied before the start (" + copied + " files, " + (total / 1024) + " KB) -> ProfilesBackup\\pending");
            }
            catch (Exception e) { log(Tag + " start copy of Profiles skipped: " + Core.Safe(e.Message)); }
        }

        // a good start: the crash streak is reset and the pending copy
        // becomes good-1
        public static void MarkGood(string root, string why, Action<string> log)
        {
            try
            {
                // Load returns an empty dictionary for a missing or unreadable file, so the streak
                // log and Save are skipped when there is nothing to clear.
                var st = Load(root);
                if (st.Count > 0)
                {
                    log(Tag + " good start (" + why + ") - crash streak cleared (" + string.Join(", ", st.Select(k => Show(k.Key) + " " + k.Value)) + ")");
                    st.Clear(); Save(root, st);
                }
                string bak = Bak(root), pending = Path.Combine(bak, "pending");
                if (!Directory.Exists(pending)) return;
                // Rotation runs oldest first: with KeepGood 3, good-3 is deleted, good-2 becomes
                // good-3, good-1 becomes good-2, then pending becomes good-1; the other order
                // would make a Move hit an existing target and throw.
                string oldest = Path.Combine(bak, "good-" + KeepGood);
                if (Directory.Exists(oldest)) Directory.Delete(oldest, true);
                for (int i = KeepGood - 1; i >= 1; --i)
                {
                    string from = Path.Combine(bak, "good-" + i);
                    if (Directory.Exists(from)) Directory.Move(from, Path.Combine(bak, "good-" + (i + 1)));
                }
                Directory.Move(pending, Path.Combine(bak, "good-1"));
                log(Tag + " good start (" + why + "): the copy taken before it is now ProfilesBackup\\good-1 (last " + KeepGood + " good copies kept)");
            }
            catch (Exception e) { log(Tag + " good-copy rotation skipped: " + Core.Safe(e.Message)); }
        }

        // the account folder whose files were written during this run, else null
        public static string AccountOf(string root, DateTime since)
        {
            try
            {
                string prof = Prof(root);
                if (!Directory.Exists(prof)) return null;
                // Thirty seconds of slack accepts folders touched just before since, e.g. a since
                // of 12:00:00 gives a cut of 11:59:30.
                DateTime cut = since.AddSeconds(-30);
                string best = null; DateTime bestT = DateTime.MinValue;
                foreach (string d in Directory.GetDirectories(prof))
                {
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                    DateTime t = Newest(d);
                    // Strict > keeps the first folder in enumeration order when two tie; a folder
                    // whose newest write is older than cut is never chosen, so null means nothing
                    // qualifying was written.
                    if (t >= cut && t > bestT) { bestT = t; best = Path.GetFileName(d); }
                }
                return best;
            }
            catch { return null; }
        }

        // a world-load crash on this account. Returns the number of crashes in
        // a row; nothing here stops the game.
        public static int WorldLoadCrash(string root, string account, Action<string> log)
        {
            try
            {
                var st = Load(root);
                // An unknown account is stored under the empty key, which Show prints as
                // "(unknown)".
                string key = account ?? "";
                int n = (st.TryGetValue(key, out int v) ? v : 0) + 1;
                // Only one streak is kept: a crash on another account removes the rest, so
                // switching accounts restarts the count at 1; keys ignore case, so "Abc" and "abc"
                // share a streak.
                foreach (string k in st.Keys.Where(x => x != key).ToList()) st.Remove(k);
                st[key] = n;
                Save(root, st);
                // Example: with AskAt 2, the first crash logs 1 with no offer and the second logs
                // 2 with the offer note; the catch returns 0 when the count could not be saved.
                log(Tag + " world-load crash " + n + " in a row for account " + Show(key) + (n >= AskAt ? " - the settings reset is offered" : ""));
                return n;
            }
            catch (Exception e) { log(Tag + " crash streak not saved: " + Core.Safe(e.Message)); return 0; }
        }

        // moves the account folder (or all of Profiles) into a timestamped
        // folder next to Profiles
        public static string MoveAside(string root, string account, Action<string> log)
        {
            try
            {
                string prof = Prof(root);
                // Invariant culture keeps the folder name the same whatever the user's locale.
                string keep = Path.Combine(root, "Profiles-broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                string src = string.IsNullOrEmpty(account) ? prof : Path.Combine(prof, account);
                if (!Directory.Exists(src)) { log(Tag + " nothing to move: " + src + " does not exist"); return null; }
                // With no account, Profiles itself is renamed to keep; with an account, keep is
                // created and only that subfolder moves into it, leaving other accounts in place.
                if (string.IsNullOrEmpty(account)) Directory.Move(prof, keep);
                else { Directory.CreateDirectory(keep); Directory.Move(src, Path.Combine(keep, account)); }
                File.WriteAllText(Path.Combine(keep, "_moved-by-mxo-revived.txt"),
                    "MxO Revived " + Tag + " " + Now() + ": " + (string.IsNullOrEmpty(account) ? "Profiles" : ("Profiles\\" + account)) + " moved here after " + AskAt + "+ world-load crashes in a row. The game made fresh settings. Send this folder to the MxO Revived team.\r\n", Encoding.UTF8);
                // Only this account's streak entry is removed; other entries are kept.
                var st = Load(root); st.Remove(account ?? ""); Save(root, st);
                log(Tag + " " + src + " moved aside -> " + keep + " (the game makes fresh settings at the next start)");
                return keep;
            }
            catch (Exception e) { log(Tag + " could not move the settings aside: " + Core.Safe(e.Message)); return null; }
        }

        // "(unknown)" when no account name is known
        public static string Show(string account) { return string.IsNullOrEmpty(account) ? "(unknown)" : account; }

        static Dictionary<string, int> Load(string root)
        {
            // Account keys compare ignoring case, here and in every caller that looks them up.
            var st = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(StateFile(root))) return st;
                foreach (string line in File.ReadAllLines(StateFile(root)))
                {
                    string[] p = line.Split('\t');
                    // Lines read "streak, tab, account, tab, count"; lines without that shape or
                    // with a non-numeric count are skipped, and a repeated account keeps its last
                    // count.
                    if (p.Length >= 3 && p[0] == "streak" && int.TryParse(p[2], out int n)) st[p[1]] = n;
                }
            }
            catch { }
            // A read error part way through returns the entries parsed before it rather than
            // failing.
            return st;
        }

        static void Save(string root, Dictionary<string, int> st)
        {
            // Save has no try of its own; failures surface in the calling method's catch and log
            // line.
            Directory.CreateDirectory(Bak(root));
            // The header line has no tab, so Load skips it.
            var sb = new StringBuilder("# MxO Revived " + Tag + " world-load crashes in a row per account (written by the starter; safe to delete)\r\n");
            foreach (var kv in st) sb.Append("streak").Append('\t').Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
            File.WriteAllText(StateFile(root), sb.ToString(), Encoding.UTF8);
        }

        static IEnumerable<string> Files(string dir)
        {
            foreach (string f in Directory.GetFiles(dir)) if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) == 0) yield return f;
            // Recursion is depth-first and lazy, so files are found while the caller is already
            // summing or scanning them.
            foreach (string d in Directory.GetDirectories(dir)) if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0) foreach (string f in Files(d)) yield return f;
        }

        static void Copy(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src))
            {
                if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0) continue;
                // FileShare.ReadWrite and Delete let the copy read files another process still
                // holds open for writing.
                using (var from = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var to = new FileStream(Path.Combine(dst, Path.GetFileName(f)), FileMode.Create, FileAccess.Write))
                    from.CopyTo(to);
                // Restores the source write time, since creating the copy would otherwise stamp it
                // with the copy time.
                File.SetLastWriteTime(Path.Combine(dst, Path.GetFileName(f)), File.GetLastWriteTime(f));
            }
            foreach (string d in Directory.GetDirectories(src))
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0) Copy(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        static DateTime Newest(string dir)
        {
            // Starting from the folder's own write time means an empty account folder is judged by
            // when the folder itself last changed.
            DateTime t = Directory.GetLastWriteTime(dir);
            foreach (string f in Files(dir)) { DateTime ft = File.GetLastWriteTime(f); if (ft > t) t = ft; }
            return t;
        }

        /// <summary>
        /// Local time in invariant culture, used only in the marker file text.
        /// </summary>
        static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>
        /// A static field rather than a const, so it can be changed at run time; 64L &lt;&lt; 20 is
        /// 67,108,864 bytes.
        /// </summary>
        public static long MaxCopyBytes = 64L << 20;
    }
}
