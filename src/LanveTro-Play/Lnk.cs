using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MiveLia
{
    // Windows shortcuts (.lnk), read and written in the file format itself (MS-SHLLINK), so the icons
    // can be handled without a Windows shell. A shortcut is kept as its parts: the header, the target's
    // ID list and LinkInfo as they are, its five strings, and the extra data as it is.
    internal static class Lnk
    {
        private const int HasIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, IsUnicode = 0x80, AllStrings = 0x7C, HasExpIcon = 0x4000;
        private static readonly byte[] LinkClsid = new Guid("00021401-0000-0000-C000-000000000046").ToByteArray();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern void SHChangeNotify(int ev, int flags, string path, IntPtr unused);

        private class Parts
        {
            public byte[] Head, IdList, Info, Extra;
            public string[] Strings = new string[5];   // NAME, RELATIVE_PATH, WORKING_DIR, COMMAND_LINE_ARGUMENTS, ICON_LOCATION
        }

        // { target path, arguments }
        public static string[] Read(string lnk)
        {
            Parts p = Parse(File.ReadAllBytes(lnk));
            return new[] { Target(p.Info), p.Strings[3] ?? "" };
        }

        public static string Icon(string lnk)
        {
            string icon = Parse(File.ReadAllBytes(lnk)).Strings[4];
            return String.IsNullOrEmpty(icon) ? null : icon;
        }

        public static void SetIcon(string lnk, string icon)
        {
            Parts p = Parse(File.ReadAllBytes(lnk));
            p.Strings[4] = icon;
            Array.Clear(p.Head, 0x38, 4);   // IconIndex: the first picture of the file
            // Windows takes the icon from an IconEnvironmentDataBlock while HasExpIcon is set: both go
            BitConverter.GetBytes(BitConverter.ToInt32(p.Head, 0x14) & ~HasExpIcon).CopyTo(p.Head, 0x14);
            p.Extra = Without(p.Extra, 0xA0000007);
            Write(lnk, p);
        }

        public static void Create(string lnk, string target, string workingDir, string description, string arguments, string icon)
        {
            Parts p = new Parts { Head = new byte[0x4C], Info = LinkInfo(target), Extra = new byte[4] };   // the extra data: only the terminal block
            p.Head[0] = 0x4C;
            Array.Copy(LinkClsid, 0, p.Head, 4, 16);
            p.Head[0x3C] = 1;   // ShowCommand: SW_SHOWNORMAL
            p.Strings[0] = description; p.Strings[2] = workingDir; p.Strings[3] = arguments; p.Strings[4] = icon;
            Write(lnk, p);
        }

        // Tells the Windows shell, so Explorer shows the change at once; nothing where there is no shell32.
        public static void Notify(string lnk, bool removed)
        {
            try { SHChangeNotify(removed ? 0x4 /*SHCNE_DELETE*/ : 0x2000 /*SHCNE_UPDATEITEM*/, 0x5 /*SHCNF_PATHW*/, lnk, IntPtr.Zero); }
            catch { }
        }

        private static Parts Parse(byte[] b)
        {
            if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C) throw new InvalidDataException("not a shortcut file");
            Parts p = new Parts { Head = Part(b, 0, 0x4C) };
            int flags = BitConverter.ToInt32(b, 0x14), at = 0x4C;
            if ((flags & HasIdList) != 0) { p.IdList = Part(b, at, 2 + BitConverter.ToUInt16(b, at)); at += p.IdList.Length; }
            if ((flags & HasLinkInfo) != 0) { p.Info = Part(b, at, BitConverter.ToInt32(b, at)); at += p.Info.Length; }
            for (int i = 0; i < 5; i++)
            {
                if ((flags & (HasName << i)) == 0) continue;
                int n = BitConverter.ToUInt16(b, at); at += 2;
                if ((flags & IsUnicode) != 0) { p.Strings[i] = Encoding.Unicode.GetString(Part(b, at, 2 * n)); at += 2 * n; }
                else { p.Strings[i] = Encoding.Default.GetString(Part(b, at, n)); at += n; }
            }
            p.Extra = Part(b, at, b.Length - at);
            return p;
        }

        private static void Write(string lnk, Parts p)
        {
            int flags = BitConverter.ToInt32(p.Head, 0x14) & ~(HasIdList | HasLinkInfo | AllStrings) | IsUnicode;
            if (p.IdList != null) flags |= HasIdList;
            if (p.Info != null) flags |= HasLinkInfo;
            for (int i = 0; i < 5; i++) if (!String.IsNullOrEmpty(p.Strings[i])) flags |= HasName << i;
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(m))
            {
                w.Write(p.Head);
                w.Seek(0x14, SeekOrigin.Begin); w.Write(flags); w.Seek(0, SeekOrigin.End);
                if (p.IdList != null) w.Write(p.IdList);
                if (p.Info != null) w.Write(p.Info);
                foreach (string s in p.Strings)
                    if (!String.IsNullOrEmpty(s)) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
                w.Write(p.Extra);
                w.Flush();
                File.WriteAllBytes(lnk, m.ToArray());
            }
        }

        // The extra data without the blocks of one signature; each block starts with its size and signature.
        private static byte[] Without(byte[] extra, uint signature)
        {
            using (MemoryStream m = new MemoryStream())
            {
                int at = 0;
                for (int size; at + 8 <= extra.Length && (size = BitConverter.ToInt32(extra, at)) >= 8 && at + size <= extra.Length; at += size)
                    if (BitConverter.ToUInt32(extra, at + 4) != signature) m.Write(extra, at, size);
                m.Write(extra, at, extra.Length - at);   // the terminal block
                return m.ToArray();
            }
        }

        // LinkInfo of a path on this PC: a VolumeID of a fixed drive, then the path in ANSI and in Unicode.
        private static byte[] LinkInfo(string target)
        {
            byte[] ansi = Encoding.Default.GetBytes(target + "\0"), uni = Encoding.Unicode.GetBytes(target + "\0");
            int volume = 0x24, local = volume + 0x11, suffix = local + ansi.Length, localUni = suffix + 1, suffixUni = localUni + uni.Length;
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(m))
            {
                foreach (int v in new[] { suffixUni + 2, 0x24, 1 /*VolumeIDAndLocalBasePath*/, volume, local, 0, suffix, localUni, suffixUni }) w.Write(v);
                foreach (int v in new[] { 0x11, 3 /*DRIVE_FIXED*/, 0, 0x10 }) w.Write(v);
                w.Write((byte)0);   // no volume label
                w.Write(ansi); w.Write((byte)0); w.Write(uni); w.Write((ushort)0);   // the common path suffixes are empty
                w.Flush();
                return m.ToArray();
            }
        }

        // The local path of LinkInfo (Unicode where the header has it); null for a network share.
        private static string Target(byte[] info)
        {
            if (info == null || info.Length < 0x1C || (BitConverter.ToInt32(info, 8) & 1) == 0) return null;
            if (BitConverter.ToInt32(info, 4) >= 0x24)
                return Unicode(info, BitConverter.ToInt32(info, 0x1C)) + Unicode(info, BitConverter.ToInt32(info, 0x20));
            return Ansi(info, BitConverter.ToInt32(info, 0x10)) + Ansi(info, BitConverter.ToInt32(info, 0x18));
        }

        private static string Ansi(byte[] b, int at)
        {
            int end = Array.IndexOf(b, (byte)0, at);
            return Encoding.Default.GetString(b, at, (end < 0 ? b.Length : end) - at);
        }

        private static string Unicode(byte[] b, int at)
        {
            int end = at;
            while (end + 1 < b.Length && (b[end] != 0 || b[end + 1] != 0)) end += 2;
            return Encoding.Unicode.GetString(b, at, end - at);
        }

        private static byte[] Part(byte[] b, int at, int n)
        {
            if (n < 0 || at + n > b.Length) throw new InvalidDataException("the shortcut file is cut short");
            byte[] r = new byte[n];
            Array.Copy(b, at, r, 0, n);
            return r;
        }
    }
}
