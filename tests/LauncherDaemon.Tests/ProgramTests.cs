/*
 * Checks the daemon's command line and logging. Some tests run LauncherDaemon.exe under mono and
 * inspect its exit code, stderr and log file. The others call DaemonOptions.TryParse and DaemonLog
 * directly.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Chaos.LauncherDaemon.Logging;
using Xunit;

namespace Chaos.LauncherDaemon.Tests
{
    using Process = System.Diagnostics.Process;

    /// <summary>The daemon as its users start it: LauncherDaemon.exe under mono.</summary>
    public class ProgramTests
    {
        private static Process StartExe(string args)
        {
            var exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "LauncherDaemon.exe");
            // The exe path is quoted in case it contains spaces, and stderr is redirected so tests
            // can read error messages.
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardError = true });
        }

        [Fact]
        public void MissingEnvPrintsErrorAndUsageAndExits2()
        {
            using (var p = StartExe("--settingDir=/tmp/x"))
            {
                // Stderr is read to its end before waiting for exit, because a full, unread pipe
                // could keep the process from exiting.
                var err = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(2, p.ExitCode);
                Assert.Contains("--env is required", err);
                Assert.Contains("Usage:", err);
            }
        }

        [Theory]
        [InlineData("unexpected positional arg", "qa")]
        [InlineData("expected --key=value form", "--env")]
        [InlineData("unknown option: port", "--port=1")]
        [InlineData("idle-timeout-sec must be >= 10", "--idle-timeout-sec=9")]
        [InlineData("idle-timeout-sec must be >= 10", "--idle-timeout-sec=ten")]
        [InlineData("--settingDir is required", "--variant=x")]
        public void BadOptionsAreRefused(string error, string arg)
        {
            // Each bad argument follows a valid --env, so the error tested comes from that
            // argument alone; a failed parse also returns null options.
            Assert.False(DaemonOptions.TryParse(new[] { "--env=qa", arg }, out var opts, out var err));
            Assert.Null(opts);
            Assert.StartsWith(error, err);
        }

        [Fact]
        public void OptionsAreParsed()
        {
            // Surrounding quotes are stripped from settingDir, 10 is the lowest idle timeout
            // accepted, and the pipe name is the base name, a dot and the env.
            Assert.True(DaemonOptions.TryParse(new[] { "--env=qa", "--settingDir=\"/tmp/l\"", "--idle-timeout-sec=10", "--log-level=debug" }, out var o, out _));
            Assert.Equal("/tmp/l", o.SettingDir);
            Assert.Equal(10, o.IdleTimeoutSeconds);
            Assert.Equal("BmLauncherDaemon.qa", o.PipeName);
        }

        [Fact]
        public void IdleDaemonShutsDownCleanly()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ld_idle_" + System.Guid.NewGuid().ToString("N"));
            var env = "idle" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var p = StartExe("--env=" + env + " --settingDir=" + dir + " --idle-timeout-sec=10"))
            {
                using (var g = new NamedPipeClientStream(".", DaemonOptions.PipeBaseName + "." + env))
                {
                    // A game connects, says hello, gets a welcome and says bye; the idle timeout
                    // starts only after that.
                    g.Connect(15000);
                    Frames.Send(g, new { type = "hello", name = "g1", pid = Process.GetCurrentProcess().Id });
                    Assert.Equal("welcome", (string)Frames.Recv(g)["type"]);
                    Frames.Send(g, new { type = "bye" });
                }
                // The idle timeout is 10 seconds, so the process is given up to 40 seconds to exit
                // with code 0.
                Assert.True(p.WaitForExit(40000));
                Assert.Equal(0, p.ExitCode);
            }
            // The log is found by a recursive search, since it lies below settingDir under the
            // env's folder.
            var log = File.ReadAllText(Directory.GetFiles(dir, "daemon.log", SearchOption.AllDirectories)[0]);
            Assert.Contains("idle timeout reached", log);
            Assert.Contains("daemon stopped.", log);
            // With no --log-level given, debug lines are left out of the log.
            Assert.DoesNotContain("[DEBUG]", log);
        }

        [Fact]
        public void LogHonoursLevelAndRollsPast10MB()
        {
            var path = Path.Combine(Path.GetTempPath(), "ld_log_" + System.Guid.NewGuid().ToString("N"), "daemon.log");
            DaemonLog.Init(path, "info");
            DaemonLog.Debug("hidden line");
            DaemonLog.Info("shown line");
            // Calling Init again on the same path changes the level and appends, so earlier lines
            // stay in the file.
            DaemonLog.Init(path, "debug");
            DaemonLog.Debug("debug line");
            var text = File.ReadAllText(path);
            Assert.DoesNotContain("hidden line", text);
            Assert.Contains("[INFO] shown line", text);
            Assert.Contains("[DEBUG] debug line", text);

            // Growing the file to exactly 10 MB makes the next write move it to daemon.log.1 and
            // start a new file.
            using (var f = File.OpenWrite(path)) f.SetLength(10 * 1024 * 1024);
            DaemonLog.Info("after roll");
            Assert.Equal(10 * 1024 * 1024, new FileInfo(path + ".1").Length);
            Assert.Contains("after roll", File.ReadAllText(path));
        }
    }
}
