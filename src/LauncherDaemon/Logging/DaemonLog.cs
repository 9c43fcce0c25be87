/*
 * Writes timestamped lines to one log file, filtered by a minimum level set in Init, and rotates
 * the file once it reaches 10 MB. All writes and rotation share one lock, and I/O errors are
 * swallowed, so logging never throws into callers. Messages are dropped until Init sets the path.
 */
using System;
using System.IO;
using System.Text;

namespace Chaos.LauncherDaemon.Logging
{
    internal static class DaemonLog
    {
        private static readonly object _lock = new object();
        private static string _path;
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes.
        /// </summary>
        private static long _maxBytes = 10 * 1024 * 1024;
        /// <summary>
        /// Number of rolled files kept beside the current log: .1 through .3.
        /// </summary>
        private static int _keep = 3;
        private static string _level = "info"; // debug | info | warn | error
        private static readonly string[] _levels = { "debug", "info", "warn", "error" };

        public static void Init(string path, string level)
        {
            _path = path;
            // A null level means info. Levels are compared in lower case.
            _level = (level ?? "info").ToLowerInvariant();
            Paths.EnsureDirectory(path);
        }

        public static void Debug(string msg) => Write("DEBUG", msg, null);
        public static void Info(string msg)  => Write("INFO",  msg, null);
        public static void Warn(string msg)  => Write("WARN",  msg, null);
        public static void Error(string msg, Exception ex = null) => Write("ERROR", msg, ex);

        private static void Write(string level, string msg, Exception ex)
        {
            // DEBUG lines pass only when the level is exactly debug.
            if (level == "DEBUG" && _level != "debug") return;
            // Lines ranked below the configured level are dropped: with "warn", INFO (rank 1) is
            // dropped and ERROR (rank 3) is kept. An unknown level ranks -1, so only the debug
            // check above filters.
            if (Array.IndexOf(_levels, level.ToLowerInvariant()) < Array.IndexOf(_levels, _level)) return;
            if (_path == null) return;

            var sb = new StringBuilder();
            // The timestamp uses local time, not UTC.
            sb.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] [").Append(level).Append("] ").Append(msg);
            if (ex != null)
            {
                sb.Append(" :: ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
                sb.Append('\n').Append(ex.StackTrace);
            }
            var line = sb.ToString();

            lock (_lock)
            {
                try
                {
                    // The size is checked before each append, so the file can grow past the limit
                    // by one line before it rolls.
                    RollIfNeeded();
                    File.AppendAllText(_path, line + Environment.NewLine, Encoding.UTF8);
                }
                catch { /* ignore */ }
            }
        }

        private static void RollIfNeeded()
        {
            try
            {
                var fi = new FileInfo(_path);
                if (!fi.Exists || fi.Length < _maxBytes) return;
                // daemon.log.3 → delete; .2→.3; .1→.2; current → .1
                for (int i = _keep; i >= 1; i--)
                {
                    var src = _path + "." + i;
                    var dst = _path + "." + (i + 1);
                    if (File.Exists(src))
                    {
                        if (i == _keep) File.Delete(src);
                        else File.Move(src, dst);
                    }
                }
                // The next AppendAllText creates a fresh current file.
                File.Move(_path, _path + ".1");
            }
            catch { /* ignore */ }
        }
    }
}
