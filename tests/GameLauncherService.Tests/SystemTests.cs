/*
 * Calls UpdateManager as the UI does: the system checks with null data, then game detection and
 * the GameGuard-then-game start order against a TestGame folder. Each TestGame test calls Init
 * before anything else.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Chaos.GameLauncherService.Tests
{
    /// <summary>The launcher's checks and the game's start, as the UI calls them.</summary>
    public class SystemTests
    {
        [Fact]
        public async Task SystemChecksAnswerWithTheirFallbacks()
        {
            var manager = new UpdateManager();
            // With null data, the 64-bit check follows the running OS, and the memory and driver
            // checks give "1" and "0".
            Assert.Equal(Environment.Is64BitOperatingSystem ? "1" : "0", (string)await manager.Is64BitOperatingSystem(null));
            Assert.Equal("1", (string)await manager.IsMemoryCapacityEnough(null));
            Assert.Equal("0", (string)await manager.IsVideoDriverStateObsolete(null));
        }

        [Fact]
        public async Task IsGameExistsLooksForTheExe()
        {
            using (var g = new TestGame())
            {
                g.Init();
                Assert.Equal("1", (string)await g.Manager.IsGameExists(g.Data()));
                // game.sh is the exePath that Data sends, so deleting it flips the answer to "0".
                File.Delete(Path.Combine(g.GamePath, "game.sh"));
                Assert.Equal("0", (string)await g.Manager.IsGameExists(g.Data()));
            }
        }

        [Fact]
        public async Task GameGuardThenGameStartWithThePipeNameAndArguments()
        {
            using (var g = new TestGame())
            {
                File.Copy(Path.Combine(TestGame.Stubs, "GameGuard.exe"), Path.Combine(g.GamePath, "GameGuard.exe"));
                var ini = Path.Combine(g.GamePath, "update.ini");
                // The ini is edited before Init so that Load picks up the suffix and the start
                // argument, which then appears in the arguments the stub writes out.
                File.WriteAllText(ini, File.ReadAllText(ini).Replace("version_suffix=", "version_suffix=_cb_obt").Replace("start_arg=", "start_arg=-windowed"));
                g.Init();
                // AfterStartGame answers "0" before the game has started and "1" after.
                Assert.Equal("0", (string)await g.Manager.AfterStartGame(g.Data()));
                Assert.Equal("1", (string)await g.Manager.StartGameGuard(g.Data()));
                Assert.Equal("1", (string)await g.Manager.StartGame(g.Data(new { language = "cn", token = "tok" })));
                Assert.Equal("1", (string)await g.Manager.AfterStartGame(g.Data()));

                var args = File.ReadAllText(Path.Combine(g.GamePath, "game_args.txt")).Trim();
                // A GameGuard pipe name with a numeric suffix, then start_arg, then "-area" from
                // language and "-token" from token.
                Assert.Matches(@"^---xGameGuardPipe_\d+ -windowed -area cn -token tok$", args);
                Assert.True(File.Exists(Path.Combine(g.GamePath, "filecache.dat")));
            }
        }
    }
}
