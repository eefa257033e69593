using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MiveLia {
/// <summary>A failed update; Kind tells what went wrong.</summary>
public class UpdateProblem : Exception
{
    public string Kind;
    public UpdateProblem(string kind, string msg) : base(msg) { Kind = kind; }
}

/// <summary>The starter file as listed in the manifest.</summary>
public class StarterEntry { public string File, Sha, Version; public long Size; }

/// <summary>The update manifest.</summary>
public class Manifest
{
    public string Build, Serial, Date;
    public StarterEntry Starter;
    public string LaunchArgs = "-nopatch";
    public List<object> Files = new List<object>();
    public Dictionary<string, string> Urls = new Dictionary<string, string>(StringComparer.Ordinal);   // button addresses from the list
}

/// <summary>One file to check or fetch.</summary>
public class Item
{
    public string Rel, Key, Dest, Url, Sha, Temp;
    public long Size;
    public bool Stamp, NeedContent;
}

/// <summary>Keeps the login key of a self-contained folder in line with the signer of that folder's launcher.exe.</summary>
public static class KeyGuard
{
    // Where launcher.exe keeps its 256-byte signer.
    public const int SignerOffset = 748344, SignerLength = 256;

    public static string ActiveKeyFile(string root) { return Path.Combine(root, "Local", "pubkey.dat"); }
    public static bool IsPortable(string root) { return File.Exists(Path.Combine(root, "portable.txt")); }
    static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>Reads the 256-byte signer from launcher.exe; null if it is missing or its top bit is not set.</summary>
    public static byte[] LauncherSigner(string launcherExe)
    {
        try
        {
            using (var fs = new FileStream(launcherExe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // A file shorter than offset plus length has no signer, so null is returned before
                // any seek or read.
                if (fs.Length < SignerOffset + SignerLength) return null;
                fs.Position = SignerOffset;
                var s = new byte[SignerLength];
                // Stream.Read may return fewer bytes than asked for, so this loops until all 256
                // are in; a zero read means the file ended early and gives null.
                int g = 0; while (g < s.Length) { int n = fs.Read(s, g, s.Length - g); if (n <= 0) return null; g += n; }
                return (s[0] & 0x80) != 0 ? s : null;
            }
        }
        catch { return null; }
    }

    /// <summary>Does a 396-byte public key carry a valid signature of this signer (e=17, MD5) over its
    /// 128-byte modulus and its exponent byte.</summary>
    public static bool Accepts(byte[] signer, byte[] pk)
    {
        try
        {
            // Only the exact 396-byte layout passes: the fixed bytes around the modulus at 8 and
            // the exponent byte at 138 are checked before any RSA work, so a malformed file gives
            // false.
            if (signer == null || pk == null || pk.Length != 396 || pk[4] != 0x02 || pk[5] != 0x81 || pk[6] != 0x81 || pk[7] != 0x00
                || pk[136] != 0x02 || pk[137] != 0x01 || pk[139] != 0x00) return false;
            // The signed message is the 128 modulus bytes followed by the one exponent byte, 129
            // bytes in all; the signature runs from 140 to 140 + 256 = 396, the full length.
            var msg = new byte[129]; Array.Copy(pk, 8, msg, 0, 128); msg[128] = pk[138];
            var sig = new byte[SignerLength]; Array.Copy(pk, 140, sig, 0, SignerLength);
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the temporary verification key out of the key store.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = signer, Exponent = new byte[] { 0x11 } });
                return rsa.VerifyData(msg, "MD5", sig);
            }
        }
        catch { return false; }
    }

    /// <summary>The pubkey id the launcher prints: the first four bytes, big-endian.</summary>
    public static uint KeyId(byte[] pk) { return pk == null || pk.Length < 4 ? 0 : ((uint)pk[0] << 24 | (uint)pk[1] << 16 | (uint)pk[2] << 8 | pk[3]); }

    /// <summary>Leaves a launcher.exe in this folder accepted.</summary>
    public static string Ensure(string root, IList<byte[]> builtIn, Action<string> log)
    {
        try
        {
            if (!IsPortable(root)) return "not a self-contained MxO Revived folder - nothing touched (the shared login key of other installs is never read or written)";
            var signer = LauncherSigner(Path.Combine(root, "launcher.exe"));
            if (signer == null) return "launcher.exe has no readable signer - key left as it is";
            string dest = ActiveKeyFile(root), dir = Path.GetDirectoryName(dest);
            var cur = File.Exists(dest) ? File.ReadAllBytes(dest) : null;
            // A key that already matches is left untouched, so repeated starts write nothing.
            if (cur != null && Accepts(signer, cur)) return "ok (" + dest + ", key id " + KeyId(cur) + " matches this launcher)";
            byte[] target = null;
            // The first accepted built-in key wins, and BuiltIn lists the next key first.
            foreach (var k in builtIn ?? new List<byte[]>()) if (Accepts(signer, k)) { target = k; break; }
            if (target == null) return "WARNING: launcher.exe in this folder (signer " + Sha(signer).Substring(0, 16) + ") is not an MxO Revived launcher - login will fail. If your antivirus blocked an update, allow it and start again, or run the MxO Revived setup again.";
            Directory.CreateDirectory(dir);
            string note = "";
            if (cur != null)     // the previous key is kept beside it; only the five newest copies stay
            {
                // The name carries the first 8 hex digits of the old key's hash, so one key is
                // stashed only once and the note is set only then.
                string stash = Path.Combine(dir, "pubkey.dat.other-" + Sha(cur).Substring(0, 8));
                if (!File.Exists(stash)) { File.WriteAllBytes(stash, cur); note = " (the previous key is kept as " + Path.GetFileName(stash) + ")"; }
                // This pruning runs even when nothing new was stashed; delete failures are
                // ignored.
                foreach (var f in new DirectoryInfo(dir).GetFiles("pubkey.dat.other-*").OrderByDescending(x => x.LastWriteTimeUtc).Skip(5)) { try { f.Delete(); } catch { } }
                // Clears attributes such as read-only so the delete below can succeed.
                File.SetAttributes(dest, FileAttributes.Normal);
            }
            var tmp = dest + ".mxo-new";
            // The new key goes to a side file first, so a failed write leaves the current key in
            // place.
            File.WriteAllBytes(tmp, target);
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
            if (!File.ReadAllBytes(dest).SequenceEqual(target)) return "ERROR: read-back differs";
            return (cur == null ? "no login key was there - " : "the key did not match this launcher - ") + "key id " + KeyId(target) + " put in place: " + dest + note;
        }
        catch (Exception e) { return "could not be checked (" + e.Message + ")"; }
    }

    public static List<byte[]> BuiltIn()
    {
        var res = new List<byte[]>();
        // Missing resources are skipped, so the list can be empty; when both keys are accepted,
        // the next one is chosen in Ensure.
        foreach (var name in new[] { "pubkey-next.dat", "pubkey.dat" })   // next first
            try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using (var m = new MemoryStream()) { if (s != null) { s.CopyTo(m); res.Add(m.ToArray()); } } } catch { }
        return res;
    }
}

/// <summary>Short messages for the status window.
/// The build stays exactly what the servers offered, in every message, however long it is.</summary>
public static class StatusText
{
    static string B(string build) { return string.IsNullOrEmpty(build) ? "unknown" : build; }
    public static string Header(string build) { return "MxO Revived – build " + B(build); }
    public static string Checked(string before, string now, int changedFiles)
    {
        if (changedFiles <= 0) return "up to date";
        // Changed files with the same build count as a repair rather than an update.
        if (!string.IsNullOrEmpty(before) && before == now) return "game files repaired (" + changedFiles + ") – build " + now;
        return "updated to " + now + (string.IsNullOrEmpty(before) ? "" : " (was " + before + ")");
    }
    public const string Checking = "checking for updates ...";
    public const string Starting = "starting the game ...";
    public static string NotChecked(string kind, string installed)
    {
        // Null means no check was made; any kind other than OFFLINE reads as not installed.
        string reason = kind == "OFFLINE" ? "update server not reachable" : kind == null ? "no update check" : "update not installed";
        return reason + " – installed build " + B(installed);
    }
}

}
