using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MiveLia
{
    /// <summary>What LauncherOpen needs to know before it opens the MxO Revived Launcher: is it in the
    /// folder, is it already running, who started this starter, is its .NET 10 runtime there, and did
    /// the player say "Don't ask again".</summary>
    internal static class LauncherGate
    {
        /// <summary>
        /// Lives in the game folder. Only its existence is checked; the text inside is for people.
        /// </summary>
        private const string NoAskMarker = "lanvetro-launcher-noask.txt";

        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(int flags, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(IntPtr snap, ref Entry e);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32NextW(IntPtr snap, ref Entry e);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Entry   // PROCESSENTRY32W
        {
            public int Size, Usage, Pid;
            public IntPtr HeapId;
            public int ModuleId, Threads, ParentPid, PriClassBase, Flags;
            /// <summary>
            /// A fixed 260-character Unicode array, as in the native struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
        }

        public static bool LauncherPresent(string root) { return File.Exists(Path.Combine(root, Core.LauncherExe)); }

        // The launcher is 64-bit and this starter 32-bit: Process.MainModule can not read its path,
        // QueryFullProcessImageName can. A process whose path can not be read is skipped.
        public static List<int> LauncherPids(string root)
        {
            var res = new List<int>();
            string want = Path.GetFullPath(Path.Combine(root, Core.LauncherExe));
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Core.LauncherExe)))
            {
                using (p)
                {
                    try
                    {
                        IntPtr h = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, p.Id);
                        // Zero means this process may not query it, so it is skipped like a path
                        // that can't be read.
                        if (h == IntPtr.Zero) continue;
                        try
                        {
                            // size goes in as the buffer's capacity in characters and comes back
                            // as the length written.
                            var name = new StringBuilder(1024); int size = name.Capacity;
                            // Both paths go through GetFullPath and a case-insensitive compare, so
                            // a launcher with the same name from another folder is not counted.
                            if (QueryFullProcessImageName(h, 0, name, ref size) && string.Equals(Path.GetFullPath(name.ToString(0, size)), want, StringComparison.OrdinalIgnoreCase))
                                res.Add(p.Id);
                        }
                        finally { CloseHandle(h); }
                    }
                    catch { }
                }
            }
            return res;
        }

        // The process that started this one, from a Windows process snapshot; 0 where it can't be read.
        public static int ParentPid()
        {
            try
            {
                IntPtr snap = CreateToolhelp32Snapshot(2 /*TH32CS_SNAPPROCESS*/, 0);
                // -1 is INVALID_HANDLE_VALUE, the failure value of CreateToolhelp32Snapshot.
                if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return 0;
                try
                {
                    int me = Process.GetCurrentProcess().Id;
                    // Size must be set before the first call, or Process32FirstW fails and 0 is
                    // returned.
                    var e = new Entry { Size = Marshal.SizeOf(typeof(Entry)) };
                    for (bool ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
                        if (e.Pid == me) return e.ParentPid;
                }
                finally { CloseHandle(snap); }
            }
            catch { }
            return 0;
        }

        // DotnetBox asks for the x64 runtime, which installs under the 64-bit Program Files folder;
        // this 32-bit process reads that folder from ProgramW6432.
        public static bool DesktopRuntime10Present(bool test)
        {
            // In test mode the runtime counts as present only when the variable is exactly "1".
            if (test) return Environment.GetEnvironmentVariable("MXOR_TEST_DOTNET10") == "1";
            try
            {
                string pf = Environment.GetEnvironmentVariable("ProgramW6432");
                if (string.IsNullOrEmpty(pf)) pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string dir = Path.Combine(pf, "dotnet", "shared", "Microsoft.WindowsDesktop.App");
                // Any folder named 10.* counts, whatever the patch level.
                return Directory.Exists(dir) && Directory.GetDirectories(dir, "10.*").Length > 0;
            }
            catch { return false; }
        }

        public static bool NoAsk(string root) { return File.Exists(Path.Combine(root, NoAskMarker)); }

        public static void SetNoAsk(string root)
        {
            // A failed write is ignored, so the box is simply shown again at the next start.
            try { File.WriteAllText(Path.Combine(root, NoAskMarker), "The player chose \"Don't ask again\" in the .NET 10 box " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ": the game starts the regular way.\r\n", Encoding.UTF8); }
            catch { }
        }
    }
}
