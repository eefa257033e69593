/*
 * Keeps a single play icon per install: Ensure collects .lnk files from the desktop, the "MxO
 * Revived" Start-menu folder and the paths recorded in the setup state. It deletes those named
 * "MxO Revived Launcher..." that target the launcher exe, and gives icons that target the starter
 * exe the starter's own picture. A marker file in the root, written after the scan, makes later
 * runs return at once. Shortcuts with any other target are read but left unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiveLia
{
    // [ONEICON] ONE icon in the main folder. The "MxO Revived" icon (LanveTro-Play.exe) is the
    //   only one that opens the addon, and gets the new game picture. Our OWN launcher icons
    //   (.lnk files named "MxO Revived Launcher..." that point at LanveTro-Launcher.exe, found on
    //   the desktop, in the Start menu or in the setup state) are removed; LanveTro-Launcher.exe
    //   itself stays - only its icon is gone. Idempotent per root via a marker file; never touches
    //   shortcuts with other targets.
    public static class OneIcon
    {
        public const string Marker = "lanvetro-one-icon.txt";
        public const string Tag = "[ONEICON]";

        public static void Ensure(string root, bool test, Action<string> log)
        {
            try
            {
                string marker = Path.Combine(root, OneIcon.Marker);
                string keep = Path.Combine(root, Core.StarterName);
                string launcher = Path.Combine(root, Core.LauncherExe);
                // The marker check comes first, so the step runs once per root; without the
                // starter exe the kept icon would have nothing to show, so the step waits.
                if (File.Exists(marker)) return;
                if (!File.Exists(keep)) return;
                // In test mode both folders come only from MXOR_TEST_DESKTOP /
                // MXOR_TEST_STARTMENU; an unset variable gives null, and the loop below then skips
                // that folder.
                string desktop = test ? Environment.GetEnvironmentVariable("MXOR_TEST_DESKTOP") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string menu = test ? Environment.GetEnvironmentVariable("MXOR_TEST_STARTMENU") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MxO Revived");
                List<string> cand = new List<string>();
                foreach (string dir in new[] { desktop, menu })
                    if (!String.IsNullOrEmpty(dir) && Directory.Exists(dir)) cand.AddRange(Directory.GetFiles(dir, "*.lnk"));
                try
                {
                    // The setup state is read as key=value lines; lines starting with # or with
                    // nothing before '=' are ignored, and a read error only drops these extra
                    // candidates.
                    if (File.Exists(Migration.SetupState))
                        foreach (string line in File.ReadAllLines(Migration.SetupState, System.Text.Encoding.UTF8))
                        {
                            int e = line.IndexOf('='); if (e < 1 || line.StartsWith("#")) continue;
                            string k = line.Substring(0, e).Trim(), v = line.Substring(e + 1).Trim();
                            if (k == "Shortcut" && File.Exists(v)) cand.Add(v);
                            // LauncherShortcut may hold several paths separated by '|'; a
                            // StartMenuFolder is scanned only when its last name is exactly "MxO
                            // Revived".
                            if (k == "LauncherShortcut") foreach (string l in v.Split('|')) if (File.Exists(l)) cand.Add(l);
                            if (k == "StartMenuFolder" && Directory.Exists(v) && Path.GetFileName(v) == "MxO Revived") cand.AddRange(Directory.GetFiles(v, "*.lnk"));
                        }
                }
                catch { }
                List<string> done = new List<string>(); int removed = 0, repointed = 0;
                // A shortcut found both by the folder scan and in the setup state is handled once,
                // because paths are compared case-insensitively.
                foreach (string raw in cand.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        string[] cur = Lnk.Read(raw);
                        if (String.IsNullOrEmpty(cur[0])) continue;
                        string full = Path.GetFullPath(cur[0]);
                        if (String.Equals(full, Path.GetFullPath(launcher), StringComparison.OrdinalIgnoreCase) &&
                            Path.GetFileName(raw).StartsWith("MxO Revived Launcher", StringComparison.OrdinalIgnoreCase)) // leave any third-party Launcher.exe icon alone
                        {
                            File.Delete(raw); removed++;
                            done.Add("removed " + raw);
                            log(OneIcon.Tag + " second icon removed: " + raw + " (the \"MxO Revived\" icon opens the launcher now)");
                            Lnk.Notify(raw, true);
                        }
                        else if (String.Equals(full, Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                        {
                            // A shortcut with no icon location is compared through a placeholder
                            // drive root that never equals the starter, so it gets the new
                            // picture; one that already shows the starter is listed but not
                            // rewritten.
                            if (String.Equals(Path.GetFullPath(Lnk.Icon(raw) ?? @"x:\"), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                            { done.Add("picture already new " + raw); continue; }
                            Lnk.SetIcon(raw, keep); repointed++;
                            done.Add("new picture " + raw);
                            log(OneIcon.Tag + " new picture for " + raw);
                            Lnk.Notify(raw, false);
                        }
                    }
                    catch (Exception e) { log(OneIcon.Tag + " icon " + raw + " not changed (" + Core.Safe(e.Message) + ")"); }
                }
                // This line is reached even when single icons failed, so the marker still stops
                // retries; only an exception outside the per-icon try skips the marker and lets
                // the step run again.
                File.WriteAllText(marker, "MxO Revived one-icon step (starter " + typeof(OneIcon).Assembly.GetName().Version + ") " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n" + String.Join("\r\n", done) + "\r\n", System.Text.Encoding.UTF8);
                log(OneIcon.Tag + " one icon: " + removed + " launcher icon(s) removed, " + repointed + " \"MxO Revived\" icon(s) got the new picture.");
            }
            catch (Exception e) { log(OneIcon.Tag + " icon step skipped (" + Core.Safe(e.Message) + ")"); }
        }
    }
}
