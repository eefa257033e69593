/*
 * Checks how the starter treats a launcher executable in the game folder. It covers the .NET 10
 * runtime question, a staged launcher update applied before the launcher opens, and a launcher
 * that is already running. Each test builds its folder with WithLauncher and steers the starter
 * through MXOR_TEST_* environment values. It then runs the starter and reads the output, the files
 * left behind and LauncherGot, which the tests expect to be null whenever the game itself should
 * not have been started.
 */
using System.IO;
using Xunit;

namespace MiveLia
{
    public class LauncherTests
    {
        /// <summary>
        /// Output line the starter prints in test mode when it would hand over to the launcher
        /// instead of starting the game.
        /// </summary>
        const string WouldOpen = "[ONEICON] TEST MODE - would open the launcher";

        /// <summary>
        /// Puts a file at Core.LauncherExe so the starter sees a launcher in the folder; the caller
        /// owns and disposes the returned Game.
        /// </summary>
        static Game WithLauncher()
        {
            var game = new Game();
            game.Write(Core.LauncherExe, "the MxO Revived Launcher");
            return game;
        }

        [Fact]
        public void WithoutItsRuntimeThePlayerChoosesTheRegularWayOrTheDownloadPage()
        {
            using (var game = WithLauncher())
            {
                // Answering "open" to the runtime question sends the player to the download page,
                // so the game must not start.
                game.Env["MXOR_TEST_DOTNET_ANSWER"] = "open";
                Assert.Contains("[ONEICON] TEST MODE - would open https://dotnet.microsoft.com/download/dotnet/10.0", game.Run());
                Assert.Null(game.LauncherGot);

                game.Env["MXOR_TEST_DOTNET_ANSWER"] = "play";
                // "play" together with the no-ask flag starts the game normally and stores the
                // choice in lanvetro-launcher-noask.txt.
                game.Env["MXOR_TEST_DOTNET_NOASK"] = "1";
                Assert.Contains("the player chose: play (don't ask again)", game.Run());
                Assert.NotNull(game.LauncherGot);
                Assert.True(File.Exists(game.At("lanvetro-launcher-noask.txt")));

                // With the no-ask file present the question is skipped, so even an "open" answer
                // is never read and the game starts without the launcher.
                game.Env["MXOR_TEST_DOTNET_ANSWER"] = "open";
                string output = game.Run();
                Assert.Contains("the player chose \"Don't ask again\" - normal start without the launcher", output);
                Assert.DoesNotContain("TEST answer to the .NET box", output);
            }
        }

        [Fact]
        public void WithItsRuntimeTheLauncherOpensAfterItsStagedUpdate()
        {
            using (var game = WithLauncher())
            using (var server = new ListServer())
            {
                // Reports the runtime as present, so the launcher path is taken.
                game.Env["MXOR_TEST_DOTNET10"] = "1";
                game.Use(server);
                // The marker means a launcher update is waiting: the run must take only the
                // launcher entry from the list, leave intro.txt unwritten, delete the marker and
                // not record the list's build b100 as installed.
                game.Write(Core.LauncherUpdateMarker, "waiting");
                server.Publish("", server.List("", Core.LauncherExe, "the new launcher", "resource\\intro.txt", "game file"));

                string output = game.Run();

                Assert.Contains(WouldOpen, output);
                Assert.Equal("the new launcher", game.Text(Core.LauncherExe));
                Assert.False(File.Exists(game.At("resource/intro.txt")));
                Assert.False(File.Exists(game.At(Core.LauncherUpdateMarker)));
                Assert.DoesNotContain("b100", game.Text("updater-state.json"));
                Assert.Null(game.LauncherGot);
            }
        }

        [Fact]
        public void OpenLauncherEndsTheRunUnlessItStartedThisOne()
        {
            using (var game = WithLauncher())
            {
                game.Env["MXOR_TEST_DOTNET10"] = "1";
                // "1" means some launcher is already open, so this run ends without starting the
                // game.
                game.Env["MXOR_TEST_LAUNCHER_RUNNING"] = "1";
                Assert.Contains("[ONEICON] the MxO Revived Launcher is already open", game.Run());
                Assert.Null(game.LauncherGot);

                // "parent" means the open launcher started this run but did not pass
                // --from-launcher, so the game is started anyway.
                game.Env["MXOR_TEST_LAUNCHER_RUNNING"] = "parent";
                Assert.Contains("started by this folder's launcher without --from-launcher", game.Run());
                Assert.NotNull(game.LauncherGot);

                // Removing the args file from the previous run means the NotNull check below can
                // only pass if this run started the game again.
                File.Delete(game.At("launcher-args.txt"));
                game.Env.Remove("MXOR_TEST_LAUNCHER_RUNNING");
                // --from-launcher marks the run as started by the launcher, so the launcher must
                // not be opened a second time.
                Assert.DoesNotContain(WouldOpen, game.Run("--from-launcher"));
                Assert.NotNull(game.LauncherGot);
            }
        }
    }
}
