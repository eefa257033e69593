/*
 * Tests the starter replacing its own exe from the update list's "starter" record. ListStarter
 * publishes a list whose record carries the file name, size, SHA-256 and version of the given
 * bytes. A newer, matching starter that starts is swapped in, the old exe is kept as .bak-previous
 * and the new one runs. Older versions and hash mismatches are rejected. A starter that cannot
 * start is put back, kept as .failed and not taken again on later runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MiveLia
{
    public class SelfUpdateTests
    {
        // A list whose starter entry names these bytes, served at files/_starter/.
        static void ListStarter(ListServer server, byte[] starter, string version)
        {
            var list = server.List("", "resource\\readme.txt", "text");
            // Size and hash come from the same bytes, so the record matches the served file unless
            // a test replaces it afterwards.
            var entry = ListServer.Entry(Core.StarterName, starter);
            list["starter"] = new Dictionary<string, object> { { "file", Core.StarterName }, { "size", entry["size"] }, { "sha256", entry["sha256"] }, { "version", version } };
            // The served bytes live apart from the record, which lets a test serve different bytes
            // under an unchanged record.
            server.Files["files/_starter/" + Core.StarterName] = starter;
            server.Publish("", list);
        }

        [Fact]
        public void NewStarterIsSwappedInAndTakesOver()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                // Appending 64 zero bytes changes the hash but leaves a program that still starts.
                byte[] old = File.ReadAllBytes(game.Exe), newer = old.Concat(new byte[64]).ToArray();
                ListStarter(server, newer, "1.0.12.0");
                game.Use(server);

                string output = game.Run();

                Assert.Equal(newer, File.ReadAllBytes(game.Exe));
                Assert.Equal(old, File.ReadAllBytes(game.Exe + ".bak-previous"));
                Assert.Contains("The new starter was started", output);
                Assert.Equal(2, output.Split('\n').Count(l => l.Contains("MxO Revived starter 1.0.12.0 in")));
                // The game-file update from the same list still happens after the swap.
                Assert.Equal("text", game.Text("resource/readme.txt"));
                Assert.StartsWith("-nopatch -ignoreunknownvars", game.LauncherGot);
            }
        }

        [Fact]
        public void OlderOrBrokenStarterIsNotSwappedIn()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                byte[] old = File.ReadAllBytes(game.Exe), newer = old.Concat(new byte[64]).ToArray();
                game.Use(server);

                ListStarter(server, newer, "1.0.11.0");
                Assert.Contains("[SEC-STARTER-NODOWNGRADE]", game.Run());

                ListStarter(server, newer, "1.0.13.0");
                // Reversed bytes have the same length but a different hash, so the download fails
                // the list check.
                server.Files["files/_starter/" + Core.StarterName] = old.Concat(new byte[64]).Reverse().ToArray();
                Assert.Contains("MISMATCH: the new starter from the server does not match the signed update list", game.Run());

                Assert.Equal(old, File.ReadAllBytes(game.Exe));
                // The rejected download leaves no .mxo-new file behind.
                Assert.False(File.Exists(game.Exe + ".mxo-new"));
                Assert.NotNull(game.LauncherGot);
            }
        }

        [Fact]
        public void StarterThatCannotStartIsPutBackAndNotTakenAgain()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                // 4096 zero bytes match the record but are no program, so the start check fails.
                byte[] old = File.ReadAllBytes(game.Exe), broken = new byte[4096];
                ListStarter(server, broken, "1.0.12.0");
                game.Use(server);

                Assert.Contains("The new starter could not be started", game.Run());
                Assert.Equal(old, File.ReadAllBytes(game.Exe));
                Assert.Equal(broken, File.ReadAllBytes(game.Exe + ".failed"));
                Assert.Equal("text", game.Text("resource/readme.txt"));

                // On the next run the same listed starter is refused because it failed here
                // before.
                Assert.Contains("the listed starter failed its start check here before", game.Run());
                Assert.Equal(old, File.ReadAllBytes(game.Exe));
            }
        }
    }
}
