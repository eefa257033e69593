/*
 * Tests in a separate process whether DirectSound and DirectMusic can be started and one music
 * segment loaded, writing STEP and RESULT lines to standard output and returning an exit code;
 * AudioGuard.RunProbe parses that output. COM interfaces are called through raw vtable slots via
 * V, and each stage runs inside Step on its own thread with its own time limit. The DirectMusic
 * stage runs only after the DirectSound stage reports OK, and a segment load is tried only when
 * the game folder holds an .sgt file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace MiveLia
{
    // The audio probe: DirectSoundCreate8 + DirectMusicPerformance + one segment load, each under
    // its own time limit. Runs in a THROWAWAY helper process, so a hang inside the native sound/music driver
    // call can only ever hang that helper - matrix.exe is never started in that process.
    //
    // Exit codes:  0 = ok    10 = DirectSound fail     20 = DirectMusic fail   30 = a directx call hung   40 = n/a on this build
    public static class AudioProbe
    {
        [DllImport("dsound.dll", EntryPoint = "DirectSoundCreate8")]
        static extern int DirectSoundCreate8(IntPtr dev, out IntPtr ds, IntPtr outer);
        [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
        static extern IntPtr GetDesktopWindow();
        // a COM object's function table - the interface pointer's first field is the vtable pointer
        static T V<T>(IntPtr obj, int slot) where T : class
        {
            IntPtr vt = Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size);
            return Marshal.GetDelegateForFunctionPointer(vt, typeof(T)) as T;
        }
        /// <summary>
        /// Slot 2 is IUnknown Release; a zero pointer is ignored, so cleanup works after a failed
        /// create.
        /// </summary>
        static void Rel(IntPtr p) { if (p != IntPtr.Zero) V<FnRelease>(p, 2)(p); }
        static string X(int hr) { return "0x" + hr.ToString("X8"); }

        public static int Run(string game)            // game folder, or null to skip the segment load
        {
            // Runs only in a 32-bit process; RunProbe reports "notx86" as skipped.
            if (IntPtr.Size != 4) { Console.WriteLine("RESULT notx86"); return 40; }
            Console.WriteLine(AudioGuard.Tag + " audio probe " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | Windows " + (Environment.OSVersion.Version == null ? "" : Environment.OSVersion.Version.ToString()));
            string r = Step(8000, delegate ()
            {
                IntPtr ds; int hr = DirectSoundCreate8(IntPtr.Zero, out ds, IntPtr.Zero);
                if (hr < 0) return "FAIL DirectSoundCreate8(default device) " + X(hr);
                hr = V<FnCoop>(ds, 6)(ds, GetDesktopWindow(), 2);          // SetCooperativeLevel(hwnd, DSSCL_PRIORITY)
                Rel(ds);
                return hr >= 0 ? "OK" : "FAIL SetCooperativeLevel " + X(hr);
            });
            Console.WriteLine("STEP directsound " + r);
            // A hang gives exit 30 and "RESULT hang"; any other failure gives exit 10, and the
            // music stage is not tried.
            if (!r.StartsWith("OK")) { Console.WriteLine("RESULT " + (r.StartsWith("HANG") ? "hang" : "fail") + " directsound"); return r.StartsWith("HANG") ? 30 : 10; }
            string music = game == null ? null : Path.Combine(game, "resource", "music");
            // Picks the first .sgt by case-insensitive name; when none exists seg stays null and
            // the music stage stops after InitAudio.
            string seg = (music == null || !Directory.Exists(music)) ? null : Directory.GetFiles(music, "*.sgt").OrderBy(delegate (string f) { return f; }, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            r = Step(12000, delegate ()
            {
                IntPtr perf; int hr = CoCreateInstance(ref CLSID_Perf, IntPtr.Zero, 1, ref IID_Perf8, out perf);
                if (hr < 0) return "FAIL CoCreateInstance(DirectMusicPerformance8) " + X(hr);
                try
                {
                    hr = V<FnInitAudio>(perf, 44)(perf, IntPtr.Zero, IntPtr.Zero, GetDesktopWindow(), 1, 64, 63, IntPtr.Zero);    // InitAudio
                    if (hr < 0) return "FAIL InitAudio " + X(hr);
                    if (seg == null) return "OK (no music segment to load)";
                    IntPtr ld; hr = CoCreateInstance(ref CLSID_Loader, IntPtr.Zero, 1, ref IID_Loader8, out ld);
                    if (hr < 0) return "FAIL CoCreateInstance(DirectMusicLoader8) " + X(hr);
                    try
                    {
                        hr = V<FnSetSearchDir>(ld, 5)(ld, ref GUID_AllTypes, music, false);   // SetSearchDirectory
                        if (hr < 0) return "FAIL SetSearchDirectory " + X(hr);
                        IntPtr seg8; hr = V<FnLoadFromFile>(ld, 14)(ld, ref CLSID_Segment, ref IID_Segment8, Path.GetFileName(seg), out seg8);   // LoadObjectFromFile
                        if (hr < 0) return "FAIL LoadObjectFromFile(" + Path.GetFileName(seg) + ") " + X(hr);
                        try
                        {
                            hr = V<FnSeg>(seg8, 29)(seg8, perf);    // IDirectMusicSegment8::Download
                            if (hr < 0) return "FAIL Download(" + Path.GetFileName(seg) + ") " + X(hr);
                            V<FnSeg>(seg8, 30)(seg8, perf);         // Unload
                            return "OK (" + Path.GetFileName(seg) + " loaded)";
                        }
                        finally { Rel(seg8); }
                    }
                    finally { Rel(ld); }
                }
                finally { try { V<FnCloseDown>(perf, 38)(perf); } catch { } Rel(perf); }  // CloseDown
            });
            Console.WriteLine("STEP directmusic " + r);
            if (!r.StartsWith("OK")) { Console.WriteLine("RESULT " + (r.StartsWith("HANG") ? "hang" : "fail") + " directmusic"); return r.StartsWith("HANG") ? 30 : 20; }
            Console.WriteLine("RESULT ok");
            return 0;
        }

        // one COM/native step on its own STA thread, given up after the time limit
        static string Step(int ms, Func<string> body)
        {
            string result = null; Exception err = null;
            // The thread initializes COM for itself and uninitializes even when body throws;
            // exceptions are kept in err instead of ending the process.
            Thread th = new Thread(delegate () { CoInitializeEx(IntPtr.Zero, 2); try { result = body(); } catch (Exception ex) { err = ex; } finally { CoUninitialize(); } });
            // As a background thread, a hung call does not keep the helper process alive after Run
            // returns.
            th.IsBackground = true; th.SetApartmentState(ApartmentState.STA);
            Stopwatch sw = Stopwatch.StartNew(); th.Start();
            // On time-out the thread is left running and the step reports HANG.
            if (!th.Join(ms)) return "HANG (no answer after " + ms + " ms)";
            if (err != null) return "FAIL " + err.GetType().Name + ": " + err.Message;
            // The elapsed time is appended, e.g. "OK [35 ms]", and shows up in the starter's log.
            return result + " [" + sw.ElapsedMilliseconds + " ms]";
        }
        [DllImport("ole32.dll", EntryPoint = "CoInitializeEx")] static extern int CoInitializeEx(IntPtr r, int c);
        [DllImport("ole32.dll", EntryPoint = "CoUninitialize")] static extern void CoUninitialize();
        [DllImport("ole32.dll", EntryPoint = "CoCreateInstance")] static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, int ctx, ref Guid iid, out IntPtr ppv);
        static Guid CLSID_Perf = new Guid("d2ac2881-b39b-11d1-8704-00600893b1bd");
        static Guid IID_Perf8 = new Guid("679c4137-c62e-4147-b2b4-9d569acb254c");
        static Guid CLSID_Loader = new Guid("d2ac2892-b39b-11d1-8704-00600893b1bd");
        static Guid IID_Loader8 = new Guid("19e7c08c-0a44-4e6a-a116-595a7cd5de8c");
        static Guid CLSID_Segment = new Guid("d2ac2882-b39b-11d1-8704-00600893b1bd");
        static Guid IID_Segment8 = new Guid("c6784488-41a3-418f-aa15-b35093ba42d4");
        static Guid GUID_AllTypes = new Guid("d2ac2893-b39b-11d1-8704-00600893b1bd");
        /// <summary>
        /// These delegates give the vtable entries their native signatures, all called as StdCall.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnRelease(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnCoop(IntPtr self, IntPtr hwnd, int level);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnInitAudio(IntPtr self, IntPtr ppDM, IntPtr ppDS, IntPtr hwnd, int pathType, int pchannels, int flags, IntPtr parms);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnCloseDown(IntPtr self);
        /// <summary>
        /// Unicode here marshals the directory and file names as wide strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)] delegate int FnSetSearchDir(IntPtr self, ref Guid cls, string path, [MarshalAs(UnmanagedType.Bool)] bool clear);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)] delegate int FnLoadFromFile(IntPtr self, ref Guid cls, ref Guid iid, string file, out IntPtr obj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnSeg(IntPtr self, IntPtr perf);
    }
}
