/*
 * Starts a real DaemonHost inside the test process and gives tests helpers to talk to it over its
 * named pipe. RunningDaemon gives each instance a random env and temp settingDir, so the pipe name
 * and files differ between tests. Its constructor creates the daemon root before the host starts,
 * so a test can seed files there. Frames wraps FrameCodec with blocking calls and time limits, and
 * reads the daemon's ndjson files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Chaos.LauncherDaemon.Ipc;
using Newtonsoft.Json.Linq;

namespace Chaos.LauncherDaemon.Tests
{
    /// <summary>A DaemonHost on its own env and temp settingDir, reached over a real pipe.</summary>
    internal sealed class RunningDaemon : IDisposable
    {
        /// <summary>
        /// "t" plus 8 hex characters; the env becomes part of the pipe name, so parallel daemons do
        /// not collide.
        /// </summary>
        public readonly string Env = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string SettingDir = Path.Combine(Path.GetTempPath(), "ld_" + Guid.NewGuid().ToString("N"));
        public readonly DaemonHost Host;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Task _run;

        public RunningDaemon(Action<string> prepareRoot = null)
        {
            // The root is created and seeded before RunAsync, so the daemon finds the seeded files
            // at startup.
            Directory.CreateDirectory(Root);
            prepareRoot?.Invoke(Root);
            // The parse result is not checked; these two options are the ones the option tests
            // accept.
            DaemonOptions.TryParse(new[] { "--env=" + Env, "--settingDir=" + SettingDir }, out var opts, out _);
            Host = new DaemonHost(opts);
            _run = Host.RunAsync(_cts.Token);
        }

        public string Root => Paths.DaemonRoot(SettingDir, Env);

        public NamedPipeClientStream Connect()
        {
            var c = new NamedPipeClientStream(".", DaemonOptions.PipeBaseName + "." + Env, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits up to 5 seconds for the daemon's pipe server to be listening.
            c.Connect(5000);
            return c;
        }

        /// <summary>Connects as a game and says hello; returns the welcome's session id.</summary>
        public NamedPipeClientStream Game(string name, int pid, out string sessionId)
        {
            var g = Connect();
            Frames.Send(g, new { type = "hello", name, sub_name = "cn", pid, game_ver = "1.0", extras = new { k = 1 } });
            // The reply to hello is read as the welcome, and its session_id is returned to the
            // caller.
            sessionId = (string)Frames.Recv(g)["session_id"];
            return g;
        }

        public void Dispose()
        {
            // Cancelling the token stops RunAsync, and Dispose waits up to 10 seconds for it to
            // finish.
            _cts.Cancel();
            _run.Wait(10000);
        }
    }

    internal static class Frames
    {
        public static void Send(Stream s, object msg)
            => FrameCodec.WriteJsonAsync(s, JObject.FromObject(msg).ToString(), CancellationToken.None).Wait();

        /// <summary>Next frame as JSON, null once the daemon closed the connection.</summary>
        public static JObject Recv(Stream s)
        {
            var read = FrameCodec.ReadFrameAsync(s, CancellationToken.None);
            // A missing frame throws TimeoutException after 10 seconds instead of hanging the
            // test.
            if (!read.Wait(10000)) throw new TimeoutException("no frame from daemon");
            return read.Result == null ? null : JObject.Parse(FrameCodec.DecodeUtf8(read.Result));
        }

        public static JObject RecvEvent(Stream s, string eventType)
        {
            // Skips frames whose event_type differs, and returns null if the connection closes
            // first.
            for (var f = Recv(s); f != null; f = Recv(s))
                if ((string)f["event_type"] == eventType) return f;
            return null;
        }

        public static List<JObject> ReadNdjson(string path)
        {
            // FileShare.ReadWrite lets the file be read while the daemon may still hold it open
            // for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
                return sr.ReadToEnd().Split('\n').Where(l => l.Trim().Length > 0).Select(JObject.Parse).ToList();
        }
    }
}
