/*
 * Decides whether a start should hand over to the MxO Revived Launcher in the game folder, and
 * reports the outcome as a Result. Try works through its checks in order: the folder and launcher
 * checks, an already running launcher, the .NET 10 Desktop Runtime, an optional launcher-only
 * update, and finally the launch itself. A test flag replaces real effects with answers from
 * environment variables and log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MiveLia
{
    internal static class LauncherOpen
    {
        private const string Tag = "[ONEICON]";

        /// <summary>
        /// NotOpened is returned wherever the normal start runs, Opened once the launcher was
        /// started (or would be, in test mode), and Stop where nothing more should start.
        /// </summary>
        public enum Result { NotOpened, Opened, Stop }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);

        public static Result Try(string root, List<string> icon, string key, bool test, Action<string> log)
        {
            if (!KeyGuard.IsPortable(root)) return Result.NotOpened;
            if (!LauncherGate.LauncherPresent(root)) return Result.NotOpened;
            if (test) Migration.TestOverrides(log);

            OneIcon.Ensure(root, test, log);

            var exe = Path.Combine(root, Core.LauncherExe);
            var running = LauncherGate.LauncherPids(root);
            if (test)
            {
                var fake = Environment.GetEnvironmentVariable("MXOR_TEST_LAUNCHER_RUNNING");
                // In test mode this replaces the process list: "parent" fakes a launcher that is
                // this process's parent, and any other non-empty value fakes an unrelated one with
                // pid -1.
                if (!string.IsNullOrEmpty(fake)) running = new List<int> { fake == "parent" ? LauncherGate.ParentPid() : -1 };
            }
            if (running.Count > 0)
            {
                // Our own parent here means this start came from the launcher: run the normal start
                // (never launch a second launcher).
                if (running.Contains(LauncherGate.ParentPid()))
                {
                    log(Tag + " started by this folder's launcher without --from-launcher (an older launcher) - the normal start runs.");
                    return Result.NotOpened;
                }
                log(Tag + " the MxO Revived Launcher is already open - brought to the front.");
                // Only the first listed pid is brought forward, and in test mode no window is
                // touched.
                if (!test) Activate(running[0]);
                return Result.Stop;
            }
            if (!LauncherGate.DesktopRuntime10Present(test))
            {
                // Checked against root, the same folder that SetNoAsk receives below.
                if (LauncherGate.NoAsk(root))
                {
                    log(Tag + " no .NET 10 Desktop Runtime; the player chose \"Don't ask again\" - normal start without the launcher.");
                    return Result.NotOpened;
                }
                string answer; bool noAsk;
                if (test)
                {
                    // Test answers default to "play", and the no-ask flag counts only when it is
                    // exactly "1".
                    answer = Environment.GetEnvironmentVariable("MXOR_TEST_DOTNET_ANSWER") ?? "play";
                    noAsk = Environment.GetEnvironmentVariable("MXOR_TEST_DOTNET_NOASK") == "1";
                    log(Tag + " TEST answer to the .NET box: " + answer + (noAsk ? " + don't ask again" : ""));
                }
                else answer = DotnetBox.Ask(out noAsk);
                // A ticked checkbox is kept only together with "play"; with "open" or the close
                // button it is dropped.
                log(Tag + " no .NET 10 Desktop Runtime - the player chose: " + answer + (noAsk && answer == "play" ? " (don't ask again)" : ""));
                if (answer == "open")
                {
                    if (test) log(Tag + " TEST MODE - would open https://dotnet.microsoft.com/download/dotnet/10.0");
                    else try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://dotnet.microsoft.com/download/dotnet/10.0") { UseShellExecute = true });
                    }
                    catch (Exception e) { log(Tag + " could not open the page (" + Core.Safe(e.Message) + ")"); }
                    return Result.Stop;
                }
                if (answer == "play")
                {
                    if (noAsk) LauncherGate.SetNoAsk(root);
                    return Result.NotOpened;
                }
                // Any other answer, including "cancel" from the title-bar close, ends this start
                // without playing.
                return Result.Stop; // [X]
            }
            // Only when a launcher update is already staged, check the signed list first and update
            // the launcher files. On any trouble, open the launcher as it is (never blocked).
            if (File.Exists(Path.Combine(root, Core.LauncherUpdateMarker)))
            {
                try
                {
                    // These are process-wide settings: TLS 1.2 is added to the protocols already
                    // enabled, and a null DefaultWebProxy makes later WebRequests connect without
                    // a proxy.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    System.Net.WebRequest.DefaultWebProxy = null;
                    int timeout; string listFrom;
                    var server = Core.FindServer(root, icon, out timeout, out listFrom);
                    // With no server found, the update is skipped without a log line and the
                    // launcher still opens.
                    if (server != null)
                    {
                        // FetchVerified's result goes straight into UpdateFiles, so nothing is
                        // applied if fetching throws.
                        var probe = new Core
                        {
                            Root = root, Server = server, TimeoutSec = timeout, PublicKeyXml = key, Log = log,
                            OwnVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,
                            OnlyLauncher = true
                        };
                        log(Tag + " launcher update waiting - checking the signed list first (server from " + listFrom + ")");
                        probe.UpdateFiles(probe.FetchVerified());
                    }
                }
                catch (UpdateProblem e)
                {
                    // UpdateProblem logs its Kind with its message, while other exceptions pass
                    // their message through Core.Safe.
                    log(Tag + " launcher files not updated now (" + e.Kind + ": " + e.Message + ") - the launcher opens as it is.");
                }
                catch (Exception e)
                {
                    log(Tag + " launcher files not updated now (" + Core.Safe(e.Message) + ").");
                }
            }
            if (test) { log(Tag + " TEST MODE - would open the launcher: \"" + exe + "\" (working folder " + root + ")"); return Result.Opened; }
            try
            {
                // The launcher starts directly, not through the shell, with the game folder as its
                // working directory; a failure lets the normal start run instead.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = root, UseShellExecute = false });
                log(Tag + " the MxO Revived Launcher was opened (its Play starts this starter with --from-launcher).");
                return Result.Opened;
            }
            catch (Exception e)
            {
                log(Tag + " the launcher could not be opened (" + Core.Safe(e.Message) + ") - the normal start runs.");
                return Result.NotOpened;
            }
        }

        /// <summary>
        /// Restores a minimised window, then asks for focus; a process without a main window, or
        /// one that has exited so GetProcessById throws, is skipped without a log line.
        /// </summary>
        private static void Activate(int pid)
        {
            try
            {
                using (var p = System.Diagnostics.Process.GetProcessById(pid))
                {
                    var h = p.MainWindowHandle;
                    if (h == IntPtr.Zero) return;
                    if (IsIconic(h)) ShowWindow(h, 9); // SW_RESTORE
                    SetForegroundWindow(h);
                }
            }
            catch { }
        }
    }
}
