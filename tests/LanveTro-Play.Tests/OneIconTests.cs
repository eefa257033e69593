/*
 * Checks the "one icon" step that runs when the runtime is reported. Shortcuts to the launcher are
 * removed when found by name on the desktop, in the start menu, or at paths in the setup's
 * LauncherShortcut record. The game's own shortcut gets its icon pointed at the starter exe.
 * AsWindowsWritesIt rewrites a test shortcut into the layout Windows produces, so the icon change
 * must also clear the old expanded icon. Shortcuts to other targets, or to the launcher under
 * another name, keep their bytes, and a second run leaves a recreated launcher shortcut alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MiveLia
{
    public class OneIconTests
    {
        /// <summary>
        /// Written into the icon block so the test can prove afterwards that no trace of it
        /// remains.
        /// </summary>
        const string OldIcon = @"%ProgramFiles%\Old\launcher.exe";

        // A shortcut in the layout Windows writes: a LinkTargetIDList (here the item of "This PC") before its LinkInfo,
        // and an IconEnvironmentDataBlock with an old icon, used while HasExpIcon is set.
        static void AsWindowsWritesIt(string lnk)
        {
            // Assumes the shortcut has no ID list and ends with the 4-byte terminal block;
            // everything after the 0x4C-byte header except those 4 bytes is kept as the body.
            byte[] b = File.ReadAllBytes(lnk);
            byte[] ids = { 0x16, 0x00, 0x14, 0x00, 0x1F, 0x50, 0xE0, 0x4F, 0xD0, 0x20, 0xEA, 0x3A, 0x69, 0x10, 0xA2, 0xD8, 0x08, 0x00, 0x2B, 0x30, 0x30, 0x9D, 0x00, 0x00 };
            // 0x314 = 788 bytes: an 8-byte size and signature header, a 260-byte ANSI path and a
            // 520-byte Unicode path, which starts at offset 8 + 260.
            byte[] block = new byte[0x314];
            BitConverter.GetBytes(0x314).CopyTo(block, 0);
            BitConverter.GetBytes(0xA0000007).CopyTo(block, 4);
            Encoding.Default.GetBytes(OldIcon).CopyTo(block, 8);
            Encoding.Unicode.GetBytes(OldIcon).CopyTo(block, 8 + 260);
            b[0x14] |= 1;   // HasLinkTargetIDList
            b[0x15] |= 0x40;   // HasExpIcon
            // New layout: header, ID list, old body without its last 4 bytes, icon block, then the
            // terminal block again.
            File.WriteAllBytes(lnk, b.Take(0x4C).Concat(ids).Concat(b.Skip(0x4C).Take(b.Length - 0x50)).Concat(block).Concat(b.Skip(b.Length - 4)).ToArray());
        }

        [Fact]
        public void OurLauncherIconsGoAndTheMxORevivedIconGetsThePicture()
        {
            using (var game = new Game())
            {
                game.Write(Core.LauncherExe, "the MxO Revived Launcher");
                string launcher = game.At(Core.LauncherExe), desktop = game.Home("desktop"), menu = game.Home("menu"), elsewhere = game.Home("elsewhere");
                foreach (string d in new[] { desktop, menu, elsewhere }) Directory.CreateDirectory(d);
                string ours = Path.Combine(desktop, "MxO Revived Launcher.lnk"), inMenu = Path.Combine(menu, "MxO Revived Launcher (new).lnk"), recorded = Path.Combine(elsewhere, "MxO Revived Launcher.lnk");
                string play = Path.Combine(desktop, "MxO Revived.lnk"), other = Path.Combine(desktop, "Notes.lnk"), renamed = Path.Combine(desktop, "My Launcher.lnk");
                // "My Launcher.lnk" points at the launcher too but must survive, so shortcuts are
                // matched by name, including the "(new)" variant, and not by target alone.
                foreach (string l in new[] { ours, inMenu, recorded, renamed }) Lnk.Create(l, launcher, game.Root, "MxO Revived Launcher", "", launcher);
                Lnk.Create(play, game.Exe, game.Root, "MxO Revived", "+AuthServerDNSName somehost", game.At("launcher.exe"));
                AsWindowsWritesIt(play);
                Lnk.Create(other, game.At("notes.txt"), game.Root, "Notes", "", null);
                byte[] otherBefore = File.ReadAllBytes(other), renamedBefore = File.ReadAllBytes(renamed);
                // The record holds one existing and one missing path; only the existing one is
                // removed, giving the count of 3 together with ours and inMenu.
                Game.Put(game.Home("localappdata/MxO Revived Setup/undo-info.txt"), "LauncherShortcut=" + recorded + "|" + Path.Combine(elsewhere, "gone.lnk") + "\r\n");
                game.Env["MXOR_TEST_DESKTOP"] = desktop;
                game.Env["MXOR_TEST_STARTMENU"] = menu;
                game.Env["MXOR_TEST_DOTNET10"] = "1";

                Assert.Contains("[ONEICON] one icon: 3 launcher icon(s) removed, 1 \"MxO Revived\" icon(s) got the new picture.", game.Run());

                Assert.False(File.Exists(ours) || File.Exists(inMenu) || File.Exists(recorded));
                Assert.Equal(game.Exe, Lnk.Icon(play));
                byte[] now = File.ReadAllBytes(play);
                // HasExpIcon is bit 0x40 of byte 0x15, i.e. 0x4000 in the little-endian flags int
                // at 0x14, and it must now be cleared.
                Assert.Equal(0, BitConverter.ToInt32(now, 0x14) & 0x4000);
                Assert.DoesNotContain(OldIcon, Encoding.Default.GetString(now));
                Assert.Equal(new[] { game.Exe, "+AuthServerDNSName somehost" }, Lnk.Read(play));
                // Shortcuts to other targets and the renamed launcher shortcut keep every byte.
                Assert.Equal(otherBefore, File.ReadAllBytes(other));
                Assert.Equal(renamedBefore, File.ReadAllBytes(renamed));

                Lnk.Create(ours, launcher, game.Root, "MxO Revived Launcher", "", launcher);
                game.Run();
                Assert.True(File.Exists(ours));   // once per folder (lanvetro-one-icon.txt)
            }
        }
    }
}
