using System;
using System.Diagnostics;
using Chaos.LauncherDaemon.Logging;

namespace Chaos.LauncherDaemon.Process
{
    internal sealed class WatchResult
    {
        public int Pid;
        public ExitKind Kind;
        public int ExitCode;
        public DateTime DetectedAtUtc;
    }

    /// <summary>
    /// Watches a game PID via Process.Exited event (kernel-assisted, zero resource).
    /// On exit, reports back. Caller decides how to handle (e.g. mark session crashed).
    /// </summary>
    internal sealed class ProcessWatcher : IDisposable
    {
        private System.Diagnostics.Process _p;
        private bool _disposed;
        private readonly Action<WatchResult> _onExit;
        private bool _exitFired;
        private readonly object _lock = new object();

        /// <summary>
        /// Set by SessionRegistry. True if the game's named_pipe connection was still
        /// established at the moment of process exit; false reports the exit as a crash.
        /// </summary>
        public bool StillConnected { get; set; }

        private ProcessWatcher(System.Diagnostics.Process p, Action<WatchResult> onExit)
        {
            _p = p;
            _onExit = onExit;
        }

        /// <summary>
        /// Returns null if process cannot be opened (already exited or invalid pid).
        /// In that case the callback has already been invoked with ExitKind.NotFound.
        /// </summary>
        public static ProcessWatcher Watch(int pid, Action<WatchResult> onExit)
        {
            // A null callback throws before any process is touched.
            if (onExit == null) throw new ArgumentNullException(nameof(onExit));
            System.Diagnostics.Process p = null;
            try
            {
                p = System.Diagnostics.Process.GetProcessById(pid);
                // An already-exited process is reported as NotFound through the callback,
                // synchronously, before null is returned.
                if (p.HasExited)
                {
                    onExit(new WatchResult { Pid = pid, Kind = ExitKind.NotFound, ExitCode = -1, DetectedAtUtc = DateTime.UtcNow });
                    p.Dispose();
                    return null;
                }
                var w = new ProcessWatcher(p, onExit);
                // Starts true, so an exit is reported as Crashed only if SessionRegistry has
                // cleared this first.
                w.StillConnected = true;
                // The handler is attached before raising is enabled, so no Exited can fire without
                // it.
                p.Exited += w.OnProcessExited;
                p.EnableRaisingEvents = true;
                return w;
            }
            catch (ArgumentException)
            {
                // Process with this PID does not exist.
                onExit(new WatchResult { Pid = pid, Kind = ExitKind.NotFound, ExitCode = -1, DetectedAtUtc = DateTime.UtcNow });
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure is treated like a vanished process, so the caller still gets a
                // NotFound result.
                DaemonLog.Warn("ProcessWatcher.Watch failed for pid " + pid + ": " + ex.Message);
                p?.Dispose();
                onExit(new WatchResult { Pid = pid, Kind = ExitKind.NotFound, ExitCode = -1, DetectedAtUtc = DateTime.UtcNow });
                return null;
            }
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            // Guard against Exited firing twice.
            lock (_lock)
            {
                // The callback runs at most once, even if Exited is raised again.
                if (_exitFired) return;
                _exitFired = true;
            }

            int code = 0;
            // ExitCode can throw, and is then reported as -1.
            try { code = _p.ExitCode; }
            catch { code = -1; }

            var result = new WatchResult
            {
                Pid = _p.Id,
                Kind = StillConnected ? ExitKind.GameExited : ExitKind.Crashed,
                ExitCode = code,
                DetectedAtUtc = DateTime.UtcNow
            };

            // Callback exceptions are logged, not rethrown, because this runs on the thread that
            // raised Exited.
            try { _onExit(result); }
            catch (Exception ex) { DaemonLog.Error("ProcessWatcher onExit callback threw", ex); }
        }

        /// <summary>
        /// Sanity-check on Launcher reattach: is pid still the same process (start-time match)?
        /// </summary>
        public bool IsStillAlive(DateTime expectedStartUtc)
        {
            try
            {
                if (_p == null) return false;
                if (_p.HasExited) return false;
                var actual = _p.StartTime.ToUniversalTime();
                // A start time within 2 s of the expected one guards against a reused PID. For
                // example, 1.5 s apart counts as alive, while 3 s does not. Any exception gives
                // false.
                return (actual - expectedStartUtc).Duration() < TimeSpan.FromSeconds(2);
            }
            catch { return false; }
        }

        /// <summary>
        /// Static helper: check whether a pid is alive, cross-checked by start time.
        /// </summary>
        public static bool IsAlive(int pid, DateTime expectedStartUtc)
        {
            try
            {
                using (var p = System.Diagnostics.Process.GetProcessById(pid))
                {
                    if (p.HasExited) return false;
                    return (p.StartTime.ToUniversalTime() - expectedStartUtc).Duration() < TimeSpan.FromSeconds(2);
                }
            }
            catch { return false; }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            try
            {
                if (_p != null)
                {
                    // Dispose never invokes the callback. The handler is removed before the
                    // Process is released.
                    _p.Exited -= OnProcessExited;
                    _p.Dispose();
                    _p = null;
                }
            }
            catch { }
        }
    }
}
