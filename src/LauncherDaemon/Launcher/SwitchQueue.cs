/*
 * Holds switch requests that a source session addresses to a target game and sub_name, until a
 * launcher whose sub_name and game list both match collects them. Requests enter through Enqueue
 * and leave only through DrainFor, which empties the shared queue, returns the matches and puts
 * the rest back in their original order. The class also keeps a global launcher reference count
 * and can start a launcher executable from a LauncherInfo record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Chaos.LauncherDaemon.Logging;
using Chaos.LauncherDaemon.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chaos.LauncherDaemon.Launcher
{
    /// <summary>跨进程传递 switch 请求的队列条目。</summary>
    internal sealed class SwitchRequest
    {
        public string TargetName;
        public string TargetSubName;
        public string SourceSessionId;           // 发起 session
        public string SourceName;
        public string SourceSubName;
        public DateTime ReceivedAtUtc;
        public JObject Payload;                  // 透传给目标启动器的 payload

        /// <summary>
        /// The event carries the reserved switch command name, the payload only when one exists,
        /// the receive time in "o" format, and pending set to true.
        /// </summary>
        public JObject ToEventBody()
        {
            var body = new JObject();
            body["name"] = ReservedCommandNames.RequestSwitchGame;
            if (Payload != null) body["payload"] = Payload;
            body["ts"] = ReceivedAtUtc.ToString("o");
            body["pending"] = true;
            return body;
        }
    }

    /// <summary>
    /// 待投递的 switch 请求队列，以及启动器引用计数与拉起。
    /// </summary>
    internal sealed class SwitchQueue
    {
        private readonly ConcurrentQueue<SwitchRequest> _queue = new ConcurrentQueue<SwitchRequest>();

        /// <summary>启动器引用计数（全局）。</summary>
        private int _liveLauncherCount;
        /// <summary>
        /// The Volatile read pairs with the Interlocked updates so every thread sees the latest
        /// count. Nothing checks the count against zero.
        /// </summary>
        public int LiveLauncherCount => Volatile.Read(ref _liveLauncherCount);
        public void IncrementLauncher() => Interlocked.Increment(ref _liveLauncherCount);
        public void DecrementLauncher() => Interlocked.Decrement(ref _liveLauncherCount);

        public void Enqueue(SwitchRequest req)
        {
            // A null request is dropped without logging.
            if (req == null) return;
            _queue.Enqueue(req);
            DaemonLog.Info($"switch queued: target={req.TargetName}/{req.TargetSubName} from={req.SourceName ?? "?"}/{req.SourceSubName ?? "?"}");
        }

        /// <summary>启动器拉起后调用，拿走匹配 sub_name（且目标在 game_list 中）的请求。</summary>
        public List<SwitchRequest> DrainFor(string subName, ICollection<string> gameList)
        {
            var matched = new List<SwitchRequest>();
            // 从队列 head 开始遍历，线性扫
            var unmatched = new List<SwitchRequest>();
            // Every request is dequeued, including ones that do not match. The non-matching ones
            // are re-enqueued after the loop, which keeps their relative order.
            while (_queue.TryDequeue(out var r))
            {
                // Both tests must pass, and both ignore case: a request for game "GameA" under sub
                // "Sub1" matches subName "sub1" with list ["gamea"]. A blank subName matches
                // nothing.
                var subMatch = !string.IsNullOrWhiteSpace(subName) && string.Equals(r.TargetSubName, subName, StringComparison.OrdinalIgnoreCase);
                // A null game list matches nothing, so every request goes back into the queue.
                var gameMatch = gameList != null && Contains(gameList, r.TargetName);
                if (subMatch && gameMatch) matched.Add(r);
                else unmatched.Add(r);
            }
            foreach (var u in unmatched) _queue.Enqueue(u);
            return matched;
        }

        private static bool Contains(ICollection<string> list, string item)
        {
            // A request with no target name never matches.
            if (item == null) return false;
            foreach (var s in list) if (string.Equals(s, item, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static bool TrySpawnLauncher(LauncherInfo info)
        {
            // Returns false without logging when there is no record or no exe path.
            if (info == null || string.IsNullOrWhiteSpace(info.Exe)) return false;
            try
            {
                if (!File.Exists(info.Exe))
                {
                    DaemonLog.Warn($"launcher exe missing: {info.Exe}");
                    return false;
                }
                // Starts the exe directly, without the shell and without a window, with its own
                // folder as the working directory. A null folder falls back to an empty string.
                var psi = new ProcessStartInfo
                {
                    FileName = info.Exe,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(info.Exe) ?? ""
                };
                // Start can return null. It still counts as success, and the pid is logged as "?".
                // Disposing the handle right away does not stop the launcher.
                var p = System.Diagnostics.Process.Start(psi);
                DaemonLog.Info($"spawned launcher for sub_name={info.SubName} exe={info.Exe} pid={(p != null ? p.Id.ToString() : "?")}");
                p?.Dispose();
                return true;
            }
            catch (Exception e)
            {
                // Any start failure is logged with its stack and reported as false.
                DaemonLog.Error("TrySpawnLauncher failed for " + info.Exe, e);
                return false;
            }
        }
    }
}
