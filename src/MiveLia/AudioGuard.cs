/*
 * Decides at each start whether the game's music system should be switched off, by editing the
 * MusicSystemEnable lines of useropts.cfg and options.cfg in the game folder and remembering the
 * outcome in a small key = value state file. Check is the entry point: it loads State, applies
 * one-time new-install defaults, honours a forced on or off choice, returns early when the cfg
 * files already turn music off, then runs the helper-process probe and, if that passes, searches
 * the Windows Application log and asks the player. ApplyOff and RemoveOurs are inverse edits found
 * again by the Mark prefix, and State.OptionsChanged carries across starts whether options.cfg
 * must be set back to 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace MiveLia
{
    // ---- the "[AUDIO6100]" guard: on some PCs the game's music system makes it freeze while the world loads ----
    //
    // This is the 2009 game's own music system:  matrix.exe -> DirectMusic / DirectSound ->
    // resource\music\*.sgt -> the driver / sound card.  We CANNOT modify the game's code, so the only lever is
    // the game's own options files:
    //     MusicSystemEnable = 0        music system off (sound effects stay on)
    //     MusicSystemEnable = 1        music system on
    // options.cfg is read first, then useropts.cfg.
    //
    // LanveTro-audio.txt in the game folder holds the player's choice:
    //     music = auto   the starter turns music off by itself when this PC's music system fails (default)
    //     music = off    game music always off (sound effects stay on)
    //     music = on     game music always on (the starter's lines are taken out again)
    // In auto mode every start runs the audio probe in a helper process; when it fails or hangs, music goes off.
    // Otherwise the Windows Application log is searched for game hangs / crashes since the previous start, and
    // the player is asked whether to turn the music off.
    public static class AudioGuard
    {
        /// <summary>
        /// Prefix for log lines here and for the probe's first output line.
        /// </summary>
        public const string Tag = "[AUDIO6100]";
        public const string StateName = "LanveTro-audio.txt";
        /// <summary>
        /// Every line the starter writes into useropts.cfg begins with this prefix, and RemoveOurs
        /// finds them only by it, so changing it would leave lines written by earlier starts
        /// behind.
        /// </summary>
        public const string Mark = "# [AUDIO6100]";

        /// <summary>
        /// In-memory copy of the state file; the fields map to the keys music, last_start, note,
        /// options_changed and defaults.
        /// </summary>
        public class State
        {
            public bool OptionsChanged;   // the folder's options.cfg was changed by the starter (must be restored)
            public string Music = "auto"; // auto | off | on
            /// <summary>
            /// MinValue means no start has been recorded yet; Check then looks two days back in the
            /// Windows log.
            /// </summary>
            public DateTime LastStart = DateTime.MinValue;
            public string Note = "";
            public string Defaults = "";  // a brand-new install got its one-time defaults (once per folder)
        }

        /// <summary>
        /// Skips comment lines and lines without '='; the key ends at the first '=', so a value may
        /// itself contain '='. A missing file or a read error returns whatever was parsed so far,
        /// on top of the defaults.
        /// </summary>
        public static State Load(string root)
        {
            State s = new State();
            try
            {
                string fp = Path.Combine(root, StateName);
                if (!File.Exists(fp)) return s;
                foreach (string line in File.ReadAllLines(fp))
                {
                    string t = line.Trim();
                    if (t.StartsWith("#") || !t.Contains("=")) continue;
                    string k = t.Substring(0, t.IndexOf('=')).Trim().ToLowerInvariant();
                    string v = t.Substring(t.IndexOf('=') + 1).Trim();
                    if (k == "music")
                    {
                        string lv = v.ToLowerInvariant();
                        // Any value other than off or on falls back to auto, e.g. "music = OFF"
                        // gives off and "music = maybe" gives auto.
                        s.Music = (lv == "off") ? "off" : (lv == "on" ? "on" : "auto");
                    }
                    else if (k == "last_start")
                    {
                        DateTime d;
                        // RoundtripKind matches the "o" format written by Save, so the stored time
                        // reads back with its kind.
                        if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) s.LastStart = d;
                    }
                    else if (k == "note") s.Note = v;
                    else if (k == "options_changed") s.OptionsChanged = (v == "1");
                    else if (k == "defaults") s.Defaults = v;
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Rewrites the whole file each time, help lines included, so hand edits other than the key
        /// values are lost. ASCII encoding turns any non-ASCII character in Note into '?'.
        /// </summary>
        public static void Save(string root, State s)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# MxO Revived starter - game music guard [AUDIO6100]. Change the next line to turn the game music on or off:\r\n");
            sb.Append("#   music = auto   the starter turns music off by itself when this PC's music system fails (default)\r\n");
            sb.Append("#   music = off    game music always off (sound effects stay on)\r\n");
            sb.Append("#   music = on     game music always on (the starter never turns it off)\r\n");
            sb.Append("music = " + s.Music + "\r\n");
            sb.Append("last_start = " + s.LastStart.ToString("o", CultureInfo.InvariantCulture) + "\r\n");
            // Line breaks in the note become spaces so the note stays on one line and Load reads
            // it back whole.
            if (!string.IsNullOrEmpty(s.Note)) sb.Append("note = " + s.Note.Replace("\r", " ").Replace("\n", " ") + "\r\n");
            if (!string.IsNullOrEmpty(s.Defaults)) sb.Append("defaults = " + s.Defaults + "\r\n");
            // Written only when true; a missing key reads back as false.
            if (s.OptionsChanged) sb.Append("options_changed = 1\r\n");
            File.WriteAllText(Path.Combine(root, StateName), sb.ToString(), Encoding.ASCII);
        }

        public static string CfgValue(string file) { return CfgValueOf(file, "MusicSystemEnable"); }

        /// <summary>
        /// Returns the value of the first matching line only, case-insensitive, first token only,
        /// with surrounding quotes stripped: `MusicSystemEnable = "0"` gives 0. Null when the file
        /// or key is missing or the read fails.
        /// </summary>
        public static string CfgValueOf(string file, string name)
        {
            try
            {
                if (!File.Exists(file)) return null;
                Regex rx = new Regex(@"^\s*" + Regex.Escape(name) + @"\s*=\s*(\S+)", RegexOptions.IgnoreCase);
                // Latin-1 maps each byte to one char, so any byte in the cfg files reads and
                // writes back unchanged.
                foreach (string line in File.ReadAllText(file, Latin1).Split('\n'))
                {
                    Match m = rx.Match(line.TrimEnd('\r'));
                    if (m.Success) return m.Groups[1].Value.Trim('"');
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs once per folder, recorded in s.Defaults. If options.cfg already holds any key the
        /// game's options window saves, the folder counts as in use and the file is left alone;
        /// otherwise the NewInstallDefaults lines are appended, creating options.cfg if needed.
        /// Returns a sentence for the log.
        /// </summary>
        public static string ApplyNewInstallDefaults(string root, State s)
        {
            if (s.Defaults != "") return "new-install defaults already done (" + s.Defaults + ")";
            string op = Path.Combine(root, "options.cfg");
            bool hadOp = File.Exists(op);
            // Keeps only the keys that CfgValueOf finds in options.cfg.
            List<string> saved = hadOp ? new List<string>(SavedByOptionsWindow).FindAll(delegate (string n) { return CfgValueOf(op, n) != null; }) : new List<string>();
            s.Defaults = "1.0.6 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            if (saved.Count > 0)
            {
                s.Defaults += " (not a new install: options.cfg has " + string.Join(", ", saved.ToArray()) + ")";
                return ("not a new install (options.cfg already has " + string.Join(", ", saved.ToArray()) + ") - options.cfg left as it is");
            }
            string txt = hadOp ? File.ReadAllText(op, Latin1) : "";
            // The backup is made only when none exists, so the earliest copy survives later runs.
            if (hadOp) { string bk = op + ".bak-hang6200"; if (!File.Exists(bk)) File.Copy(op, bk); }
            // Makes the appended lines start on their own line when the file ends without a
            // newline.
            if (txt.Length > 0 && !txt.EndsWith("\n")) txt += "\r\n";
            List<string> added = new List<string>();
            foreach (KeyValuePair<string, string> kv in NewInstallDefaults)
            {
                txt += kv.Key + " = " + kv.Value + "\r\n";
                added.Add(kv.Key + " = " + kv.Value);
            }
            File.WriteAllText(op, txt, Latin1);
            return "new install: options.cfg " + (hadOp ? "(copy kept as options.cfg.bak-hang6200) " : "created ") + "with " + string.Join(", ", added.ToArray());
        }

        /// <summary>
        /// Only "0" or "false" in any case count as off; null, meaning the key is absent, does not.
        /// </summary>
        static bool IsOff(string v)
        {
            return v != null && (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// In useropts.cfg every existing MusicSystemEnable line becomes a "was:" comment and a
        /// marker comment plus MusicSystemEnable = 0 is appended; this is skipped when useropts.cfg
        /// already reads off. options.cfg is then switched off too if it has an on value. Returns a
        /// "; "-joined summary.
        /// </summary>
        public static string ApplyOff(string root, string why, State s)
        {
            List<string> done = new List<string>();
            string userp = Path.Combine(root, "useropts.cfg");
            string txt = File.Exists(userp) ? File.ReadAllText(userp, Latin1) : "";
            if (!IsOff(CfgValue(userp)))
            {
                // the game's own music lines are kept as comments, so RemoveOurs can put them back
                List<string> lines = new List<string>(txt.Split('\n'));
                for (int i = 0; i < lines.Count; i++)
                {
                    string t = lines[i].TrimEnd('\r');
                    if (MusicLine.IsMatch(t))
                    {
                        // Split on '\n' leaves '\r' on CRLF lines; putting it back keeps the line
                        // ending.
                        lines[i] = Mark + " was: " + t + (lines[i].EndsWith("\r") ? "\r" : "");
                    }
                }
                txt = string.Join("\n", lines.ToArray());
                if (txt.Length > 0 && !txt.EndsWith("\n")) txt += "\r\n";
                // The "added by" comment must come directly before the MusicSystemEnable = 0 line,
                // because RemoveOurs drops a music line only when it follows that comment.
                txt = txt + Mark + " added by the MxO Revived starter " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ": " + why + " Sound effects stay on. Music back on: music = on in LanveTro-audio.txt\r\n";
                txt += "MusicSystemEnable = 0\r\n";
                File.WriteAllText(userp, txt, Latin1);
                done.Add("useropts.cfg: MusicSystemEnable = 0");
            }
            else
            {
                done.Add("useropts.cfg already turns music off");
            }
            string opp = Path.Combine(root, "options.cfg");
            // options.cfg is read first: an "on" line there is switched off as well (backed up first)
            if (File.Exists(opp) && CfgValue(opp) != null && !IsOff(CfgValue(opp)))
            {
                // Only the first music line is rewritten, the same line CfgValueOf reads;
                // OptionsChanged is set so a later RemoveOurs can put it back to 1.
                string t2 = File.ReadAllText(opp, Latin1);
                string bk = opp + ".bak-audio6100"; if (!File.Exists(bk)) File.Copy(opp, bk);
                List<string> lines = new List<string>(t2.Split('\n'));
                bool done2 = false;
                for (int i = 0; i < lines.Count; i++)
                    if (!done2 && MusicLine.IsMatch(lines[i].TrimEnd('\r')))
                    {
                        lines[i] = "MusicSystemEnable = 0" + (lines[i].EndsWith("\r") ? "\r" : "");
                        done2 = true;
                    }
                File.WriteAllText(opp, string.Join("\n", lines.ToArray()), Latin1);
                s.OptionsChanged = true;
                done.Add("options.cfg: MusicSystemEnable 1 -> 0 (copy kept as options.cfg.bak-audio6100)");
            }
            return string.Join("; ", done.ToArray());
        }

        // Undo ApplyOff: our lines out of useropts.cfg (the game's own music lines come back), and options.cfg
        // back to 1 when the starter had changed it.
        public static string RemoveOurs(string root, State s)
        {
            List<string> done = new List<string>();
            string userp = Path.Combine(root, "useropts.cfg");
            if (File.Exists(userp))
            {
                string t = File.ReadAllText(userp, Latin1);
                if (t.Contains(Mark))
                {
                    List<string> lines = new List<string>(t.Split('\n'));
                    List<string> keep = new List<string>();
                    // Drops each "added by" comment with the music line right after it, restores
                    // each "was:" line to the game's own text, keeps everything else.
                    for (int j = 0; j < lines.Count; j++)
                    {
                        string t2 = lines[j].TrimEnd('\r');
                        // The j++ skips the appended MusicSystemEnable = 0 line so it is not kept.
                        if (t2.StartsWith(Mark + " added by")) { if (j + 1 < lines.Count && MusicLine.IsMatch(lines[j + 1].TrimEnd('\r'))) j++; }
                        else if (t2.StartsWith(Mark + " was: ")) keep.Add(t2.Substring((Mark + " was: ").Length) + (lines[j].EndsWith("\r") ? "\r" : ""));
                        else keep.Add(lines[j]);
                    }
                    File.WriteAllText(userp, string.Join("\n", keep.ToArray()), Latin1);
                    done.Add("useropts.cfg: the starter's music line removed");
                }
            }
            // options.cfg goes back to 1 only when the starter changed it and it still reads off;
            // the flag is cleared either way, so the restore is tried once.
            if (s.OptionsChanged)
            {
                string opp = Path.Combine(root, "options.cfg");
                if (File.Exists(opp) && IsOff(CfgValue(opp)))
                {
                    List<string> lines = new List<string>(File.ReadAllText(opp, Latin1).Split('\n'));
                    for (int j = 0; j < lines.Count; j++)
                        if (MusicLine.IsMatch(lines[j].TrimEnd('\r')))
                        {
                            lines[j] = "MusicSystemEnable = 1" + (lines[j].EndsWith("\r") ? "\r" : "");
                            break;
                        }
                    File.WriteAllText(opp, string.Join("\n", lines.ToArray()), Latin1);
                    done.Add("options.cfg: MusicSystemEnable back to 1");
                }
                s.OptionsChanged = false;
            }
            // A folder with no marker lines and no pending options.cfg change reports that nothing
            // was removed.
            return done.Count > 0 ? string.Join("; ", done.ToArray()) : "nothing of the starter's to remove";
        }

        // The game's hangs (event 1002, "Application Hang") and crashes (event 1000, "Application Error") in the
        // Windows Application log since the given time, as "hang yyyy-MM-dd HH:mm:ss" / "crash ...".
        public static List<string> GameFailures(DateTime since)
        {
            List<string> found = new List<string>();
            try
            {
                // SystemTime in the event XML is UTC, so the local start time is converted before
                // it goes into the XPath filter.
                string xpath = "*[System[(EventID=1000 or EventID=1002) and TimeCreated[@SystemTime>='" + since.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + "']]]";
                using (EventLogReader rd = new EventLogReader(new EventLogQuery("Application", PathType.LogName, xpath)))
                {
                    for (EventRecord ev = rd.ReadEvent(); ev != null; ev = rd.ReadEvent())
                    {
                        using (ev)
                        {
                            string provider = ev.ProviderName ?? "";
                            // The provider check keeps only the two providers named above among
                            // events with ids 1000 and 1002.
                            if (provider != "Application Hang" && provider != "Application Error") continue;
                            // The first event property is passed to GameWatch.IsGame; events
                            // without properties pass an empty string.
                            string app = ev.Properties.Count > 0 ? Convert.ToString(ev.Properties[0].Value) : "";
                            if (!GameWatch.IsGame(app)) continue;
                            DateTime when = ev.TimeCreated ?? DateTime.MinValue;
                            found.Add((ev.Id == 1002 ? "hang" : "crash") + " " + when.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                }
            }
            catch (Exception ex) { found.Add("?" + ex.GetType().Name); }
            // A failed query adds one "?" entry which this filter removes, so a log that cannot be
            // read gives the same empty list as no failures.
            return found.Where(delegate (string x) { return !x.StartsWith("?"); }).ToList();
        }

        // Starts this starter again as "--audio-probe <game folder>" (see AudioProbe) and reads its answer:
        // "ok", "skipped (...)", "hang ..." or "fail ...".
        public static string RunProbe(string exe, string root, int limitMs, Action<string> log)
        {
            try
            {
                // A trailing backslash right before the closing quote would escape the quote in
                // command-line parsing, so it is doubled: C:\Game\ becomes "C:\Game\\".
                string arg = (root != null && root.EndsWith("\\")) ? root + "\\" : root;
                ProcessStartInfo psi = new ProcessStartInfo(exe, "--audio-probe \"" + arg + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = root;
                using (Process p = Process.Start(psi))
                {
                    StringBuilder sb = new StringBuilder();
                    // The handler runs on another thread, hence the lock around the shared
                    // builder.
                    p.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    p.BeginOutputReadLine();
                    // On time-out the helper is killed and reported as a hang, so a stuck native
                    // call never blocks the starter.
                    if (!p.WaitForExit(limitMs))
                    {
                        try { p.Kill(); } catch { }
                        return "hang (the probe gave no answer within " + (limitMs / 1000) + " s)";
                    }
                    // The parameterless WaitForExit also waits until redirected output has been
                    // fully read.
                    p.WaitForExit();
                    string output;
                    lock (sb) output = sb.ToString();
                    string[] lines = output.Split('\n').Select(delegate (string l) { return l.Trim(); }).ToArray();
                    foreach (string l in lines) if (l.Length > 0) log("  " + Tag + " probe: " + l);
                    // Takes the last "RESULT " line and drops those 7 characters; with no such
                    // line the result is "none" and the probe counts as skipped.
                    string result = (lines.LastOrDefault(delegate (string l) { return l.StartsWith("RESULT "); }) ?? "RESULT none").Substring(7);
                    if (result == "ok") return "ok";
                    // A probe that could not run in this build is reported as skipped, not as a
                    // failure.
                    if (result.StartsWith("notx86") || result == "none") return "skipped (" + result + ")";
                    // Names the last STEP line without " OK", e.g. "STEP directmusic FAIL
                    // InitAudio ..." gives "fail STEP directmusic FAIL InitAudio ...".
                    string step = lines.LastOrDefault(delegate (string l) { return l.StartsWith("STEP ") && !l.Contains(" OK"); }) ?? result;
                    return (result.StartsWith("hang") ? "hang " : "fail ") + step;
                }
            }
            catch (Exception ex) { return "skipped (probe not started: " + ex.Message + ")"; }
        }

        // Runs at every start, before the game. The --test-audio-probe / --test-audio-events / --test-audio-answer
        // arguments stand in for the probe, the Windows log and the player's answer.
        public static void Check(string root, string exe, string[] args, Action<string> log, Func<string, bool> ask, Action<string, bool> say)
        {
            State s = Load(root);
            // Failures are searched from the previous start, or from two days back on a first run.
            DateTime since = s.LastStart == DateTime.MinValue ? DateTime.Now.AddDays(-2) : s.LastStart;
            // Set before any step so the finally block saves it even when a step throws, and the
            // same log events are not asked about twice.
            s.LastStart = DateTime.Now;
            try
            {
                string userp = Path.Combine(root, "useropts.cfg");
                string opp = Path.Combine(root, "options.cfg");
                try { log("[HANG6200] " + ApplyNewInstallDefaults(root, s)); }
                catch (Exception ex) { log("[HANG6200] new-install defaults skipped: " + Core.Safe(ex.Message)); }
                string user = CfgValue(userp);
                string opt = CfgValue(opp);
                // The log line reports options.cfg's value when present, else useropts.cfg's.
                log(Tag + " MusicSystemEnable: options.cfg = " + (opt ?? "-") + ", useropts.cfg = " + (user ?? "-") + " -> the game uses " + (opt ?? user ?? "its default (on)"));
                // The forced modes return before the probe and the question.
                if (s.Music == "on") { log(Tag + " music = on in LanveTro-audio.txt: " + RemoveOurs(root, s)); return; }
                if (s.Music == "off") { log(Tag + " music = off in LanveTro-audio.txt: " + ApplyOff(root, "music = off in LanveTro-audio.txt.", s)); return; }
                if (IsOff(user) && (opt == null || IsOff(opt)))
                {
                    log(Tag + " game music is already off in this folder (useropts.cfg MusicSystemEnable = " + user + ") - no probe, no question.");
                    return;
                }
                if (IsOff(opt) && user == null)
                {
                    log(Tag + " game music is already off in this folder (options.cfg MusicSystemEnable = " + opt + ") - no probe, no question.");
                    return;
                }
                // Reached only with options.cfg non-null and not off; ApplyOff then finds
                // useropts.cfg already off and only rewrites options.cfg.
                if (IsOff(user) && !IsOff(opt))
                {
                    log(Tag + " useropts.cfg turns music off but options.cfg (read first) has MusicSystemEnable = " + opt + ": " + ApplyOff(root, "keep music off.", s));
                    return;
                }

                string testProbe = Value(args, "--test-audio-probe");
                // A test value "ok" passes as it is; any other gets " (test)", e.g. "hang" gives
                // "hang (test)", which takes the music-off branch.
                string probe = testProbe != null ? (testProbe == "ok" ? "ok" : testProbe + " (test)") : RunProbe(exe, root, 15000, log);
                log(Tag + " audio probe: " + probe);
                // Only fail and hang turn music off; ok and skipped go on to the log search.
                if (probe.StartsWith("fail") || probe.StartsWith("hang"))
                {
                    // Setting off here makes later starts take the forced off branch without
                    // probing.
                    s.Music = "off";
                    s.Note = "probe " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ": " + probe;
                    log(Tag + " music OFF (probe): " + ApplyOff(root, "this PC's music system did not start (" + probe + ").", s));
                    say("this PC's music system does not start – game music is off (sound effects stay on)", true);
                    return;
                }

                string testEvents = Value(args, "--test-audio-events");
                int n;
                // A numeric test value gives that many fake hang entries; otherwise the real log
                // is searched.
                List<string> failures = (testEvents != null && int.TryParse(testEvents, out n)) ? Enumerable.Repeat("hang (test)", n).ToList() : GameFailures(since);
                if (failures.Count == 0)
                {
                    log(Tag + " no matrix.exe hang / crash in the Windows log since " + since.ToString("yyyy-MM-dd HH:mm") + " - music stays as it is.");
                    return;
                }
                log(Tag + " the game stopped since the previous start (Windows log): " + string.Join(", ", failures.ToArray()));
                string last = failures[failures.Count - 1];
                string question = "The game stopped responding or closed by itself at its last start (" + last + ").\r\n\r\n"
                    + "On some PCs the 2009 game's MUSIC system makes it freeze while the world loads. Turning the game music off fixes that; sound effects stay on.\r\n\r\n"
                    + "Turn the game music off now?\r\n(You can turn it back on later: music = on in LanveTro-audio.txt in the game folder.)";
                string testAnswer = Value(args, "--test-audio-answer");
                // A test answer of "yes" counts as yes and any other value as no, without showing
                // the question.
                if (testAnswer != null ? testAnswer == "yes" : ask(question))
                {
                    s.Music = "off";
                    s.Note = "player said yes " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " after " + last;
                    log(Tag + " music OFF (player said yes): " + ApplyOff(root, "the game froze / closed while starting (" + last + ").", s));
                    say("game music is off (sound effects stay on)", false);
                }
                else
                {
                    // Music stays auto; since LastStart has moved on, only a new hang or crash
                    // brings the question back.
                    log(Tag + " player said no - music stays on (asked again only after another hang / crash).");
                }
            }
            catch (Exception ex)
            {
                log(Tag + " guard skipped: " + Core.Safe(ex.Message));
            }
            finally
            {
                // Saved in finally so LastStart, Note, Defaults and OptionsChanged are written
                // even after an early return or a caught failure.
                try { Save(root, s); }
                catch (Exception ex) { log(Tag + " LanveTro-audio.txt not written: " + Core.Safe(ex.Message)); }
            }
        }

        /// <summary>
        /// Returns the argument after name, or null when name is absent or is the last argument.
        /// </summary>
        static string Value(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            if (i < 0 || i + 1 >= args.Length) return null;
            return args[i + 1];
        }

        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Same pattern as CfgValueOf uses for MusicSystemEnable, so the edits hit the lines
        /// CfgValue reads.
        /// </summary>
        static readonly Regex MusicLine = new Regex(@"^\s*MusicSystemEnable\s*=\s*(\S+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Appended to options.cfg by ApplyNewInstallDefaults in this order.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] NewInstallDefaults = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("Windowed", "1"), new KeyValuePair<string, string>("audio_3d_algorithm", "0"), new KeyValuePair<string, string>("audio_eax_enabled", "0")
        };
        /// <summary>
        /// Any of these keys present in options.cfg marks the folder as not a new install.
        /// </summary>
        static readonly string[] SavedByOptionsWindow = new string[] { "ScreenWidth", "MusicSystemEnable", "Windowed", "audio_3d_algorithm", "audio_eax_enabled", "audio_high_quality", "DetailCfg_Detail" };
    }
}
