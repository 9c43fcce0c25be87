/*
 * Entry point. It parses arguments, takes a named global mutex so only one daemon per env runs,
 * sets up logging and shutdown hooks, then blocks on DaemonHost.RunAsync until the shared
 * cancellation source fires. RequestShutdown is the single stop signal; Ctrl+C, process exit and
 * the host's idle monitor all use it. Exit codes are 2 for bad arguments, 1 for an unexpected
 * failure, and 0 otherwise, including when another instance already holds the mutex.
 */
using System;
using System.Threading;
using Chaos.LauncherDaemon.Logging;

namespace Chaos.LauncherDaemon
{
    /// <summary>
    /// LauncherDaemon 主入口。三层架构：
    ///   1. 数据层：SessionRegistry / IndexWriter / LauncherRegistry（持久化）
    ///   2. IPC 层：PipeServer / PipeConnection（按 env 分管道）
    ///   3. 业务层：SwitchQueue（跨 session 桥接）
    /// </summary>
    internal static class Program
    {
        /// <summary>触发优雅关闭。</summary>
        public static void RequestShutdown()
        {
            // Several hooks can call this, and cancelling an already cancelled source changes
            // nothing.
            try { _shutdownCts.Cancel(); } catch { /* ignore */ }
        }

        /// <summary>
        /// This token is the one passed to RunAsync, so cancelling it stops the host's listener and
        /// idle monitor.
        /// </summary>
        private static readonly CancellationTokenSource _shutdownCts = new CancellationTokenSource();

        private static int Main(string[] args)
        {
            if (!DaemonOptions.TryParse(args, out var opts, out var err))
            {
                Console.Error.WriteLine("LauncherDaemon: " + err);
                Console.Error.WriteLine("Usage: LauncherDaemon.exe --env=<cn|global|qa> --settingDir=<absPath> [--idle-timeout-sec=600] [--log-level=info|debug]");
                Console.Error.WriteLine("  settingDir is the shared root (e.g., %APPDATA%\\CBLauncher\\); daemon state lives at <settingDir>\\daemon\\<env>\\.");
                return 2;
            }

            // 环境级互斥（防止同 env 多实例）—— mutex name 随 env 而变。
            bool createdNew;
            // The mutex is owned from creation and held until the using block ends, so a second
            // process for the same env sees createdNew as false.
            using (var instanceMutex = new Mutex(initiallyOwned: true, name: opts.MutexName, createdNew: out createdNew))
            {
                if (!createdNew)
                {
                    // 已有同 env 实例在跑，静默退出
                    return 0;
                }

                // Logging starts only after the mutex is won, so an instance that exits early
                // writes nothing to the shared log.
                DaemonLog.Init(Paths.LogPath(opts.SettingDir, opts.Env), opts.LogLevel);
                DaemonLog.Info($"=== LauncherDaemon starting (pid={System.Diagnostics.Process.GetCurrentProcess().Id} env={opts.Env}) ===");

                // Setting e.Cancel keeps the process alive, so Ctrl+C goes through the normal
                // shutdown and cleanup path instead of killing the process.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; RequestShutdown(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => RequestShutdown();
                // Only logs the exception and does not request shutdown.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    DaemonLog.Error("UNHANDLED: " + (e.ExceptionObject?.ToString() ?? "<null>"));
                };

                var daemon = new DaemonHost(opts);
                try
                {
                    // Main is synchronous, so it blocks here until RunAsync finishes.
                    daemon.RunAsync(_shutdownCts.Token).GetAwaiter().GetResult();
                    return 0;
                }
                catch (OperationCanceledException) { return 0; }
                catch (Exception ex)
                {
                    DaemonLog.Error("daemon terminated abnormally", ex);
                    return 1;
                }
                finally
                {
                    // Runs on every path out of RunAsync, including failures.
                    daemon.Dispose();
                }
            }
        }
    }
}
