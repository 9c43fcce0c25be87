/*
 * Runs one daemon instance. RunAsync builds the index writer, session registry, launcher registry
 * and switch queue, closes sessions an earlier run left open, then serves pipe connections until
 * the token is cancelled. Each connection gets a PipeConnection that shares those same objects.
 * The connection counter and last-activity time it updates drive an idle monitor, which cancels
 * the run through Program once nothing has been active for the configured timeout. On the way out,
 * sessions still open are closed with reason daemon_shutdown and the index is disposed. Launchers
 * and Switches stay null until RunAsync has started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Chaos.LauncherDaemon.Ipc;
using Chaos.LauncherDaemon.Launcher;
using Chaos.LauncherDaemon.Logging;
using Chaos.LauncherDaemon.Process;
using Chaos.LauncherDaemon.Sessions;
using Newtonsoft.Json.Linq;

namespace Chaos.LauncherDaemon
{
    /// <summary>
    /// 主 daemon 协调者：管道监听 + 会话注册表 + 跨 session 投递队列 + 空闲超时即退出。
    /// </summary>
    internal sealed class DaemonHost : IDisposable
    {
        /// <summary>
        /// Version string handed to every PipeConnection this host creates.
        /// </summary>
        public const string ServerVersion = "1.0.0";

        private readonly DaemonOptions _opts;
        private readonly string _pipeName;
        private IndexWriter _index;
        private SessionRegistry _registry;
        private LauncherRegistry _launchers;
        private SwitchQueue _switches;
        private PipeServer _server;

        public LauncherRegistry Launchers => _launchers;
        public SwitchQueue Switches => _switches;

        // ----- main loop -----

        private int _activeConnections;
        /// <summary>
        /// Starts at construction time, so the idle clock runs from daemon creation even if no
        /// client ever connects. Connection handlers and the monitor write it without a lock.
        /// </summary>
        private DateTime _lastConnectionActivityUtc = DateTime.UtcNow;

        public DaemonHost(DaemonOptions opts)
        {
            _opts = opts;
            _pipeName = opts.PipeName;
        }

        public async Task RunAsync(CancellationToken ct)
        {
            var env = _opts.Env;
            // EnsureDirectory creates the parent of the path it is given, so these two calls both
            // create the per-env daemon root.
            Paths.EnsureDirectory(Paths.LogPath(_opts.SettingDir, env));
            Paths.EnsureDirectory(Paths.IndexPath(_opts.SettingDir, env));
            // The "/.keep" suffix is needed because EnsureDirectory creates only the parent
            // folder, which here is sessions itself.
            Paths.EnsureDirectory(Paths.SessionsRoot(_opts.SettingDir, env) + "/.keep");  // 触发 sessions/ 目录创建
            _index    = new IndexWriter(Paths.IndexPath(_opts.SettingDir, env));
            _registry = new SessionRegistry(_opts.SettingDir, env, _index);
            _launchers = new LauncherRegistry(Path.Combine(Paths.DaemonRoot(_opts.SettingDir, env), "launchers.json"));
            _switches = new SwitchQueue();

            DaemonLog.Info($"daemon starting: pipe={_pipeName} env={env} settingDir={_opts.SettingDir} idle={_opts.IdleTimeoutSeconds}s");

            // 冷启动 reconcile：把上次 daemon 遗留未关闭的 session 作为 crashed 关闭
            ReconcileOnStartup();

            // The server calls this handler once per accepted client, passing the pipe and the
            // server's token.
            _server = new PipeServer(_pipeName, (pipe, innerCt) => HandleConnectionAsync(pipe, innerCt));

            // The monitor starts before listening and is awaited only in finally. The token here
            // is Program's shared one, so the monitor's RequestShutdown call ends ListenAsync.
            var idleTask = MonitorIdleAsync(ct);
            try
            {
                await _server.ListenAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // The monitor's exceptions are swallowed so the cleanup below still runs.
                try { await idleTask.ConfigureAwait(false); } catch { }
                // Sessions are closed while the index writer is still open, because the registry
                // was built with that writer.
                _registry.CloseAll("daemon_shutdown");
                _index.Dispose();
                DaemonLog.Info("daemon stopped.");
            }
        }

        private async Task HandleConnectionAsync(NamedPipeServerStream pipe, CancellationToken ct)
        {
            // The counter rises before the handler runs and falls in finally, so the monitor
            // counts the connection for its whole life even if HandleAsync throws.
            Interlocked.Increment(ref _activeConnections);
            _lastConnectionActivityUtc = DateTime.UtcNow;
            try
            {
                var conn = new PipeConnection(pipe, _registry, _index, _launchers, _switches, ServerVersion);
                await conn.HandleAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Decrement(ref _activeConnections);
                _lastConnectionActivityUtc = DateTime.UtcNow;
            }
        }

        // ----- startup reconcile -----

        private void ReconcileOnStartup()
        {
            // 读 index.ndjson 的最后状态：找出仍"打开"的 session（session_open 出现但无对应 session_close）
            var lastSeenOpen = new Dictionary<string, JObject>();
            // The index is replayed in order: session_open adds an id, a later session_close
            // removes it, and events record the last seq per id. For example, open A, event A seq
            // 5, close A, open B, event B seq 2 leaves only B dangling, with LastSeq 2. Entries
            // without a session_id are skipped.
            var lastSeq = new Dictionary<string, long>();
            foreach (var obj in _index.ReadAll())
            {
                string kind = (string)obj["kind"];
                string id = (string)obj["session_id"];
                if (string.IsNullOrEmpty(id)) continue;

                if (kind == "session_open") lastSeenOpen[id] = obj;
                else if (kind == "session_close") lastSeenOpen.Remove(id);
                else if (kind == "event" && obj["seq"] != null) lastSeq[id] = (long)obj["seq"];
            }
            if (lastSeenOpen.Count == 0)
            {
                DaemonLog.Info("reconcile: no dangling sessions");
                return;
            }

            // 对每个 dangling session：进程已不在则关闭为 crashed
            DaemonLog.Info($"reconcile: {lastSeenOpen.Count} dangling sessions from previous run");
            foreach (var kv in lastSeenOpen)
            {
                var openObj = kv.Value;
                string sessionId = kv.Key;
                // These defaults remain if a field is missing or unreadable: the start time falls
                // back to now and the pid to 0.
                DateTime startedAt = DateTime.UtcNow;
                int pid = 0;
                string name = null, gameVer = null, subName = null;
                try
                {
                    // The parsed time is converted back to UTC before it is used for the liveness
                    // check and the date bucket.
                    if (openObj["started_at"] != null) startedAt = DateTime.Parse((string)openObj["started_at"]).ToUniversalTime();
                    if (openObj["pid"] != null) pid = (int)openObj["pid"];
                    name = (string)openObj["name"];
                    gameVer = (string)openObj["game_ver"];
                    subName = (string)openObj["sub_name"];
                }
                catch { /* ignore */ }

                // A pid of 0 skips the liveness check, so a session with no recorded pid is always
                // closed as crashed. A live process leaves its session open in the index, with
                // nothing written here.
                if (pid > 0 && ProcessWatcher.IsAlive(pid, startedAt))
                {
                    // 进程仍存活，暂不关闭该 session。
                    DaemonLog.Info($"reconcile: pid {pid} still alive, deferring close for session {sessionId}");
                    continue;
                }

                // LastSeq comes from the last event seen for this id, or 0 if it had none.
                var sess = new Session
                {
                    SessionId   = sessionId,
                    Name        = name,
                    SubName     = subName,
                    Pid         = pid,
                    GameVer     = gameVer,
                    StartedAtUtc = startedAt,
                    EndedAtUtc  = DateTime.UtcNow,
                    ExitReason  = "crashed",
                    LastSeq     = lastSeq.TryGetValue(sessionId, out var seq) ? seq : 0
                };

                // 尝试把 meta close 追加到 session file，失败只记日志
                try
                {
                    // The date bucket comes from startedAt, so with the fallback start time the
                    // close goes to today's bucket.
                    string sessionPath = Paths.SessionFilePath(_opts.SettingDir, _opts.Env, startedAt, sessionId);
                    using (var f = new SessionFile(sessionPath))
                    {
                        f.WriteMetaClose(sess, "crashed");
                    }
                }
                catch (Exception ex) { DaemonLog.Warn($"reconcile: couldn't append meta close to session file {sessionId}: {ex.Message}"); }

                // The index close is written even when the file append failed, so the next startup
                // does not see this session as dangling.
                _index.WriteSessionClose(sess);
                DaemonLog.Info($"reconcile: closed dangling session {sessionId} as crashed");
            }
        }

        // ----- idle monitor -----

        /// <summary>
        /// 退出条件：活跃管道连接数为 0 且活跃 game session 数为 0，
        /// 并且持续 ≥ IdleTimeoutSeconds。每 5 秒检查一次。
        /// </summary>
        private async Task MonitorIdleAsync(CancellationToken ct)
        {
            // Checks run every 5 seconds, so with a 600-second timeout shutdown begins between 600
            // and 605 seconds after the last activity.
            TimeSpan idleSpan = TimeSpan.FromSeconds(_opts.IdleTimeoutSeconds);
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(5000, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                // 活跃就刷新 "活跃时间"
                if (_activeConnections > 0 || _registry.ActiveCount > 0)
                {
                    _lastConnectionActivityUtc = DateTime.UtcNow;
                    continue;
                }

                var idle = DateTime.UtcNow - _lastConnectionActivityUtc;
                if (idle < idleSpan) continue;

                DaemonLog.Info($"idle timeout reached ({idle.TotalSeconds:F0}s), shutting down");
                // 触发优雅关闭
                try { Program.RequestShutdown(); } catch { /* ignore */ }
                // Returns after a single request instead of looping. The cancelled token then
                // stops the listener.
                return;
            }
        }

        public void Dispose()
        {
            // The null check covers a host whose RunAsync never created the index. Errors are
            // swallowed.
            try { _index?.Dispose(); } catch { /* ignore */ }
        }
    }
}
