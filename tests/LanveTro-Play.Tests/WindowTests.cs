/*
 * Runs the real starter process through game.Start and checks its status window: it closes on its
 * own once the game has started, and stays open after a refused list. The --render-* options draw
 * the .NET and restart boxes into PNG files. Each wait is bounded at 60 seconds.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MiveLia
{
    // These need a display: the README's test command runs them under Xvfb.
    public class WindowTests
    {
        [Fact]
        public void StatusWindowClosesByItselfOnceTheGameHasStarted()
        {
            using (var game = new Game())
            using (var p = game.Start(""))
            {
                Assert.True(p.WaitForExit(60000));
                Assert.Contains("> starting the game ...", p.StandardOutput.ReadToEnd());
                Assert.NotNull(game.LauncherGot);
            }
        }

        [Fact]
        public void StatusWindowStaysAfterAProblem()
        {
            using (var game = new Game())
            using (var server = new ListServer())
            {
                server.Publish("", server.List(""));
                // The settings name the server but no key, so the signed list is refused and the
                // game starts from the folder as it is.
                game.Write("updater-settings.txt", "Server = " + server.Url + "\r\n");   // no key: the list is refused
                using (var p = game.Start(""))
                {
                    // Polls up to 600 × 100 ms = 60 s for the game to start, then waits 2 s more
                    // to see that the window did not close.
                    for (int i = 0; i < 600 && game.LauncherGot == null; i++) Thread.Sleep(100);
                    Thread.Sleep(2000);
                    bool open = !p.HasExited;
                    // The window does not close by itself here, so the test ends the process
                    // before asserting.
                    p.Kill();
                    Assert.True(open);
                    Assert.NotNull(game.LauncherGot);
                }
            }
        }

        [Fact]
        public void BoxesAreDrawnIntoPictures()
        {
            using (var game = new Game())
            {
                foreach (string box in new[] { "--render-dotnet-box", "--render-restart-box" })
                {
                    string png = game.At(box + ".png");
                    using (var p = System.Diagnostics.Process.Start(game.Exe, box + " " + png)) Assert.True(p.WaitForExit(60000) && p.ExitCode == 0, box);
                    // The first four bytes must be the PNG file signature.
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(png).Take(4));
                }
            }
        }
    }
}
