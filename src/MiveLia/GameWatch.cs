using System;
using System.Diagnostics;
using System.IO;

namespace MiveLia
{
    // Follows the 2009 game after the starter started its launcher.exe: the launcher starts matrix.exe
    // and may close before the game does, so the game's own exit code tells how the game ended.
    public static class GameWatch
    {
        public static bool IsGame(string app)
        {
            return !string.IsNullOrEmpty(app) && string.Equals(Path.GetFileName(app.Trim()), "matrix.exe", StringComparison.OrdinalIgnoreCase);
        }

        // Waits for the launcher, then for a matrix.exe it left running; returns the exit code of the
        // last one (not 0: the game crashed).
        public static int Wait(Process launcher)
        {
            launcher.WaitForExit();
            int code = launcher.ExitCode;
            // Every matrix.exe running on the machine is waited for, not only one this launcher
            // started. Each readable one overwrites the code, so the last one read decides.
            foreach (Process p in Process.GetProcessesByName("matrix"))
            {
                using (p)
                {
                    // If a game process can't be read, the launcher's or an earlier game's exit
                    // code stays.
                    try { p.WaitForExit(); code = p.ExitCode; }
                    catch { }   // a game process this starter may not read
                }
            }
            return code;
        }
    }
}
