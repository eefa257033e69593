/*
 * Covers the game-file update path. Core.FetchVerified checks the list's signature, its serial
 * against the installed state and the MinSerial floor. Core.UpdateFiles checks each entry against
 * the allow rules before downloading anything, verifies every download and then replaces files,
 * keeping backups named after the previous build. GameArgs builds and filters the game's start
 * line. Some tests run the starter end to end; others get a Core aimed at the server through
 * CoreFor. Refused asserts the REFUSED kind and returns the exception for message checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MiveLia
{
    public class UpdateTests
    {
        [Fact]
        public void StarterUpdatesTheFolderAndStartsTheGameWithTheIconLine()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                // The list names files with backslashes; they land as resource/readme.txt in the
                // folder.
                server.Publish("", server.List("", "resource\\readme.txt", "new game text"));
                game.Use(server);

                string output = game.Run("+AuthServerDNSName", "somehost");

                Assert.Equal(0, game.ExitCode);
                Assert.Equal("new game text", game.Text("resource/readme.txt"));
                Assert.Contains("\"build\":\"b100\"", game.Text("updater-state.json"));
                // The start line adds the icon's arguments after the list's launch args, then the
                // ports and the five button addresses in a fixed order.
                Assert.Equal("-nopatch -ignoreunknownvars +AuthServerDNSName somehost +AuthServerPort 11000 +MarginServerPort 10000"
                    + " +CommunityButtonURL https://forum.lanvetro.com/ +AccountButtonURL https://signup.lanvetro.com/signup.html"
                    + " +SupportButtonURL https://forum.lanvetro.com/viewforum.php?f=6 +InactiveAccountURL https://signup.lanvetro.com/signup.html"
                    + " +NeverLoggedInURL https://forum.lanvetro.com/viewforum.php?f=6", game.LauncherGot);
                Assert.Contains("> updated to b100", output);
            }
        }

        static Core CoreFor(Game game, ListServer server)
        {
            // ToXmlString(false) exports only the public part of the server's RSA key, which is
            // all a client needs to check signatures.
            return new Core { Root = game.Root, Server = server.Url, PublicKeyXml = server.Key.ToXmlString(false) };
        }

        static UpdateProblem Refused(Func<object> update)
        {
            var e = Assert.Throws<UpdateProblem>(update);
            Assert.Equal("REFUSED", e.Kind);
            return e;
        }

        [Fact]
        public void ListThatIsNotSignedOrIsOlderIsRefused()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                var core = CoreFor(game, server);
                server.Publish("", server.List("", "resource\\readme.txt", "text"));
                // One space appended after signing changes the bytes, so the signature no longer
                // matches.
                server.Files["manifest.json"] = server.Files["manifest.json"].Concat(new[] { (byte)' ' }).ToArray();
                Assert.Contains("bad signature", Refused(() => core.FetchVerified()).Message);

                // The installed state holds a serial above the one ListServer publishes, so the
                // new list counts as older.
                game.Write("updater-state.json", "{\"build\":\"b101\",\"serial\":\"20261202000000\",\"backups\":{}}");
                server.Publish("", server.List("", "resource\\readme.txt", "text"));
                Assert.Contains("OLDER update list (serial " + ListServer.Serial + ") than the one already installed", Refused(() => core.FetchVerified()).Message);

                File.Delete(game.At("updater-state.json"));
                var list = server.List("", "resource\\readme.txt", "text");
                // One below the floor is refused even with no state file.
                list["serial"] = (Core.MinSerial - 1).ToString();
                server.Publish("", list);
                Assert.Contains("[SEC-STARTER-FLOOR]", Refused(() => core.FetchVerified()).Message);
                Assert.False(File.Exists(game.At("resource/readme.txt")));
            }
        }

        [Theory]
        [InlineData("../outside.txt", "not allowed (dots / spaces)")]
        [InlineData("useropts.cfg", "never-touch list")]
        [InlineData("resource\\tool.exe", "not allowed in 'resource'")]
        [InlineData("maps\\city.pkb", "is not on the allow-list")]
        [InlineData("resource\\readme.txt", "names 'resource\\readme.txt' twice")]
        public void ListWithAnEntryThatIsNotAllowedIsRefusedBeforeAnyDownload(string path, string why)
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                var core = CoreFor(game, server);
                server.Publish("", server.List("", "resource\\readme.txt", "text", path, "other"));
                // The list itself passes; only UpdateFiles refuses it.
                var m = core.FetchVerified();

                Assert.Contains(why, Refused(() => core.UpdateFiles(m)).Message);
                // No files/ request was made, so the checks run before any download.
                Assert.DoesNotContain(server.Asked, a => a.StartsWith("files/"));
                Assert.False(File.Exists(game.At("resource/readme.txt")));
            }
        }

        [Fact]
        public void DownloadThatDoesNotMatchTheListChangesNothing()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                game.Write("resource/readme.txt", "old text");
                var core = CoreFor(game, server);
                server.Publish("", server.List("", "resource\\readme.txt", "new text", "resource\\intro.txt", "the intro"));
                // One letter differs, so the served intro no longer matches its listed hash.
                server.Files["files/resource/intro.txt"] = Encoding.UTF8.GetBytes("the intrO");

                var e = Assert.Throws<UpdateProblem>(() => core.UpdateFiles(core.FetchVerified()));

                Assert.Equal("MISMATCH", e.Kind);
                // Even the readme, listed first and correct, is not replaced: every file is
                // verified before any is swapped in.
                Assert.Equal("old text", game.Text("resource/readme.txt"));
                Assert.False(File.Exists(game.At("resource/intro.txt")));
                Assert.Empty(Directory.GetFiles(game.At("resource"), "*.mxo-new"));
            }
        }

        [Fact]
        public void ChangedFileIsReplacedAndItsOldVersionKept()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                game.Write("resource/readme.txt", "old text");
                // The build in the state, b99, becomes the suffix of the backup name.
                game.Write("updater-state.json", "{\"build\":\"b99\",\"serial\":\"20261130000000\",\"backups\":{}}");
                var core = CoreFor(game, server);
                server.Publish("", server.List("", "resource\\readme.txt", "new text"));

                // UpdateFiles returns the list's launch arguments.
                Assert.Equal("-nopatch", core.UpdateFiles(core.FetchVerified()));

                Assert.Equal("new text", game.Text("resource/readme.txt"));
                Assert.Equal("old text", game.Text("resource/readme.txt.bak-b99"));
                var state = core.ReadState();
                Assert.Equal("b100", state.Build);
                // Backups are keyed by the list path plus "|" and store the backup's file name
                // beside the original.
                Assert.Equal("readme.txt.bak-b99", state.Backups["resource\\readme.txt|"]);
                Assert.Equal(1, core.LastChanged);
            }
        }

        [Fact]
        public void K5100ListIsTakenWhenTheServerHasOne()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                var core = CoreFor(game, server);
                server.Publish("", server.List("", "resource\\readme.txt", "ordinary"));
                // The list under k5100/ is taken when present, and manifest.json is then not
                // requested at all.
                server.Publish("k5100/", server.List("k5100/", "resource\\readme.txt", "owner-signed"));

                core.UpdateFiles(core.FetchVerified());

                Assert.Equal("owner-signed", game.Text("resource/readme.txt"));
                Assert.Contains("k5100/files/resource/readme.txt", server.Asked);
                Assert.DoesNotContain("manifest.json", server.Asked);
            }
        }

        [Fact]
        public void ServerThatDoesNotAnswerLeavesTheGameAsItIsAndStartsIt()
        {
            using (var game = new Game())
            {
                string url;
                // The server is disposed before the run, so its address no longer answers.
                using (var server = new ListServer()) { url = server.Url; game.Use(server); }

                string output = game.Run();

                Assert.Contains("OFFLINE: the update server did not answer", output);
                Assert.Contains("> update server not reachable", output);
                Assert.StartsWith("-nopatch -ignoreunknownvars +AuthServerPort 11000", game.LauncherGot);
            }
        }

        [Fact]
        public void StartArgumentsAndButtonAddressesOfTheListStayOnTheAllowList()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                var core = CoreFor(game, server);
                var list = server.List("");
                // "-window" is not an allowed launch argument and is dropped, leaving "-nopatch".
                list["launch"] = new Dictionary<string, object> { { "file", "launcher.exe" }, { "args", "-nopatch -window" } };
                // The community host only contains the allowed name and is replaced by the default
                // address; the help page on the allowed host is kept.
                list["urls"] = new Dictionary<string, object> { { "CommunityButtonURL", "https://lanvetro.com.example.org/" }, { "SupportButtonURL", "https://forum.lanvetro.com/help" } };
                server.Publish("", list);

                var m = core.FetchVerified();
                // No icon arguments, so the line holds only the list's arguments and addresses.
                string line = GameArgs.Build(m.LaunchArgs, new List<string>(), m.Urls);

                Assert.Equal("-nopatch", m.LaunchArgs);
                Assert.Contains("+CommunityButtonURL https://forum.lanvetro.com/ ", line);
                Assert.Contains("+SupportButtonURL https://forum.lanvetro.com/help ", line);
            }
        }

        [Fact]
        public void IconArgumentsKeepOnlyTheAllowedPlusOptions()
        {
            var dropped = new List<string>();
            // Filter reads "+Name value" pairs and bare dash options from one flat token list.
            var kept = GameArgs.Filter(new[] { "+AuthServerDNSName", "auth.example", "+Cheat", "1", "-window", "+AuthServerPort", "-1", "-ignoreunknownvars", "-ignoreunknownvars",
                "+CommunityButtonURL", "https://forum.example.org/", "+SupportButtonURL", "https://forum.lanvetro.com/help" }, dropped);

            // +Cheat is unknown, -window not allowed, port -1 out of range and the community host
            // off the list; the second -ignoreunknownvars is dropped silently, appearing in
            // neither list.
            Assert.Equal(new[] { "+AuthServerDNSName", "auth.example", "-ignoreunknownvars", "+SupportButtonURL", "https://forum.lanvetro.com/help" }, kept);
            Assert.Equal(new[] { "+Cheat 1", "-window", "+AuthServerPort -1", "+CommunityButtonURL https://forum.example.org/" }, dropped);
        }
    }
}
