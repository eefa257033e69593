/*
 * Checks ProfileGuard's care of the Profiles folder. A copy taken before each start is kept as
 * ProfilesBackup/good-1 to good-3 when the game closes normally. World-load crashes are counted
 * per account in guard-state.txt, and two in a row bring an offer of fresh settings. MoveAside
 * moves an account's folder out, and a folder over MaxCopyBytes is not copied. MXOR_STANDIN_EXIT
 * sets the exit code the started game returns: 3 counts as a world-load crash and 0 as a good
 * start.
 */
using System.IO;
using Xunit;

namespace MiveLia
{
    public class ProfileTests
    {
        [Fact]
        public void ProfilesAreCopiedBeforeTheGameAndKeptWhenItClosesNormally()
        {
            using (var game = new Game())
            {
                // Four runs with different contents, so each backup slot shows which run it came
                // from.
                for (int i = 1; i <= 4; i++)
                {
                    game.Write("Profiles/neo/chat.cfg", "start " + i);
                    game.Run();
                }

                // Newest in good-1 down to good-3; the copy of the first run was dropped, so at
                // most three are kept.
                Assert.Equal("start 4", game.Text("ProfilesBackup/good-1/neo/chat.cfg"));
                Assert.Equal("start 3", game.Text("ProfilesBackup/good-2/neo/chat.cfg"));
                Assert.Equal("start 2", game.Text("ProfilesBackup/good-3/neo/chat.cfg"));
                Assert.False(Directory.Exists(game.At("ProfilesBackup/good-4")));
                // No pending copy is left once the game closed normally.
                Assert.False(Directory.Exists(game.At("ProfilesBackup/pending")));
            }
        }

        [Fact]
        public void CrashesInARowOfferFreshSettingsAndAGoodStartClearsThem()
        {
            using (var game = new Game())
            {
                game.Write("Profiles/neo/chat.cfg", "broken");
                game.Env["MXOR_STANDIN_EXIT"] = "3";
                Assert.Contains("[PROFILE6300] world-load crash 1 in a row for account neo", game.Run());
                game.Env["MXOR_STANDIN_EXIT"] = "0";
                // A good start clears the streak and logs how many crashes it held.
                Assert.Contains("crash streak cleared (neo 1)", game.Run());

                game.Env["MXOR_STANDIN_EXIT"] = "3";
                game.Run();
                string output = game.Run();
                Assert.Contains("[PROFILE6300] world-load crash 2 in a row for account neo - the settings reset is offered", output);
                Assert.Contains("Question: The game closed by itself while the world loaded", output);
                Assert.True(Directory.Exists(game.At("Profiles/neo")));   // answered no: no window

                // An empty delegate throws away the log lines; the returned path is the folder the
                // profile was moved into.
                string moved = ProfileGuard.MoveAside(game.Root, "neo", delegate { });

                Assert.Equal("broken", File.ReadAllText(Path.Combine(moved, "neo", "chat.cfg")));
                Assert.True(File.Exists(Path.Combine(moved, "_moved-by-mxo-revived.txt")));
                Assert.False(Directory.Exists(game.At("Profiles/neo")));
                // Moving the profile aside also drops the account from the crash record.
                Assert.DoesNotContain("neo", game.Text("ProfilesBackup/guard-state.txt"));

                // Directory.Delete without recursion only succeeds because Profiles is empty after
                // neo moved out.
                Directory.Delete(game.At("Profiles"));
                game.Env["MXOR_STANDIN_EXIT"] = "0";
                Assert.Contains("no Profiles folder yet", game.Run());
                Assert.False(Directory.Exists(game.At("ProfilesBackup/good-2")));   // the crashed run's copy did not become good-1
            }
        }

        [Fact]
        public void ProfilesTooBigForTheStartCopyAreNotCopied()
        {
            using (var game = new Game())
            {
                Directory.CreateDirectory(game.At("Profiles/neo"));
                // SetLength makes the file one byte over the limit without writing its content.
                using (var f = File.Create(game.At("Profiles/neo/huge.dat"))) f.SetLength(ProfileGuard.MaxCopyBytes + 1);
                string log = null;

                // Called directly, without a game run; log keeps only the last message.
                ProfileGuard.BeforeStart(game.Root, s => log = s);

                Assert.EndsWith("too big for the start copy, skipped.", log);
                Assert.False(Directory.Exists(game.At("ProfilesBackup")));
            }
        }
    }
}
