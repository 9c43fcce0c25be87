/*
 * Appends one session's records to its own file as newline-separated compact JSON. Every record
 * goes through WriteRaw. It serializes outside the lock, then under the lock writes the line,
 * flushes the writer and forces the stream to disk before returning. Write errors are logged
 * rather than thrown, and after Dispose further writes are dropped silently.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Chaos.LauncherDaemon.Logging;

namespace Chaos.LauncherDaemon.Sessions
{
    /// <summary>
    /// Per-session event file writer. Each session gets its own file.
    /// 
    /// Format: one JSON line per record, UTF-8.
    /// 
    /// First write: meta event { session_id, name, sub_name, pid, game_ver, started_at }
    /// Then: regular events with seq
    /// Last write (on close): close marker { ended_at, exit_reason, last_seq }
    /// 
    /// Writes are fsync'd per line so a crash leaves the file coherent up to the last
    /// completed event line.
    /// </summary>
    internal sealed class SessionFile : IDisposable
    {
        private readonly string _path;
        private FileStream _fs;
        private StreamWriter _writer;
        private bool _disposed;
        private readonly object _lock = new object();

        public string Path { get { return _path; } }

        public SessionFile(string path)
        {
            _path = path;
            Paths.EnsureDirectory(path);
            // Append mode adds to an existing file at the same path, and FileShare.Read lets other
            // processes read it while it stays open.
            _fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.None);
            // UTF-8 without a byte order mark; AutoFlush is off because WriteRaw flushes each line
            // itself.
            _writer = new StreamWriter(_fs, new UTF8Encoding(false)) { AutoFlush = false };
        }

        public void WriteMetaOpen(Session s, JObject extras)
        {
            var meta = new JObject();
            meta["kind"] = "meta";
            meta["meta_type"] = "session_open";
            meta["session_id"] = s.SessionId;
            meta["name"] = s.Name;
            meta["sub_name"] = s.SubName;
            meta["pid"] = s.Pid;
            meta["game_ver"] = s.GameVer;
            meta["started_at"] = s.StartedAtUtc.ToString("o");
            if (extras != null) meta["extras"] = extras;
            WriteRaw(meta);
        }

        public void WriteEvent(long seq, DateTime rxUtc, string eventType, JObject body)
        {
            var evt = new JObject();
            evt["kind"] = "event";
            evt["seq"] = seq;
            evt["rx"] = rxUtc.ToString("o");
            evt["type"] = eventType;
            if (body != null) evt["body"] = body;
            WriteRaw(evt);
        }

        public void WriteMetaClose(Session s, string exitReason)
        {
            var meta = new JObject();
            meta["kind"] = "meta";
            meta["meta_type"] = "session_close";
            meta["session_id"] = s.SessionId;
            meta["ended_at"] = (s.EndedAtUtc ?? DateTime.UtcNow).ToString("o");
            // A null reason is recorded as "unknown".
            meta["exit_reason"] = exitReason ?? "unknown";
            meta["last_seq"] = s.LastSeq;
            WriteRaw(meta);
        }

        private void WriteRaw(JObject obj)
        {
            string line = obj.ToString(Newtonsoft.Json.Formatting.None);
            lock (_lock)
            {
                if (_disposed) return;
                try
                {
                    _writer.Write(line);
                    _writer.Write('\n');
                    _writer.Flush();
                    // Flush pushes the writer's buffer into the FileStream, then Flush(true) asks
                    // the OS to write it to disk; without the second call a crash could lose lines
                    // the first had accepted.
                    _fs.Flush(true);
                }
                catch (Exception ex)
                {
                    DaemonLog.Error("SessionFile write failed: " + _path, ex);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Disposal and writes share the lock, so a write never runs against a disposed
                // stream and repeated Dispose calls do nothing.
                if (_disposed) return;
                _disposed = true;
                try
                {
                    if (_writer != null) _writer.Dispose();
                    if (_fs != null) _fs.Dispose();
                }
                catch { }
            }
        }
    }
}
