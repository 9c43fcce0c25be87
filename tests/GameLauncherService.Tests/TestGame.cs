/*
 * Sets up the fixture for the launcher tests. Each instance gets fresh temp folders for the game
 * and the CDN and a free loopback port. A background Serve loop serves the CDN folder and records
 * every path asked for in Requests. Tests call Init, drive Manager with the ExpandoObject from
 * Data, and watch Results, Keys, Requests and PartFiles, using WaitFor for anything asynchronous.
 * Dispose closes the launcher and stops the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Chaos.GameLauncherService.Tests
{
    /// <summary>
    /// A game folder with version 1.0.0 installed, and a CDN on 127.0.0.1 (HttpListener over a temp
    /// folder) holding 1.0.1: data/a.dat changed (with an xdelta3 patch), data/b.dat new, data/c.dat kept.
    /// The UI's side: an UpdateManager called with Edge.js-like data, a jsFunction recording what it gets.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        /// <summary>
        /// Seeded Random makes each file's bytes the same on every run: A1 is 200 KiB, B 300 KiB
        /// and C 1,000 bytes.
        /// </summary>
        public static readonly byte[] A1 = Bytes(1, 200 * 1024), B = Bytes(2, 300 * 1024), C = Bytes(3, 1000);
        /// <summary>
        /// Inverts the bytes at indices 5001 to 5199, so A2 differs from A1 in 199 bytes and the
        /// xdelta3 patch stays small.
        /// </summary>
        public static readonly byte[] A2 = A1.Select((b, i) => i > 5000 && i < 5200 ? (byte)~b : b).ToArray();
        public static readonly string Stubs = FindStubs();

        public readonly string GamePath = Temp(), CdnPath = Temp();
        public readonly string Name = "game_" + Guid.NewGuid().ToString("N");
        public readonly ConcurrentQueue<InformationResult> Results = new ConcurrentQueue<InformationResult>();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly UpdateManager Manager = new UpdateManager();
        public readonly string CdnUrl;
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// With cdnUp false the listener never starts, so every CDN request fails to connect.
        /// </summary>
        public TestGame(string installedVersion = "1.0.0", bool cdnUp = true)
        {
            var port = FreePort();
            // The trailing slash is needed for the listener prefix; Load trims it from the cdn
            // setting.
            CdnUrl = "http://127.0.0.1:" + port + "/";
            if (cdnUp)
            {
                _listener.Prefixes.Add(CdnUrl);
                _listener.Start();
                Task.Run(Serve);
            }
            // The old data/a.dat is put on the CDN only as the source for encoding the patch.
            var a1Path = Put(CdnPath, "1.0.0/files/data/a.dat", A1);
            var a2Path = Put(CdnPath, "1.0.1/files/data/a.dat", A2);
            Put(CdnPath, "1.0.1/files/data/b.dat", B);
            Put(CdnPath, "1.0.1/files/data/c.dat", C);
            var patch = Path.Combine(CdnPath, "1.0.1/patch/data/a.dat.xdelta");
            Directory.CreateDirectory(Path.GetDirectoryName(patch));
            // Encodes A1 to A2 with xdelta3 and waits, so the patch size is known for the file
            // list.
            Process.Start(new ProcessStartInfo("xdelta3", $"-e -f -s \"{a1Path}\" \"{a2Path}\" \"{patch}\"") { UseShellExecute = false }).WaitForExit();
            Put(CdnPath, "version.txt", "1.0.1\nsecond release");
            // data/a.dat gets the five-field form with A1's hash as from_md5, while b and c get
            // plain entries.
            Put(CdnPath, "1.0.1/filelist.txt", $"data/a.dat|{Md5(A2)}|{A2.Length}|{Md5(A1)}|{new FileInfo(patch).Length}\n{Entry("data/b.dat", B)}\n{Entry("data/c.dat", C)}\n");

            var ini = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.ini"));
            // Copies the update.ini template from the test output folder and points its cdn line
            // at this instance's CdnUrl.
            Put(GamePath, "update.ini", ini.Replace("cdn=http://127.0.0.1:8080/", "cdn=" + CdnUrl));
            Put(GamePath, "version.txt", installedVersion);
            File.Copy(Path.Combine(Stubs, "game.sh"), Path.Combine(GamePath, "game.sh"));
            // At 1.0.0 the folder has A1 and C but no b.dat, so an update patches a, downloads b
            // in full and skips c. At any other version, every file already matches.
            Put(GamePath, "data/a.dat", installedVersion == "1.0.0" ? A1 : A2);
            Put(GamePath, "data/c.dat", C);
            if (installedVersion != "1.0.0") Put(GamePath, "data/b.dat", B);
        }

        /// <summary>The Edge.js call's data: the game, the UI callback, and the call's own fields.</summary>
        public ExpandoObject Data(object fields = null)
        {
            IDictionary<string, object> data = new ExpandoObject();
            data["gameName"] = Name;
            data["gamePath"] = GamePath;
            data["exePath"] = "game.sh";
            // Every result the manager passes to the UI callback is queued for the test to
            // inspect.
            data["jsFunction"] = (Func<object, Task<object>>)(result => { Results.Enqueue((InformationResult)result); return Task.FromResult<object>(null); });
            if (fields != null)
                foreach (var p in fields.GetType().GetProperties()) data[p.Name] = p.GetValue(fields);
            return (ExpandoObject)data;
        }

        public string Init() => (string)Manager.Init(Data()).Result;

        /// <summary>
        /// Takes the first non-null of the description, error and UI keys of each result, and drops
        /// results with none.
        /// </summary>
        public IEnumerable<string> Keys => Results.Select(r => r.DescriptionKey ?? r.ErrorKey ?? r.UIKey).Where(k => k != null);

        public void WaitFor(Func<bool> condition, int ms = 15000)
        {
            // Polls every 50 ms; with the default 15,000 ms it gives up after about 300 polls with
            // a TimeoutException.
            for (var waited = 0; !condition(); waited += 50)
            {
                if (waited > ms) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        /// <summary>Pauses, starts Update and returns it once its first file is being fetched.</summary>
        public Task<dynamic> StartPausedUpdate()
        {
            // Pausing first keeps the first file's download stalled, so its .part0 file stays on
            // disk long enough for WaitFor to see it.
            Manager.PauseUpdate(Data(new { isPause = true })).Wait();
            var update = Manager.Update(Data(new { force = false }));
            WaitFor(() => PartFiles.Length > 0);
            return update;
        }

        public string[] PartFiles => Directory.GetFiles(GamePath, "*.part0", SearchOption.AllDirectories);

        public static string Md5(byte[] data) => string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(data).Select(b => b.ToString("x2")));
        public static string Entry(string path, byte[] data) => path + "|" + Md5(data) + "|" + data.Length;

        public static string Put(string root, string path, object content)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            if (content is string text) File.WriteAllText(full, text);
            else File.WriteAllBytes(full, (byte[])content);
            return full;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                // The URL path is unescaped and its leading '/' removed, so it maps straight onto
                // a file under CdnPath.
                var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                Requests.Enqueue(path);
                var file = Path.Combine(CdnPath, path);
                try
                {
                    if (File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        ctx.Response.ContentLength64 = bytes.Length;
                        await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    }
                    else ctx.Response.StatusCode = 404;
                    // A missing file is answered with 404 and an empty body.
                    ctx.Response.Close();
                }
                catch { /* client went away */ }
            }
        }

        private static byte[] Bytes(int seed, int length)
        {
            var bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, which is read and released for
            // HttpListener to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string Temp()
        {
            var dir = Path.Combine(Path.GetTempPath(), "gls_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string FindStubs()
        {
            // Walks up from the test output folder until a directory containing "stubs" is found.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }

        public void Dispose()
        {
            // Errors from CloseLauncher are swallowed so the listener is still stopped.
            try { Manager.CloseLauncher(Data()).Wait(); } catch { }
            if (_listener.IsListening) _listener.Stop();
        }
    }
}
