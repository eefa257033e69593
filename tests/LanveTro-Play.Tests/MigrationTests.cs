/*
 * Covers moving a game folder shared with another server's tools into a separate copy.
 * MXOR_TEST_COPY_TO gives the target folder and MXOR_TEST_COPY_ANSWER the player's answer, and
 * game.Run drives the starter. The tests check what the copy receives and what it leaves out, that
 * shortcuts recorded in the setup's undo-info.txt are pointed at the copy, and that the old folder
 * gains only updater.log. They also check that a declined or refused copy still starts the game
 * from the old folder. The last test calls Migration's static members directly, swapping its
 * ReJackedInstallDir and SetupState hooks and restoring them in finally.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MiveLia
{
    public class MigrationTests
    {
        /// <summary>
        /// Each file path under dir with dir cut off but the leading separator kept, e.g.
        /// "/mine.txt", sorted so two listings compare as equal sequences.
        /// </summary>
        static string[] Listing(string dir) { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length)).OrderBy(f => f).ToArray(); }

        [Fact]
        public void SharedFolderIsCopiedConvertedAndTheCopyTakesOver()
        {
            using (var game = new Game(false))
            {
                // The old folder carries another tool's settings folder, a patched client.dll with
                // a backup of the unpatched one, a game file and a per-PC key.
                game.Write(".rejacked/settings.json", "{}");
                game.Write("client.dll", "patched by ReJacked");
                game.Write("client.dll.pre-key-patch.bak", "the original client");
                game.Write("resource/intro.txt", "game file");
                game.Write("Local/pubkey.dat", "this PC's key");
                // Per-user settings: roaming files must land at the top of the copy, and
                // local-appdata profiles must land under Local/.
                Game.Put(game.Home("appdata/The Matrix Online/options.cfg"), "Windowed = 0\r\n");
                Game.Put(game.Home("appdata/The Matrix Online/Profiles/neo/chat.cfg"), "chat");
                Game.Put(game.Home("localappdata/The Matrix Online/Profiles/neo/local.cfg"), "local");
                string desktop = game.Home("desktop"), menu = game.Home("menu/MxO Revived"), copy = game.Home("copy");
                Directory.CreateDirectory(desktop); Directory.CreateDirectory(menu);
                // Both shortcuts point at the old starter; the desktop one also carries arguments,
                // which must survive being pointed at the copy.
                Lnk.Create(Path.Combine(desktop, "Play.lnk"), game.Exe, game.Root, "MxO Revived", "+AuthServerDNSName somehost", game.At("launcher.exe"));
                Lnk.Create(Path.Combine(menu, "MxO Revived.lnk"), game.Exe, game.Root, "MxO Revived", "", game.At("launcher.exe"));
                // undo-info.txt records these two shortcuts, which is how the starter finds them
                // to point them at the copy.
                Game.Put(game.Home("localappdata/MxO Revived Setup/undo-info.txt"), "Shortcut=" + Path.Combine(desktop, "Play.lnk") + "\r\nStartMenuFolder=" + menu + "\r\n");
                game.Env["MXOR_TEST_COPY_TO"] = copy;
                game.Env["MXOR_TEST_COPY_ANSWER"] = "yes";
                // Snapshot of the old folder, compared after the run to prove it gained nothing
                // but updater.log.
                string[] before = Listing(game.Root);

                string output = game.Run("+AuthServerDNSName", "somehost");

                Assert.Contains("[MIGRATE5101] separate MxO Revived folder ready: " + copy, output);
                foreach (string f in new[] { "portable.txt", "lanvetro-portable.txt", "lanvetro-copy.txt", "LanveTro-Play.exe" }) Assert.True(File.Exists(Path.Combine(copy, f)), f);
                // The copy gets the backup's content as client.dll, i.e. the unpatched client,
                // while the old folder keeps the patched one (checked at the end).
                Assert.Equal("the original client", File.ReadAllText(Path.Combine(copy, "client.dll")));
                Assert.Equal("game file", File.ReadAllText(Path.Combine(copy, "resource/intro.txt")));
                Assert.Equal("Windowed = 0\r\n", File.ReadAllText(Path.Combine(copy, "options.cfg")));
                Assert.Equal("chat", File.ReadAllText(Path.Combine(copy, "Profiles/neo/chat.cfg")));
                Assert.Equal("local", File.ReadAllText(Path.Combine(copy, "Local/Profiles/neo/local.cfg")));
                // The other tool's settings folder and the per-PC key are not carried into the
                // copy.
                Assert.False(Directory.Exists(Path.Combine(copy, ".rejacked")));
                Assert.False(File.Exists(Path.Combine(copy, "Local/pubkey.dat")));
                // Read returns the target followed by the arguments: the target now names the
                // copy's starter and the arguments are unchanged.
                Assert.Equal(new[] { Path.Combine(copy, "LanveTro-Play.exe"), "+AuthServerDNSName somehost" }, Lnk.Read(Path.Combine(desktop, "Play.lnk")));
                Assert.Equal(Path.Combine(copy, "LanveTro-Play.exe"), Lnk.Read(Path.Combine(menu, "MxO Revived.lnk"))[0]);
                // The game is started from the copy with the arguments given to the old starter.
                Assert.Contains("+AuthServerDNSName somehost", File.ReadAllText(Path.Combine(copy, "launcher-args.txt")));
                Assert.Equal(before.Concat(new[] { "/updater.log" }).OrderBy(f => f), Listing(game.Root));
                Assert.Equal("patched by ReJacked", game.Text("client.dll"));
            }
        }

        [Fact]
        public void CopyWithoutRecordedIconsGetsADesktopIcon()
        {
            using (var game = new Game(false))
            {
                string copy = game.Home("copy"), desktop = game.Home("desktop");
                Directory.CreateDirectory(desktop);
                game.Env["MXOR_TEST_COPY_TO"] = copy;
                game.Env["MXOR_TEST_COPY_ANSWER"] = "yes";
                // With no recorded shortcuts, a new desktop icon is made in this folder, pointing
                // at the copy and using the copy's launcher.exe as its icon.
                game.Env["MXOR_TEST_DESKTOP"] = desktop;

                game.Run("+AuthServerDNSName", "somehost");

                Assert.Equal(new[] { Path.Combine(copy, "LanveTro-Play.exe"), "+AuthServerDNSName somehost" }, Lnk.Read(Path.Combine(desktop, "MxO Revived.lnk")));
                Assert.Equal(Path.Combine(copy, "launcher.exe"), Lnk.Icon(Path.Combine(desktop, "MxO Revived.lnk")));
            }
        }

        [Fact]
        public void DeclinedCopyStartsTheGameFromTheFolderWithoutUpdate()
        {
            using (var game = new Game(false))
            using (var server = new ListServer())
            {
                game.Use(server);

                // No copy answer is set, so the copy counts as declined.
                string output = game.Run();

                Assert.Contains("[MIGRATE5101] separate folder declined", output);
                // A declined copy never contacts the update server, and the folder is not marked
                // portable.
                Assert.Empty(server.Asked);
                Assert.False(File.Exists(game.At("portable.txt")));
                Assert.StartsWith("-nopatch -ignoreunknownvars +AuthServerPort 11000", game.LauncherGot);
            }
        }

        [Fact]
        public void CopyIntoAFolderThatIsNotEmptyOrInsideTheGameIsRefused()
        {
            using (var game = new Game(false))
            {
                string full = game.Home("full");
                Game.Put(Path.Combine(full, "mine.txt"), "mine");
                game.Env["MXOR_TEST_COPY_ANSWER"] = "yes";

                game.Env["MXOR_TEST_COPY_TO"] = full;
                Assert.Contains("could not be made (" + full + " is not empty)", game.Run());
                // A refused target keeps exactly the files it had.
                Assert.Equal(new[] { "/mine.txt" }, Listing(full));

                // A target inside the game folder is refused before it is created.
                game.Env["MXOR_TEST_COPY_TO"] = game.At("MxO Revived");
                Assert.Contains("could not be made (the new folder must not be inside the old one)", game.Run());
                Assert.False(Directory.Exists(game.At("MxO Revived")));
                // Even after a refusal the game is started from the old folder.
                Assert.NotNull(game.LauncherGot);
            }
        }

        [Fact]
        public void SignsOfOtherServersAndOurRecordsAreFound()
        {
            using (var game = new Game(false))
            {
                // The settings folder, the .bak file and a client.dll too short to hold a login
                // key each give one of the signs listed below.
                game.Write(".rejacked/settings.json", "{}");
                game.Write("client.dll.pre-key-patch.bak", "x");
                game.Write("client.dll", "too short for a login key");
                // Saves both static hooks so finally can put them back for other tests.
                var rejacked = Migration.ReJackedInstallDir;
                string setup = Migration.SetupState;
                try
                {
                    // The hook returns the game root with a trailing slash, and the folder is
                    // still recognised as that tool's game folder.
                    Migration.ReJackedInstallDir = () => game.Root + "/";
                    Assert.Equal(new[] { "ReJacked folder .rejacked", "ReJacked's client.dll.pre-key-patch.bak", "the ReJacked launcher's game folder", "an unknown client.dll", "a launcher.exe of another server" },
                                 Migration.SharedSigns(game.Root));

                    Migration.SetupState = game.Home("undo-info.txt");
                    // Without the setup's state file the folder has no reason to be treated as the
                    // setup's own copy.
                    Assert.Null(Migration.OwnReason(game.Root));
                    // CopiedFolder differs from the root in letter case and InstalledFolder by a
                    // trailing slash, yet the folder is still recognised as the setup's copy.
                    Game.Put(Migration.SetupState, "# MxO Revived setup\r\nCopiedFolder=" + game.Root.ToUpperInvariant() + "\r\nInstalledFolder=" + game.Root + "/\r\n");
                    Assert.Equal("the copy the MxO Revived setup made", Migration.OwnReason(game.Root));
                    // The marker file, when present, is named in parentheses after the reason.
                    game.Write("lanvetro-copy.txt", "");
                    Assert.Equal("the copy the MxO Revived setup made (lanvetro-copy.txt)", Migration.OwnReason(game.Root));
                }
                finally { Migration.ReJackedInstallDir = rejacked; Migration.SetupState = setup; }
            }
        }
    }
}
