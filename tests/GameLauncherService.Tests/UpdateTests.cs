/*
 * Drives the game updater end to end through UpdateManager, as the launcher UI does, using a
 * TestGame fixture that supplies a game folder, a CDN folder and recorders for requests, result
 * keys, progress reports and leftover part files. Each test calls Init first and then passes
 * requests built by Data to Manager methods such as CheckUpdate, Update, UpdateHotpatch,
 * PauseUpdate and CancelUpdate. The tests assert the string codes returned, the recorded result
 * keys, which CDN paths were fetched and the files left on disk. The timing test instead calls
 * UpdateService directly after loading the same folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Chaos.GameLauncherService.Tests
{
    /// <summary>The updater as the launcher UI drives it through UpdateManager.</summary>
    public class UpdateTests
    {
        [Fact]
        public async Task InitLoadsTheGameFolderAndWritesLSPRepair()
        {
            using (var g = new TestGame())
            {
                // Init reports "1" once the folder is loaded, and LSPRepair.bat must contain the
                // winsock reset command.
                Assert.Equal("1", g.Init());
                Assert.Contains("netsh winsock reset", File.ReadAllText(Path.Combine(g.GamePath, "LSPRepair.bat")));
                Assert.Equal("1.0.0", (string)await g.Manager.GetVersion(g.Data()));
            }
        }

        [Fact]
        public async Task GameWithoutItsExeIsNotInstalled()
        {
            using (var g = new TestGame())
            {
                // Without the executable that Init is given, the version reads as empty and the
                // check returns "1", the same code an outdated install gets.
                File.Delete(Path.Combine(g.GamePath, "game.sh"));
                g.Init();
                Assert.Equal("", (string)await g.Manager.GetVersion(g.Data()));
                Assert.Equal("1", (string)await g.Manager.CheckUpdate(g.Data(new { force = false })));
            }
        }

        [Fact]
        public async Task CheckUpdateComparesWithTheCdn()
        {
            using (var g = new TestGame())
            {
                g.Init();
                Assert.Equal("1", (string)await g.Manager.CheckUpdate(g.Data(new { force = false })));
            }
            // The update test shows 1.0.1 is the CDN version, so a game built at 1.0.1 checks as
            // up to date with "0".
            using (var g = new TestGame("1.0.1"))
            {
                g.Init();
                Assert.Equal("0", (string)await g.Manager.CheckUpdate(g.Data(new { force = false })));

                // same size and modify time: only force sees the change past the MD5 cache
                var c = Path.Combine(g.GamePath, "data/c.dat");
                var time = File.GetLastWriteTimeUtc(c);
                // Reversing C keeps its length, so only the content differs from the listed MD5.
                File.WriteAllBytes(c, TestGame.C.Reverse().ToArray());
                // Putting back the old write time leaves the cached entry looking valid, so the
                // unforced check below still returns "0".
                File.SetLastWriteTimeUtc(c, time);
                Assert.Equal("0", (string)await g.Manager.CheckUpdate(g.Data(new { force = false })));
                Assert.Equal("1", (string)await g.Manager.CheckUpdate(g.Data(new { force = true })));

                // Restoring C makes the full file list match again, so the "2" below comes only
                // from the new hotpatch list entry for h.dat.
                File.WriteAllBytes(c, TestGame.C);
                TestGame.Put(g.CdnPath, "1.0.1/hotpatch/filelist.txt", TestGame.Entry("data/h.dat", TestGame.C));
                Assert.Equal("2", (string)await g.Manager.CheckUpdate(g.Data(new { force = true })));
            }
        }

        [Fact]
        public async Task UpdatePatchesAndDownloadsToTheNewVersion()
        {
            using (var g = new TestGame())
            {
                g.Init();
                // 256 * 1024 is a limit of 262144 bytes per second, applied before the update
                // starts.
                await g.Manager.SetDownloadSpeedLimit(g.Data(new { speedLimit = 256L * 1024 }));
                Assert.Equal("1", (string)await g.Manager.Update(g.Data(new { force = false })));

                // The full sequence of result keys expected for a successful update; "3001" is the
                // last one.
                Assert.Equal(new[] { "1001", "1002", "1003", "1004", "3001" }, g.Keys);
                var progress = g.Results.Where(r => r.Result != null).Select(r => r.Result).ToList();
                Assert.NotEmpty(progress);
                // Every progress report must have a positive total and a current size no larger
                // than that total.
                Assert.All(progress, p => Assert.True(p.CurrentTheoreticalFileSize <= p.TheoreticalFileSize && p.TheoreticalFileSize > 0));
                Assert.Equal(TestGame.A2, File.ReadAllBytes(Path.Combine(g.GamePath, "data/a.dat")));
                Assert.Equal(TestGame.B, File.ReadAllBytes(Path.Combine(g.GamePath, "data/b.dat")));
                // a.dat matches the patch source, so it is patched from the xdelta and never
                // fetched whole; c.dat already matches and is not fetched at all.
                Assert.Contains("1.0.1/patch/data/a.dat.xdelta", g.Requests);
                Assert.DoesNotContain("1.0.1/files/data/a.dat", g.Requests);
                Assert.DoesNotContain("1.0.1/files/data/c.dat", g.Requests);
                // No temporary .part0, .xdelta or .new file may remain anywhere under the game
                // folder.
                Assert.DoesNotContain(Directory.GetFiles(g.GamePath, "*.*", SearchOption.AllDirectories), f => f.EndsWith(".part0") || f.EndsWith(".xdelta") || f.EndsWith(".new"));
                Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(g.GamePath, "version.txt")));
                Assert.Equal("1.0.1", (string)await g.Manager.GetVersion(g.Data()));
                Assert.Equal("0", (string)await g.Manager.CheckUpdate(g.Data(new { force = false })));
            }
        }

        [Fact]
        public async Task LocalFileThatIsNotThePatchSourceIsFetchedWhole()
        {
            using (var g = new TestGame())
            {
                // With a.dat overwritten by C, the local file is not the patch source, so key
                // "1003" is missing from the expected sequence and the whole file is downloaded.
                File.WriteAllBytes(Path.Combine(g.GamePath, "data/a.dat"), TestGame.C);
                g.Init();
                await g.Manager.Update(g.Data(new { force = false }));
                Assert.Equal(new[] { "1001", "1002", "1004", "3001" }, g.Keys);
                Assert.Contains("1.0.1/files/data/a.dat", g.Requests);
                Assert.DoesNotContain("1.0.1/patch/data/a.dat.xdelta", g.Requests);
                Assert.Equal(TestGame.A2, File.ReadAllBytes(Path.Combine(g.GamePath, "data/a.dat")));
            }
        }

        [Fact]
        public async Task FileWhoseMd5DiffersFromTheListFailsTheUpdate()
        {
            using (var g = new TestGame())
            {
                // The CDN serves C's bytes for b.dat, so they differ from the MD5 in the file
                // list.
                TestGame.Put(g.CdnPath, "1.0.1/files/data/b.dat", TestGame.C);
                g.Init();
                await g.Manager.Update(g.Data(new { force = false }));
                Assert.Contains(g.Results, r => r.CdnResourceError != null && r.CdnResourceError.Contains("MD5 mismatch") && r.CdnResourceError.Contains("b.dat"));
                // A failed verification must stop before "1004", keep no b.dat and no part file,
                // and leave the version at 1.0.0.
                Assert.DoesNotContain("1004", g.Keys);
                Assert.False(File.Exists(Path.Combine(g.GamePath, "data/b.dat")));
                Assert.Empty(g.PartFiles);
                Assert.Equal("1.0.0", (string)await g.Manager.GetVersion(g.Data()));
            }
        }

        [Fact]
        public async Task UnreachableCdnIsReported()
        {
            // With the CDN down, the check returns "0" rather than failing, and Update reports two
            // CDN errors after recording only "1001".
            using (var g = new TestGame(cdnUp: false))
            {
                g.Init();
                Assert.Equal("0", (string)await g.Manager.CheckUpdate(g.Data(new { force = false })));
                await g.Manager.Update(g.Data(new { force = false }));
                Assert.Equal(2, g.Results.Count(r => r.CdnResourceError != null));
                Assert.Equal(new[] { "1001" }, g.Keys);
            }
        }

        [Fact]
        public async Task UpdateHotpatchFetchesTheChangedHotpatchFiles()
        {
            using (var g = new TestGame("1.0.1"))
            {
                // Both list entries carry C's MD5; c.dat already holds C locally, so only h.dat
                // differs and should be fetched.
                TestGame.Put(g.CdnPath, "1.0.1/hotpatch/filelist.txt", TestGame.Entry("data/h.dat", TestGame.C) + "\n" + TestGame.Entry("data/c.dat", TestGame.C));
                TestGame.Put(g.CdnPath, "1.0.1/hotpatch/files/data/h.dat", TestGame.C);
                g.Init();
                Assert.Equal("1", (string)await g.Manager.UpdateHotpatch(g.Data()));
                Assert.Equal(TestGame.C, File.ReadAllBytes(Path.Combine(g.GamePath, "data/h.dat")));
                Assert.DoesNotContain("1.0.1/hotpatch/files/data/c.dat", g.Requests);
                Assert.Equal("0", (string)await g.Manager.CheckUpdate(g.Data(new { force = false })));
            }
        }

        [Fact]
        public async Task PausedUpdateWaitsAndResumes()
        {
            using (var g = new TestGame())
            {
                g.Init();
                // The update starts paused, so its first part file exists but stays at no more
                // than 64 KB after 1.5 seconds.
                var update = g.StartPausedUpdate();
                var part = g.PartFiles[0];
                Thread.Sleep(1500);
                Assert.False(update.IsCompleted);
                Assert.True(new FileInfo(part).Length <= 64 * 1024);
                // Sending isPause false resumes the update, which then runs to the final "3001".
                await g.Manager.PauseUpdate(g.Data(new { isPause = false }));
                await update;
                Assert.Equal("3001", g.Keys.Last());
            }
        }

        [Fact]
        public void PausedTimeIsLeftOutOfTimings()
        {
            using (var g = new TestGame())
            {
                // Calls UpdateService directly so that the pause marks fall at known points in
                // time.
                var updater = new UpdateService();
                updater.Load(g.GamePath, "game.sh");
                var start = DateTime.Now;
                updater.AddPauseStartTime();
                Thread.Sleep(400);
                updater.AddPauseEndTime();
                Thread.Sleep(100);
                var end = DateTime.Now;
                // The 400 ms pause is subtracted, leaving about the 100 ms that followed the
                // resume, within 90 to 250 ms.
                Assert.InRange(updater.GetDeltaTimeWithoutPauseTime(start, end).TotalMilliseconds, 90, 250);
                // A span after the pause ended overlaps no pause, so exactly 1 second is returned.
                Assert.Equal(TimeSpan.FromSeconds(1), updater.GetDeltaTimeWithoutPauseTime(end, end.AddSeconds(1)));
                // Moving the start one second earlier adds exactly that second, because no pause
                // lies in the added span.
                Assert.Equal(updater.GetDeltaTimeWithoutPauseTime(start, end) + TimeSpan.FromSeconds(1), updater.GetDeltaTimeWithoutPauseTime(start.AddSeconds(-1), end));
            }
        }

        [Fact]
        public async Task CancelStopsTheUpdateAndKeepsTheOldVersion()
        {
            using (var g = new TestGame())
            {
                g.Init();
                var update = g.StartPausedUpdate();
                // CancelUpdate returns "1"; the cancelled update then ends on "1005" and removes
                // its part and xdelta files.
                Assert.Equal("1", (string)await g.Manager.CancelUpdate(g.Data()));
                await update;
                Assert.Equal("1005", g.Keys.Last());
                Assert.Empty(g.PartFiles);
                Assert.Empty(Directory.GetFiles(g.GamePath, "*.xdelta", SearchOption.AllDirectories));
                Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(g.GamePath, "version.txt")));
                Assert.Equal("1.0.0", (string)await g.Manager.GetVersion(g.Data()));
            }
        }

        [Fact]
        public async Task SpeedLimitSlowsTheDownload()
        {
            using (var g = new TestGame())
            {
                // With a.dat gone, both a.dat and b.dat are fetched whole rather than patched.
                File.Delete(Path.Combine(g.GamePath, "data/a.dat"));   // a.dat and b.dat whole: 500 KB
                g.Init();
                const long limit = 250 * 1024;
                await g.Manager.SetDownloadSpeedLimit(g.Data(new { speedLimit = limit }));
                var watch = Stopwatch.StartNew();
                await g.Manager.Update(g.Data(new { force = false }));
                Assert.Equal("3001", g.Keys.Last());
                // The minimum time is (A2 + B - 64 KB) / limit with a 10% margin, about (500 - 64)
                // / 250 * 0.9 ≈ 1.57 s for 500 KB at 250 KB/s.
                Assert.True(watch.Elapsed.TotalSeconds >= (TestGame.A2.Length + TestGame.B.Length - 64 * 1024) / (double)limit * 0.9, watch.Elapsed.ToString());
            }
        }

        [Fact]
        public async Task CloseLauncherStopsTheRunningUpdateAndWritesLogAndCache()
        {
            using (var g = new TestGame())
            {
                g.Init();
                // Running the check first puts its "check update" line into the log read below.
                await g.Manager.CheckUpdate(g.Data(new { force = false }));
                var update = g.StartPausedUpdate();
                Assert.Equal("1", (string)await g.Manager.CloseLauncher(g.Data()));
                await update;
                Assert.Equal("1005", g.Keys.Last());
                Assert.True(File.Exists(Path.Combine(g.GamePath, "filecache.dat")));
                var log = Path.Combine(g.GamePath, "game_launcher_log.other");
                // The log may not yet hold the cancel line when CloseLauncher returns, so the test
                // waits for it before checking the earlier line.
                g.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("cancel update"));
                Assert.Contains("check update: local 1.0.0, cdn 1.0.1", File.ReadAllText(log));
            }
        }
    }
}
