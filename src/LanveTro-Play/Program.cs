/*
 * Starts the game for the icon, driving a worker thread beside a small status window, or without
 * one under --test-no-window. Steps takes one of two paths: a folder shared with another install
 * is offered a separate copy or started as before without update or guards, while the regular path
 * tries the launcher, then updates from the server, runs the key, audio and profile guards, starts
 * launcher.exe and follows it to its exit. The statics root, test, problem and form are shared by
 * every helper here. problem only turns on: once set, the start message no longer covers the
 * problem and End leaves the window open until clicked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MiveLia
{
    // LanveTro-Play.exe, started by the "MxO Revived" icon: checks and converts the game folder, updates
    // it from the signed list, guards the login key, the music and the profiles, opens the MxO Revived
    // Launcher when it can, else starts the game's launcher.exe with the icon's arguments.
    internal static class Program
    {
        /// <summary>
        /// Serializes appends to updater.log, since both the worker thread and the window's thread
        /// can log.
        /// </summary>
        static readonly object LogLock = new object();
        static string root;
        static bool test, problem;
        static StartForm form;   // null without a window

        [STAThread]
        static int Main(string[] args)
        {
            // These helper modes exit before root is set, so they must not call Log.
            if (args.Length == 2 && args[0] == "--audio-probe") return AudioProbe.Run(args[1]);
            if (args.Length == 2 && args[0] == "--render-dotnet-box") return DotnetBox.Render(args[1]);
            if (args.Length == 2 && args[0] == "--render-restart-box") return RestartBox.Render(args[1]);

            string exe = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            root = Path.GetDirectoryName(exe);
            test = args.Contains("--test-print");
            Log("MxO Revived starter " + Assembly.GetExecutingAssembly().GetName().Version + " in " + root + (args.Length > 0 ? ", started with " + Core.Safe(String.Join(" ", args)) : ""));
            // form stays null here, so Say and Progress only log and every Asked question is
            // answered no.
            if (args.Contains("--test-no-window")) return Steps(exe, args);

            Application.EnableVisualStyles();
            form = new StartForm(null);
            int code = 0;
            // The steps run beside the window; STA, so their boxes can show.
            Thread worker = new Thread(delegate () { code = Steps(exe, args); End(); }) { IsBackground = true };
            worker.SetApartmentState(ApartmentState.STA);
            // Starting on Shown ensures the window exists before the worker calls into it.
            form.Shown += delegate { worker.Start(); };
            Application.Run(form);
            // The worker is a background thread and would be killed once Main returns. Joining
            // keeps the process alive while GameWatch.Wait follows the game.
            worker.Join();   // after the game has started the window is gone, but the game is still followed
            return code;
        }

        static int Steps(string exe, string[] args)
        {
            try
            {
                List<string> dropped = new List<string>();
                List<string> icon = GameArgs.Filter(args, dropped);
                if (test) Migration.TestOverrides(Log);
                string keyFile = Path.Combine(root, "updater-public-key.xml");
                string key = File.Exists(keyFile) ? File.ReadAllText(keyFile) : null;

                // Only non-portable folders go through migration. With an own reason and no shared
                // signs the folder is converted and the regular path continues.
                if (!KeyGuard.IsPortable(root))
                {
                    string own = Migration.OwnReason(root);
                    List<string> signs = Migration.SharedSigns(root);
                    if (own != null && signs.Count == 0) Migration.Convert(root, Log);
                    else
                    {
                        if (Migration.FirstNotice(root)) Log("[MIGRATE5101] " + Migration.Explain(root, own, signs));
                        string target = SeparateCopy.Offer(root, exe, icon, test, q => Asked(q, f => f.AskOwnFolder(q)), Say, Progress, Log);
                        if (target != null) return SeparateCopy.StartIn(target, icon, test, Log);
                        // StartGame returns null when launcher.exe could not be started, giving
                        // exit code 1.
                        return StartGame(null, icon, dropped, null) == null ? 1 : 0;   // as before: no update, no guard
                    }
                }
                // With --from-launcher this step is skipped. Any result other than NotOpened
                // counts as handled, so the starter ends with 0.
                if (!args.Contains("--from-launcher") && LauncherOpen.Try(root, icon, key, test, Log) != LauncherOpen.Result.NotOpened) return 0;

                int timeout; string from;
                string server = Core.FindServer(root, icon, out timeout, out from);
                Core core = new Core { Root = root, Server = server, TimeoutSec = timeout, PublicKeyXml = key, Log = Log, Progress = Progress,
                                       OwnVersion = Assembly.GetExecutingAssembly().GetName().Version };
                string installed = core.ReadState().Build, startArgs = null;
                Manifest m = null;
                // With no server the installed build is reported as not checked, and the game
                // still starts.
                if (server == null) Say(StatusText.NotChecked(null, installed), false);
                else
                {
                    Log("Update server " + server + " (from " + from + ")");
                    if (form != null) form.Header(StatusText.Header(installed));
                    Say(StatusText.Checking, false);
                    try
                    {
                        m = core.FetchVerified();
                        if (core.StarterDiffers(m, exe))
                        {
                            // SwapStarter returns the backup path, which RestoreStarter needs if
                            // the new starter cannot be run.
                            string bak = Core.SwapStarter(exe, core.DownloadStarter(m, exe));
                            Log("New MxO Revived starter installed (the previous one is kept as " + Path.GetFileName(bak) + ").");
                            if (form != null) RestartBox.Ask(); else Log(RestartBox.Heading + " " + RestartBox.Body);
                            try
                            {
                                // Arguments containing a space are wrapped in quotes, e.g. ["--x",
                                // "a b"] becomes: --x "a b". Returning 0 here leaves the update
                                // and the game start to the new process.
                                Process.Start(new ProcessStartInfo(exe, String.Join(" ", args.Select(x => x.Contains(" ") ? "\"" + x + "\"" : x))) { WorkingDirectory = root, UseShellExecute = false }).Dispose();
                                Log("The new starter was started - it takes over.");
                                return 0;
                            }
                            catch (Exception e)
                            {
                                Core.RestoreStarter(exe, bak);
                                Log("The new starter could not be started (" + Core.Safe(e.Message) + ") - the previous one is back, the new one is kept as " + Path.GetFileName(exe) + ".failed.");
                            }
                        }
                        // The build is read again after a possible starter swap, so the status
                        // compares against the state just before UpdateFiles.
                        string before = core.ReadState().Build;
                        startArgs = core.UpdateFiles(m);
                        if (form != null) form.Header(StatusText.Header(m.Build));
                        Say(StatusText.Checked(before, m.Build, core.LastChanged), false);
                    }
                    catch (UpdateProblem e)
                    {
                        Log("Update not installed - " + e.Kind + ": " + e.Message);
                        // OFFLINE is shown without flagging a problem, so the window still closes
                        // by itself. Any other kind keeps it open.
                        Say(StatusText.NotChecked(e.Kind, installed), e.Kind != "OFFLINE");
                    }
                }

                Log("[KEYS5100] login key: " + KeyGuard.Ensure(root, KeyGuard.BuiltIn(), Log));
                AudioGuard.Check(root, exe, args, Log, q => Asked(q, f => f.AskYesNo(q)), Say);
                ProfileGuard.BeforeStart(root, Log);

                DateTime started = DateTime.Now;
                // m is null when no manifest was fetched, and then no URLs go to GameArgs.Build.
                Process game = StartGame(startArgs, icon, dropped, m == null ? null : m.Urls);
                if (game == null) return 1;
                int exit = GameWatch.Wait(game);
                // Only exit code 0 marks the profile good. Any other code goes through the crash
                // count.
                if (exit == 0) { ProfileGuard.MarkGood(root, "the game closed normally", Log); return 0; }
                Log(ProfileGuard.Tag + " the game ended with exit code " + exit + ".");
                // The start time lets ProfileGuard pick the account used in this run.
                string account = ProfileGuard.AccountOf(root, started);
                int crashes = ProfileGuard.WorldLoadCrash(root, account, Log);
                string question = "The game closed by itself while the world loaded, " + crashes + " times in a row (account " + ProfileGuard.Show(account) + ").\r\n\r\n"
                    + "Broken game settings can cause that. Move this account's settings aside, so the game makes fresh ones?\r\n(They are kept in a Profiles-broken folder in the game folder.)";
                // The question only appears once crashes reaches AskAt. Without a window Asked
                // returns false and the settings stay.
                if (crashes >= ProfileGuard.AskAt && Asked(question, f => f.Ask(question, "Yes, fresh settings", "No, keep them")))
                    ProfileGuard.MoveAside(root, account, Log);
                return 0;
            }
            catch (Exception e)
            {
                // Logs the whole exception, while the window shows only its message.
                Log("ERROR: " + e);
                Say("the starter stopped: " + e.Message, true);
                return 1;
            }
        }

        static Process StartGame(string startArgs, List<string> icon, List<string> dropped, IDictionary<string, string> urls)
        {
            string line = GameArgs.Build(startArgs, icon, urls);
            if (dropped.Count > 0) Log("Not passed to the game: " + Core.Safe(String.Join(" ", dropped)));
            // Once problem is set, the start message is skipped so the problem stays the newest
            // line.
            if (!problem) Say(StatusText.Starting, false);   // after a problem its message stays the newest line of the window
            try
            {
                Process game = Process.Start(new ProcessStartInfo(Path.Combine(root, Core.LaunchFile), line) { WorkingDirectory = root, UseShellExecute = false });
                Log("Started " + Core.LaunchFile + " " + line);
                // Closes the window, or makes it closable after a problem, while the caller keeps
                // following the game process.
                End();
                return game;
            }
            catch (Exception e)
            {
                Say(Core.LaunchFile + " could not be started: " + e.Message, true);
                return null;
            }
        }

        // The window closes by itself; after a problem it stays with its message until it is clicked.
        static void End()
        {
            if (form == null) return;
            if (problem) form.Closable(); else form.Done();
        }

        static void Log(string s)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s;
            lock (LogLock)
            {
                // A failed write is dropped so logging never stops the start.
                try { File.AppendAllText(Path.Combine(root, "updater.log"), line + "\r\n"); } catch { }
                if (test) Console.WriteLine(line);
            }
        }

        static void Say(string s, bool isProblem)
        {
            Log((isProblem ? "! " : "> ") + s);
            // A single problem keeps the flag set for the rest of the run.
            problem |= isProblem;
            if (form != null) form.Say(s, isProblem);
        }

        static void Progress(string label, long done, long total) { if (form != null) form.Progress(label, done, total); }

        // Without a window a question is only logged and answered no.
        static bool Asked(string question, Func<StartForm, bool> show)
        {
            // show only runs when there is a window. The answer is logged either way.
            bool yes = form != null && show(form);
            Log("Question: " + question.Replace("\r\n", " ") + " - answer: " + (form == null ? "no (no window)" : yes ? "yes" : "no"));
            return yes;
        }
    }
}
