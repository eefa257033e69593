/*
 * Tests of the starter's music guard, run through Game: each test writes config files into a
 * temporary game folder, runs the built starter, at times with test switches that fix the audio
 * probe's result, the event count and the player's answer, and then checks the printed lines,
 * useropts.cfg, options.cfg, the backup and the AudioGuard.StateName file. One test calls
 * AudioGuard.ApplyNewInstallDefaults directly with its own State, so the once-only rule is checked
 * without a run.
 */
using System.IO;
using Xunit;

namespace MiveLia
{
    public class AudioTests
    {
        [Fact]
        public void MusicChoiceOfTheAudioFileGoesIntoTheGameOptionsAndBack()
        {
            using (var game = new Game())
            {
                // Both texts are kept so that the second run, with music back on, can be checked
                // to restore the two files exactly.
                const string user = "ScreenWidth = 1024\r\nMusicSystemEnable = 1\r\n", options = "Windowed = 1\r\nMusicSystemEnable = 1\r\n";
                game.Write("useropts.cfg", user);
                game.Write("options.cfg", options);
                // The state file decides the first run: music = off is applied to both config
                // files.
                game.Write(AudioGuard.StateName, "music = off\r\n");

                game.Run();

                // The old line stays in useropts.cfg as a comment marked AUDIO6100, and the new
                // value is appended as the file's last line.
                Assert.Contains("# [AUDIO6100] was: MusicSystemEnable = 1\r\n# [AUDIO6100] added by the MxO Revived starter", game.Text("useropts.cfg"));
                Assert.EndsWith("\r\nMusicSystemEnable = 0\r\n", game.Text("useropts.cfg"));
                Assert.Equal("0", AudioGuard.CfgValue(game.At("options.cfg")));
                // options.cfg is copied to a .bak-audio6100 file before it is changed, holding the
                // untouched text.
                Assert.Equal(options, game.Text("options.cfg.bak-audio6100"));
                // The starter keeps the music choice and adds a last_start line after it.
                Assert.Contains("music = off\r\nlast_start = 20", game.Text(AudioGuard.StateName));

                // Only the music line of the state file is switched, so any other state the
                // starter wrote stays as it was.
                game.Write(AudioGuard.StateName, game.Text(AudioGuard.StateName).Replace("music = off", "music = on"));
                game.Run();

                Assert.Equal(user, game.Text("useropts.cfg"));
                Assert.Equal(options, game.Text("options.cfg"));
            }
        }

        [Fact]
        public void AutoModeTurnsMusicOffWhenTheProbeFailsOrThePlayerSaysYes()
        {
            using (var failing = new Game())
            using (var game = new Game())
            {
                // A failing probe turns music off without a question, and the choice is stored as
                // music = off in the state file.
                string output = failing.Run("--test-audio-probe", "fail");
                Assert.Contains("[AUDIO6100] music OFF (probe): useropts.cfg: MusicSystemEnable = 0", output);
                Assert.Contains("! this PC's music system does not start", output);
                Assert.Contains("music = off", failing.Text(AudioGuard.StateName));

                // With the probe ok and one event, the starter asks; "no" leaves useropts.cfg with
                // no MusicSystemEnable value at all (CfgValue gives null), "yes" writes 0.
                Assert.Contains("[AUDIO6100] player said no - music stays on", game.Run("--test-audio-probe", "ok", "--test-audio-events", "1", "--test-audio-answer", "no"));
                Assert.Null(AudioGuard.CfgValue(game.At("useropts.cfg")));
                Assert.Contains("[AUDIO6100] music OFF (player said yes)", game.Run("--test-audio-probe", "ok", "--test-audio-events", "1", "--test-audio-answer", "yes"));
                Assert.Equal("0", AudioGuard.CfgValue(game.At("useropts.cfg")));
            }
        }

        [Fact]
        public void MusicThatIsAlreadyOffAsksNothing()
        {
            using (var game = new Game())
            {
                // Music already off: the switches below would make the probe fail and answer yes,
                // yet the starter must neither probe nor ask.
                game.Write("useropts.cfg", "MusicSystemEnable = 0\r\n");

                string output = game.Run("--test-audio-probe", "fail", "--test-audio-events", "1", "--test-audio-answer", "yes");

                Assert.Contains("[AUDIO6100] game music is already off in this folder (useropts.cfg MusicSystemEnable = 0) - no probe, no question.", output);
                Assert.DoesNotContain("music OFF", output);
            }
        }

        [Fact]
        public void NewInstallGetsItsDefaultsOnceAndAFolderOfTheOptionsWindowKeepsItsOwn()
        {
            using (var fresh = new Game())
            using (var played = new Game())
            {
                var state = new AudioGuard.State();
                // A folder with no options.cfg gets the three defaults once; the same State
                // remembers that, so the second call leaves the deleted file gone.
                Assert.Equal("new install: options.cfg created with Windowed = 1, audio_3d_algorithm = 0, audio_eax_enabled = 0", AudioGuard.ApplyNewInstallDefaults(fresh.Root, state));
                Assert.Equal("Windowed = 1\r\naudio_3d_algorithm = 0\r\naudio_eax_enabled = 0\r\n", fresh.Text("options.cfg"));
                File.Delete(fresh.At("options.cfg"));
                Assert.StartsWith("new-install defaults already done", AudioGuard.ApplyNewInstallDefaults(fresh.Root, state));
                Assert.False(File.Exists(fresh.At("options.cfg")));

                // A ScreenWidth line marks a folder the game's options window has written; its
                // options.cfg must stay unchanged.
                played.Write("options.cfg", "ScreenWidth = 1280\r\n");
                Assert.StartsWith("not a new install (options.cfg already has ScreenWidth)", AudioGuard.ApplyNewInstallDefaults(played.Root, new AudioGuard.State()));
                Assert.Equal("ScreenWidth = 1280\r\n", played.Text("options.cfg"));
            }
        }

        [Fact]
        public void ProbeRunsInAHelperProcessAndTheMissingWindowsLogNeverStopsTheGame()
        {
            using (var game = new Game())
            {
                // Without test switches the probe runs in a helper process; here it reports
                // notx86, the guard is skipped, and the launcher still receives its arguments.
                string output = game.Run();

                Assert.Contains("[AUDIO6100] probe: RESULT notx86", output);
                Assert.Contains("[AUDIO6100] audio probe: skipped (notx86)", output);
                Assert.Contains("[AUDIO6100] guard skipped: ", output);
                Assert.Contains("last_start = 20", game.Text(AudioGuard.StateName));
                Assert.NotNull(game.LauncherGot);
            }
        }
    }
}
