/*
 * Keeps an append-only JSON Lines index of session opens, closes and events, one compact object
 * per line. Each append returns the byte offset where its line begins, or -1 when nothing was
 * written. ReadFrom can later resume at such an offset and stop at a later one, while ReadAll
 * scans the whole file. One lock serializes appends, offset reads and disposal; readers open their
 * own shared read handles and take no lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Chaos.LauncherDaemon.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chaos.LauncherDaemon.Sessions
{
    internal sealed class IndexWriter : IDisposable
    {
        /// <summary>
        /// Guards _fs, _offset and _disposed so concurrent appends cannot interleave bytes or hand
        /// out the same offset twice.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _path;
        private FileStream _fs;
        private StreamWriter _writer;
        /// <summary>
        /// Byte position where the next line will begin, equal to the file length once the writes
        /// succeed.
        /// </summary>
        private long _offset;
        private bool _disposed;

        public string Path { get { return _path; } }
        public long   CurrentOffset { get { lock (_lock) { return _offset; } } }

        public IndexWriter(string path)
        {
            _path = path;
            Paths.EnsureDirectory(path);
            // FileShare.Read lets readers open the file while this handle keeps writing.
            _fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.None);
            _writer = new StreamWriter(_fs, new UTF8Encoding(false)) { AutoFlush = false };
            // In Append mode the position starts at the end of any existing content, so offsets
            // continue from earlier runs instead of restarting at 0.
            _offset = _fs.Position;
        }

        public long WriteSessionOpen(Session s)
        {
            var evt = new JObject();
            // Round-trip "o" format keeps the full precision and the UTC kind of each timestamp.
            evt["ts"]         = DateTime.UtcNow.ToString("o");
            evt["kind"]       = "session_open";
            evt["session_id"] = s.SessionId;
            evt["name"]       = s.Name;
            evt["sub_name"]   = s.SubName;
            evt["pid"]        = s.Pid;
            evt["game_ver"]   = s.GameVer;
            evt["started_at"] = s.StartedAtUtc.ToString("o");
            evt["file"]       = Paths.SessionRelativePath(s.StartedAtUtc, s.SessionId);
            return Append(evt);
        }

        public long WriteSessionClose(Session s)
        {
            var evt = new JObject();
            evt["ts"]          = DateTime.UtcNow.ToString("o");
            evt["kind"]        = "session_close";
            evt["session_id"]  = s.SessionId;
            // A session with no end time yet is stamped with the current time, and a missing exit
            // reason is written as "unknown".
            evt["ended_at"]    = (s.EndedAtUtc ?? DateTime.UtcNow).ToString("o");
            evt["exit_reason"] = s.ExitReason ?? "unknown";
            evt["last_seq"]    = s.LastSeq;
            return Append(evt);
        }

        public long WriteEvent(Session s, long seq, string eventType, DateTime rxUtc, JObject body)
        {
            var evt = new JObject();
            // The receive time passed in is used, not the time of the write.
            evt["ts"]         = rxUtc.ToString("o");
            evt["kind"]       = "event";
            evt["session_id"] = s.SessionId;
            evt["seq"]        = seq;
            evt["event_type"] = eventType;
            // A null body leaves the "body" key out instead of writing a JSON null.
            if (body != null) evt["body"] = body;
            return Append(evt);
        }

        private long Append(JObject obj)
        {
            // Formatting.None keeps each record on one line ending in a single "\n", which the
            // line-based readers and ReadFrom's byte counting rely on.
            string line = obj.ToString(Formatting.None) + "\n";
            var bytes = Encoding.UTF8.GetBytes(line);

            lock (_lock)
            {
                // -1 signals that nothing was written, both after disposal and on I/O failure.
                if (_disposed) return -1;
                try
                {
                    // Appending a 60-byte line to a 200-byte file returns 200 and moves _offset to
                    // 260.
                    long myStart = _offset;
                    _fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the offset moves, so a returned
                    // offset refers to data that has already been written out.
                    _fs.Flush(true);
                    // Advanced only after a write and flush that did not throw; a failed append
                    // returns -1 and leaves it unchanged.
                    _offset += bytes.Length;
                    return myStart;
                }
                catch (Exception ex)
                {
                    DaemonLog.Error("IndexWriter write failed", ex);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Read every line as a JSON object.
        /// </summary>
        public IEnumerable<JObject> ReadAll()
        {
            // A missing file yields no records.
            if (!File.Exists(_path)) yield break;
            using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    JObject obj = null;
                    // Lines that are not valid JSON objects are skipped.
                    try { obj = JObject.Parse(line); }
                    catch { continue; }
                    yield return obj;
                }
            }
        }

        /// <summary>Read lines starting at offset, up to toOffsetExclusive.</summary>
        public IEnumerable<JObject> ReadFrom(long offset, long toOffsetExclusive)
        {
            if (!File.Exists(_path)) yield break;
            using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
            {
                long pos = 0;
                // An offset of 0, a negative offset or one past the end of the file starts reading
                // at byte 0.
                if (offset > 0 && offset <= fs.Length)
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    // The reader may already have buffered bytes from the old position; discarding
                    // them makes the next ReadLine start at the new offset.
                    sr.DiscardBufferedData();
                    pos = offset;
                }
                string line;
                // The test comes before each read, so every line that starts before
                // toOffsetExclusive is returned whole. With lines at 0 and 80 and a limit of 80,
                // only the first line is read.
                while (pos < toOffsetExclusive && (line = sr.ReadLine()) != null)
                {
                    // +1 counts the "\n" that ReadLine removes; byte counts match the offsets
                    // Append returns because lines are written as UTF-8 without a byte order mark.
                    pos += Encoding.UTF8.GetByteCount(line) + 1;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    JObject obj = null;
                    try { obj = JObject.Parse(line); }
                    catch { continue; }
                    yield return obj;
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Later calls do nothing, and any later Append returns -1 because it checks the
                // same flag under the same lock.
                if (_disposed) return;
                _disposed = true;
                try
                {
                    if (_writer != null) _writer.Dispose();
                    if (_fs != null)     _fs.Dispose();
                }
                catch { }
            }
        }
    }
}
