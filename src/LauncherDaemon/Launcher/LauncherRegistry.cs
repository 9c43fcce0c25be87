/*
 * Keeps a table of launchers keyed by sub_name, with case ignored. It is backed by a JSON array
 * file that is read once in the constructor and rewritten in full after every Upsert. Lookups read
 * only the in-memory dictionary. Load and Save failures are logged and swallowed, so a missing or
 * corrupt file gives an empty table, and a failed write leaves memory ahead of disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Chaos.LauncherDaemon.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chaos.LauncherDaemon.Launcher
{
    /// <summary>
    /// 持久化的启动器登记表（launchers.json 在 daemon 根目录下）。
    /// daemon 重启后还能恢复登记。
    ///
    /// sub_name 用作选表的 key：
    ///   launchers.json = [{ sub_name, exe, game_list:[...], last_seen }]
    /// </summary>
    internal sealed class LauncherInfo
    {
        [JsonProperty("sub_name")]   public string SubName { get; set; }
        [JsonProperty("exe")]        public string Exe { get; set; }
        [JsonProperty("game_list")]  public string[] GameList { get; set; }
        /// <summary>
        /// Set by Upsert in round-trip "o" format.
        /// </summary>
        [JsonProperty("last_seen")]  public string LastSeenUtc { get; set; }
    }

    internal sealed class LauncherRegistry
    {
        /// <summary>key = sub_name。</summary>
        private readonly ConcurrentDictionary<string, LauncherInfo> _bySubName
            = new ConcurrentDictionary<string, LauncherInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly string _path;
        private readonly object _lock = new object();

        public LauncherRegistry(string path)
        {
            _path = path;
            Load();
        }

        public IEnumerable<LauncherInfo> All => _bySubName.Values;

        public LauncherInfo Lookup(string subName)
        {
            // A blank name returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(subName)) return null;
            return _bySubName.TryGetValue(subName, out var i) ? i : null;
        }

        public void Upsert(string subName, string exe, string[] gameList)
        {
            // A blank sub_name is ignored without any error, and nothing is saved.
            if (string.IsNullOrWhiteSpace(subName)) return;
            var info = new LauncherInfo
            {
                SubName = subName,
                Exe = exe,
                GameList = gameList ?? Array.Empty<string>(),
                LastSeenUtc = DateTime.UtcNow.ToString("o")
            };
            // The whole entry is replaced and last_seen is refreshed. A null game list is stored
            // as empty.
            _bySubName[subName] = info;
            Save();
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(_path)) return;
                var raw = File.ReadAllText(_path, Encoding.UTF8);
                JArray arr = JArray.Parse(raw);
                foreach (JToken t in arr)
                {
                    var info = t.ToObject<LauncherInfo>();
                    // Entries without a sub_name are dropped. If the file holds the same sub_name
                    // twice, the later entry wins.
                    if (info != null && !string.IsNullOrWhiteSpace(info.SubName))
                        _bySubName[info.SubName] = info;
                }
            }
            catch (Exception e) { DaemonLog.Warn("LauncherRegistry.Load failed: " + e.Message); }
        }

        private void Save()
        {
            // The dictionary is concurrent on its own, but the lock stops two Upserts from writing
            // the same .tmp file at once.
            lock (_lock)
            {
                try
                {
                    Paths.EnsureDirectory(_path);
                    var arr = new JArray();
                    foreach (var v in _bySubName.Values) arr.Add(JToken.FromObject(v));
                    // The array is written to a .tmp sibling first and replaces the real file only
                    // after that write succeeds, so a failed write leaves the previous file in
                    // place.
                    var tmp = _path + ".tmp";
                    File.WriteAllText(tmp, arr.ToString(Formatting.None), Encoding.UTF8);
                    if (File.Exists(_path)) File.Delete(_path);
                    File.Move(tmp, _path);
                }
                catch (Exception e) { DaemonLog.Warn("LauncherRegistry.Save failed: " + e.Message); }
            }
        }
    }
}
