/*
 * Parses the daemon's command line into an options object whose setters are private, so TryParse
 * is the only way values get in. Every argument must take the form --key=value. The first bad
 * argument ends parsing with an error message and null options. Env also names the pipe and the
 * global mutex, so each env gets its own daemon instance.
 */
using System;

namespace Chaos.LauncherDaemon
{
    /// <summary>命令行参数解析。优先级：CLI args > 默认值。
    /// 每个 daemon 实例只服务一个 env（cn/global/qa），env 作为命令行必填参数传入：
    ///     LauncherDaemon.exe --env=cn --settingDir=C:\Users\X\AppData\Roaming\CBLauncher\ [options]
    /// 重要：--settingDir 是"共享根"，**不是** daemon 自己的数据目录。
    /// daemon 的实际 artifact 路径在 Paths.DaemonRoot(settingDir, env) = {settingDir}\daemon\{env}\ 下。
    ///
    /// 管道名：`\\.\pipe\BmLauncherDaemon.<env>`
    /// Mutex：`Global\BmLauncherDaemon.<env>`
    /// 可选：--idle-timeout-sec=600 / --log-level=info|debug
    /// </summary>
    internal sealed class DaemonOptions
    {
        public string Env { get; private set; }
        public string SettingDir { get; private set; }
        /// <summary>
        /// Used when the flag is absent. An explicit value must be at least 10.
        /// </summary>
        public int IdleTimeoutSeconds { get; private set; } = 600;
        public string LogLevel { get; private set; } = "info";

        public const string PipeBaseName = "BmLauncherDaemon";
        public string PipeName  => PipeBaseName + "." + Env;
        public string MutexName => @"Global\" + PipeBaseName + "." + Env;

        public static bool TryParse(string[] args, out DaemonOptions options, out string error)
        {
            var o = new DaemonOptions();
            error = null;

            foreach (var raw in args)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                var a = raw.Trim();
                if (!a.StartsWith("--")) { error = "unexpected positional arg: " + raw; options = null; return false; }
                var eq = a.IndexOf('=');
                if (eq < 0) { error = "expected --key=value form: " + raw; options = null; return false; }
                // The key is the text between "--" and the first '=', so in "--env=cn" the key is
                // "env" and the value is "cn". Any later '=' stays part of the value.
                var key = a.Substring(2, eq - 2);
                // Only quotes at either end are removed, so "--settingDir=\"C:\\x\"" yields C:\x.
                var val = a.Substring(eq + 1).Trim('"');

                switch (key)
                {
                    // Accepted so that callers passing it are not rejected, and then discarded.
                    case "variant":  break; // 忽略
                    case "env":      o.Env = val; break;
                    case "settingDir": o.SettingDir = val; break;
                    case "idle-timeout-sec":
                        // Non-numeric values and values under 10 are both rejected: "5" fails and
                        // "30" gives 30 seconds.
                        if (!int.TryParse(val, out var sec) || sec < 10) { error = "idle-timeout-sec must be >= 10"; options = null; return false; }
                        o.IdleTimeoutSeconds = sec;
                        break;
                    case "log-level":
                        // Any string is accepted here. DaemonLog decides how an unknown level
                        // filters.
                        o.LogLevel = val;
                        break;
                    default:
                        error = "unknown option: " + key; options = null; return false;
                }
            }

            // The required checks run after the loop, so argument order does not matter. A
            // repeated key keeps its last value.
            if (string.IsNullOrWhiteSpace(o.Env)) { error = "--env is required (one of cn|global|qa|...)"; options = null; return false; }
            if (string.IsNullOrWhiteSpace(o.SettingDir)) { error = "--settingDir is required"; options = null; return false; }

            options = o;
            return true;
        }
    }
}
