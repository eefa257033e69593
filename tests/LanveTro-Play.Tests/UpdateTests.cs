using System.IO;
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
                server.Publish("", server.List("", "resource\\readme.txt", "new game text"));
                game.Use(server);

                string output = game.Run("+AuthServerDNSName", "somehost");

                Assert.Equal(0, game.ExitCode);
                Assert.Equal("new game text", game.Text("resource/readme.txt"));
                Assert.Contains("\"build\":\"b100\"", game.Text("updater-state.json"));
                Assert.Equal("-nopatch -ignoreunknownvars +AuthServerDNSName somehost +AuthServerPort 11000 +MarginServerPort 10000"
                    + " +CommunityButtonURL https://forum.lanvetro.com/ +AccountButtonURL https://signup.lanvetro.com/signup.html"
                    + " +SupportButtonURL https://forum.lanvetro.com/viewforum.php?f=6 +InactiveAccountURL https://signup.lanvetro.com/signup.html"
                    + " +NeverLoggedInURL https://forum.lanvetro.com/viewforum.php?f=6", game.LauncherGot);
                Assert.Contains("> updated to b100", output);
            }
        }
    }
}
