/*
 * Builds every path the daemon uses from the shared setting root and the env name: a per-env
 * daemon root holding the log, the index and session files bucketed by date. A null env maps to
 * the folder "unknown". EnsureDirectory creates the folder that contains a given file path, not
 * the path itself.
 */
using System;
using System.IO;

namespace Chaos.LauncherDaemon
{
    /// <summary>
    /// 所有 C# 侧文件路径的单一来源。目录布局：
    ///   {setting_folder}\
    ///     └── daemon\
    ///           └── &lt;env&gt;\
    ///                 ├── daemon.log
    ///                 ├── index.ndjson
    ///                 └── sessions\
    /// 每个 env（cn / global / qa）拥有自己独立的 daemon 目录；启动参数里的 --env 决定段名。
    /// </summary>
    internal static class Paths
    {
        /// <summary>{settingDir}\daemon\&lt;env&gt;\ —— daemon 在本环境下的根。</summary>
        public static string DaemonRoot(string settingDir, string env)
            => Path.Combine(settingDir, "daemon", env ?? "unknown");

        public static string LogPath(string settingDir, string env)
            => Path.Combine(DaemonRoot(settingDir, env), "daemon.log");

        public static string IndexPath(string settingDir, string env)
            => Path.Combine(DaemonRoot(settingDir, env), "index.ndjson");

        public static string SessionsRoot(string settingDir, string env)
            => Path.Combine(DaemonRoot(settingDir, env), "sessions");

        /// <summary>.../sessions/YYYY-MM-DD/sess_xxx.ndjson —— 按日期分桶。</summary>
        public static string SessionFilePath(string settingDir, string env, DateTime startedAtUtc, string sessionId)
        {
            // The bucket uses the DateTime exactly as given, with no conversion, so a local time
            // would pick the local date.
            var d = startedAtUtc.ToString("yyyy-MM-dd");
            return Path.Combine(SessionsRoot(settingDir, env), d, sessionId + ".ndjson");
        }

        /// <summary>返回相对 daemonRoot 的路径（sessions/2026-04-24/sess_xxx.ndjson）。</summary>
        public static string SessionRelativePath(DateTime startedAtUtc, string sessionId)
            => "sessions/" + startedAtUtc.ToString("yyyy-MM-dd") + "/" + sessionId + ".ndjson";

        public static void EnsureDirectory(string path)
        {
            // Only the parent is created, so passing a folder path creates that folder's parent
            // and not the folder itself.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
    }
}
