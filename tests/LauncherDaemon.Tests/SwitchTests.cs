/*
 * Tests how game-switch requests reach launchers. The first test runs a daemon and has a game
 * session ask to switch to a game whose launcher is not connected. The daemon starts the
 * executable that an earlier subscription registered, then hands the queued request to the next
 * matching subscriber. The second test checks how the queue filters and removes requests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Chaos.LauncherDaemon.Launcher;
using Xunit;
using static Chaos.LauncherDaemon.Tests.Frames;

namespace Chaos.LauncherDaemon.Tests
{
    using Process = System.Diagnostics.Process;

    public class SwitchTests
    {
        [Fact]
        public void SwitchRequestWithoutLauncherSpawnsItAndIsDeliveredOnSubscribe()
        {
            using (var d = new RunningDaemon())
            {
                var spawned = Path.Combine(d.SettingDir, "spawned");
                var exe = Path.Combine(d.SettingDir, "launcher.sh");
                File.WriteAllText(exe, "#!/bin/sh\ntouch '" + spawned + "'\n");
                // The script must be executable before the daemon can spawn it, so this test needs
                // a Unix-like host with chmod.
                Process.Start("chmod", "+x " + exe).WaitForExit();
                using (var l = d.Connect())
                {
                    Send(l, new { type = "subscribe", sub_name = "os", game_list = new[] { "g2" }, launcher_exe = exe });
                    // Reading the reply confirms the daemon handled the subscription before the
                    // connection closes.
                    Recv(l);
                }
                // The launcher_exe path is saved to launchers.json, and the next line waits for
                // the daemon to notice the disconnect. That way no live launcher exists when the
                // switch request arrives.
                Assert.Contains(exe, File.ReadAllText(Path.Combine(d.Root, "launchers.json")));
                while (d.Host.Switches.LiveLauncherCount > 0) Thread.Sleep(50);

                using (var g = d.Game("g1", Process.GetCurrentProcess().Id, out var id))
                {
                    Send(g, new { type = "command", name = "request_switch_game", payload = new { name = "g2", sub_name = "os" } });
                    Assert.Equal("ack", (string)Recv(g)["type"]);
                    // Polls for up to 10 seconds (100 × 100 ms) for the spawned script to create
                    // its marker file.
                    for (var i = 0; i < 100 && !File.Exists(spawned); i++) Thread.Sleep(100);
                    Assert.True(File.Exists(spawned));

                    using (var l = d.Connect())
                    {
                        Send(l, new { type = "subscribe", sub_name = "os", game_list = new[] { "g2" } });
                        Assert.Equal("snapshot", (string)Recv(l)["type"]);
                        // The request was queued before this subscription, so it follows the
                        // snapshot with pending set.
                        var pending = Recv(l);
                        Assert.Equal("command", (string)pending["event_type"]);
                        Assert.Equal(id, (string)pending["session_id"]);
                        Assert.True((bool)pending["pending"]);
                        Assert.Equal("request_switch_game", (string)pending["body"]["name"]);
                        Assert.Equal("g2", (string)pending["body"]["payload"]["name"]);
                    }
                }
            }
        }

        [Fact]
        public void DrainForTakesOnlyRequestsForThatSubNameAndGameList()
        {
            var q = new SwitchQueue();
            foreach (var t in new[] { "g2/os", "g3/os", "g2/cn", "G2/OS" })
                q.Enqueue(new SwitchRequest { TargetName = t.Split('/')[0], TargetSubName = t.Split('/')[1] });

            // An empty sub name or a null game list drains nothing, and nothing is removed.
            Assert.Empty(q.DrainFor("", new[] { "g2" }));
            Assert.Empty(q.DrainFor("os", null));
            // Matching ignores case, so "Os" takes both os entries for g2 and G2 in queue order;
            // g9 matches nothing.
            var taken = q.DrainFor("Os", new[] { "G2", "g9" });
            Assert.Equal(new[] { "g2", "G2" }, taken.Select(r => r.TargetName));
            // The earlier drain removed its requests, so only g3/os and g2/cn are left to take.
            Assert.Equal(new[] { "g3/os", "g2/cn" }, q.DrainFor("os", new[] { "g3" }).Concat(q.DrainFor("cn", new[] { "g2" })).Select(r => r.TargetName + "/" + r.TargetSubName));
        }
    }
}
