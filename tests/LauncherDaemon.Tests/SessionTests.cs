/*
 * Tests the daemon's pipe protocol with the in-process RunningDaemon: game sessions, launcher
 * subscriptions and the FrameCodec framing. Games connect with hello and get an ack for each later
 * message. A launcher sends subscribe and gets a snapshot, then replayed events after its cursor,
 * then live events. The daemon writes per-session and index ndjson files, and the tests read them
 * back. The final test seeds the index before startup to check that sessions left open by dead
 * processes are closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Chaos.LauncherDaemon.Ipc;
using Chaos.LauncherDaemon.Launcher;
using Newtonsoft.Json.Linq;
using Xunit;
using static Chaos.LauncherDaemon.Tests.Frames;

namespace Chaos.LauncherDaemon.Tests
{
    using Process = System.Diagnostics.Process;

    public class SessionTests
    {
        /// <summary>
        /// The test process's own pid is used as the game's pid, so the daemon sees a live process
        /// for the session.
        /// </summary>
        private static readonly int Self = Process.GetCurrentProcess().Id;

        [Fact]
        public void GameSessionIsAckedAndRecorded()
        {
            string id;
            using (var d = new RunningDaemon())
            {
                using (var g = d.Game("g1", Self, out id))
                {
                    var seq = 1;
                    foreach (var type in new[] { "state", "command", "custom" })
                    {
                        Send(g, new { type, name = "n" + seq, state = "lobby" });
                        var ack = Recv(g);
                        Assert.Equal("ack", (string)ack["type"]);
                        // Each message after hello is acked with its sequence number, starting at
                        // 1.
                        Assert.Equal(seq++, (long)ack["seq"]);
                    }
                    Send(g, new { type = "bye", reason = "quit" });
                    // After bye, the daemon closes the connection, so the next read is null.
                    Assert.Null(Recv(g));
                }
                var file = Directory.GetFiles(Path.Combine(d.Root, "sessions"), id + ".ndjson", SearchOption.AllDirectories).Single();
                var lines = ReadNdjson(file);
                Assert.Equal(new[] { "session_open", "state", "command", "custom", "session_close" },
                             lines.Select(l => (string)(l["meta_type"] ?? l["type"])));
                Assert.Equal(1, (int)lines[0]["extras"]["k"]);
                Assert.Equal("bye:quit", (string)lines[4]["exit_reason"]);
                Assert.Equal(new[] { "session_open", "event", "event", "event", "session_close" },
                             ReadNdjson(Path.Combine(d.Root, "index.ndjson")).Select(l => (string)l["kind"]));
            }
        }

        [Fact]
        public void BadFirstFramesGetErrorsAndOversizedFramesEndTheConnection()
        {
            using (var d = new RunningDaemon())
            {
                // The bad first frames are invalid JSON, a frame that is not hello, and hello
                // without pid or without name; each gets an error reply.
                foreach (var bad in new[] { "not json", "{\"type\":\"ping\"}", "{\"type\":\"hello\",\"name\":\"g\"}", "{\"type\":\"hello\",\"pid\":5}" })
                    using (var c = d.Connect())
                    {
                        FrameCodec.WriteJsonAsync(c, bad, CancellationToken.None).Wait();
                        Assert.Equal("error", (string)Recv(c)["type"]);
                    }
                using (var c = d.Connect())
                {
                    // Only a 4-byte length prefix one byte over the limit is sent; the daemon
                    // closes the connection without reading a body.
                    c.Write(BitConverter.GetBytes(FrameCodec.MaxFrameBytes + 1), 0, 4);
                    Assert.Null(Recv(c));
                }
                // None of these rejected connections may be counted as a live launcher.
                Assert.Equal(0, d.Host.Switches.LiveLauncherCount);
            }
        }

        [Fact]
        public void FrameCodecEnforcesItsLimits()
        {
            // An empty stream gives null, the same as a closed connection.
            Assert.Null(FrameCodec.ReadFrameAsync(new MemoryStream(), CancellationToken.None).Result);
            // The header announces 5 bytes but only one follows, so reading ends in
            // EndOfStreamException.
            var truncated = new MemoryStream(new byte[] { 5, 0, 0, 0, (byte)'{' });
            Assert.IsType<EndOfStreamException>(Record.Exception(() => FrameCodec.ReadFrameAsync(truncated, CancellationToken.None).Wait()).InnerException);
            var tooBig = new byte[FrameCodec.MaxFrameBytes + 1];
            Assert.IsType<InvalidDataException>(Record.Exception(() => FrameCodec.WriteFrameAsync(new MemoryStream(), tooBig, CancellationToken.None).Wait()).InnerException);
            var ok = new MemoryStream();
            FrameCodec.WriteJsonAsync(ok, "{\"a\":\"é\"}", CancellationToken.None).Wait();
            // The JSON is 9 characters, but é takes 2 UTF-8 bytes, so the little-endian length
            // prefix reads 10.
            Assert.Equal(new byte[] { 10, 0, 0, 0 }, ok.ToArray().Take(4));
            ok.Position = 0;
            Assert.Equal("{\"a\":\"é\"}", FrameCodec.DecodeUtf8(FrameCodec.ReadFrameAsync(ok, CancellationToken.None).Result));
        }

        [Fact]
        public void LauncherGetsSnapshotReplayAndLiveEvents()
        {
            using (var d = new RunningDaemon())
            using (var g1 = d.Game("g1", Self, out var id1))
            {
                Send(g1, new { type = "state", name = "s", state = "lobby" });
                // Waiting for the ack ensures the state event is recorded before the launcher
                // subscribes.
                Recv(g1);
                using (var l = d.Connect())
                {
                    Send(l, new { type = "subscribe", cursor = 0 });
                    var snap = Recv(l);
                    Assert.Equal("snapshot", (string)snap["type"]);
                    // Cursor 0 asks for everything, so the snapshot is followed by the replayed
                    // state event.
                    Assert.True((long)snap["cursor"] > 0);
                    var active = (JObject)snap["active_sessions"].Single();
                    Assert.Equal(id1, (string)active["session_id"]);
                    Assert.Equal("lobby", (string)active["state"]);
                    var replayed = Recv(l);
                    Assert.Equal("state", (string)replayed["event_type"]);
                    Assert.Equal("lobby", (string)replayed["body"]["state"]);

                    using (var g2 = d.Game("g2", Self, out var id2))
                    {
                        // Events from a game that connects after the subscription arrive live, in
                        // the order they happen.
                        Assert.Equal(id2, (string)RecvEvent(l, "session_open")["session_id"]);
                        Send(g2, new { type = "custom", name = "c" });
                        Assert.Equal("c", (string)RecvEvent(l, "custom")["body"]["name"]);
                        Send(g2, new { type = "bye" });
                        Assert.Equal("bye", (string)RecvEvent(l, "session_close")["body"]["exit_reason"]);
                    }
                }
            }
        }

        [Fact]
        public void ReplayStartsAtTheGivenCursor()
        {
            using (var d = new RunningDaemon())
            using (var g = d.Game("g1", Self, out _))
            {
                long cursor;
                using (var l = d.Connect())
                {
                    // Without a cursor, nothing is replayed; the launcher only sees events that
                    // happen after it subscribes.
                    Send(l, new { type = "subscribe" });
                    Recv(l);
                    foreach (var n in new[] { "a", "b", "c" }) { Send(g, new { type = "custom", name = n }); Recv(g); }
                    cursor = (long)RecvEvent(l, "custom")["cursor"];   // just after "a"
                }
                using (var l = d.Connect())
                {
                    Send(l, new { type = "subscribe", cursor });
                    Recv(l);
                    // Subscribing with that cursor replays only the later events b and c, then
                    // switches to live delivery.
                    Assert.Equal("b", (string)Recv(l)["body"]["name"]);
                    Assert.Equal("c", (string)Recv(l)["body"]["name"]);
                    Send(g, new { type = "custom", name = "live" });
                    Assert.Equal("live", (string)Recv(l)["body"]["name"]);
                }
            }
        }

        [Fact]
        public void EventsEmittedWhilePendingRequestsAreSentFollowThem()
        {
            using (var d = new RunningDaemon())
            using (var g = d.Game("g1", Self, out _))
            {
                var pad = new string('x', 60000);   // eight of these fill the pipe: delivery waits for the launcher to read
                for (var i = 0; i < 8; i++)
                {
                    // Each request_switch_game command names g2 and os, so it becomes pending for
                    // a launcher that subscribes with that sub_name and game list.
                    Send(g, new { type = "command", name = "request_switch_game", payload = new { name = "g2", sub_name = "os", pad } });
                    Recv(g);
                }
                using (var l = d.Connect())
                {
                    Send(l, new { type = "subscribe", sub_name = "os", game_list = new[] { "g2" } });
                    Assert.Equal("snapshot", (string)Recv(l)["type"]);
                    Send(g, new { type = "custom", name = "during" });
                    Recv(g);
                    // The eight pending requests come first with pending set, and "during",
                    // emitted while they were being sent, follows them.
                    for (var i = 0; i < 8; i++) Assert.True((bool)Recv(l)["pending"]);
                    Assert.Equal("during", (string)Recv(l)["body"]["name"]);
                }
            }
        }

        [Theory]
        [InlineData(false, "crashed")]
        [InlineData(true, "game_exited")]
        public void ProcessExitClosesTheSession(bool stillConnected, string reason)
        {
            using (var d = new RunningDaemon())
            using (var l = d.Connect())
            {
                Send(l, new { type = "subscribe" });
                Recv(l);
                var game = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false });
                var g = d.Game("g1", game.Id, out var id);
                // Disposing the pipe before the process exits is expected to close the session as
                // "crashed", while a still-connected game whose process ends gives "game_exited".
                if (!stillConnected) g.Dispose();
                var close = RecvEvent(l, "session_close");
                Assert.Equal(id, (string)close["session_id"]);
                Assert.Equal(reason, (string)close["body"]["exit_reason"]);
                g.Dispose();
            }
        }

        [Fact]
        public void StartupClosesDanglingSessionsWhoseProcessIsGone()
        {
            // "dead" points at a process that has already exited, "alive" at a running one with
            // its real start time, and "done" already has a close line.
            var dead = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            dead.WaitForExit();
            var alive = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            var started = DateTime.UtcNow.AddMinutes(-5);
            try
            {
                string root;
                using (var d = new RunningDaemon(r => File.WriteAllLines(Path.Combine(r, "index.ndjson"), new[]
                {
                    Open("dead", dead.Id, started), Open("alive", alive.Id, alive.StartTime.ToUniversalTime()),
                    Open("done", dead.Id, started), "{\"kind\":\"session_close\",\"session_id\":\"done\"}",
                })))
                    root = d.Root;
                // Skipping the four seeded lines, startup must add exactly one close, for "dead",
                // with reason "crashed".
                var closes = ReadNdjson(Path.Combine(root, "index.ndjson")).Skip(4).Where(l => (string)l["kind"] == "session_close").ToList();
                Assert.Equal("dead", (string)closes.Single()["session_id"]);
                Assert.Equal("crashed", (string)closes.Single()["exit_reason"]);
                // The session file path is rebuilt from the directory two levels above Root and
                // from Root's own folder name.
                var file = ReadNdjson(Paths.SessionFilePath(Path.GetDirectoryName(Path.GetDirectoryName(root)), Path.GetFileName(root), started, "dead"));
                Assert.Equal("crashed", (string)file.Single()["exit_reason"]);
            }
            finally { alive.Kill(); }
        }

        private static string Open(string id, int pid, DateTime startedAt)
            => new JObject { ["kind"] = "session_open", ["session_id"] = id, ["name"] = "g", ["pid"] = pid, ["started_at"] = startedAt.ToString("o") }.ToString(Newtonsoft.Json.Formatting.None);
    }
}
