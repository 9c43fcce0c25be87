/*
 * Tracks every open game session and turns its activity into persisted records and notifications.
 * Open builds a Session from a hello message and writes its opening record to the session's own
 * file and to the shared index. It then registers the session and starts a process watcher whose
 * exit callback calls Close. AcceptEvent numbers each event, writes it to both stores and raises
 * EventEmitted with the index offset. Close removes the session, writes the closing records,
 * disposes the file and watcher, and raises SessionClosed. Handlers run synchronously on the
 * calling thread, after the records are written.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using Chaos.LauncherDaemon.Logging;
using Chaos.LauncherDaemon.Process;
using Chaos.LauncherDaemon.Protocol;
using Newtonsoft.Json.Linq;

namespace Chaos.LauncherDaemon.Sessions
{
    /// <summary>
    /// One game session: identity, current state, sequence counter and its event file.
    /// </summary>
    internal sealed class Session
    {
        public string SessionId { get; set; }
        public string Name { get; set; }
        public string SubName { get; set; }
        public int Pid { get; set; }
        public string GameVer { get; set; }
        public DateTime StartedAtUtc { get; set; }
        public DateTime? EndedAtUtc { get; set; }
        public string ExitReason { get; set; }
        public string CurrentState { get; set; }
        /// <summary>
        /// Starts at 0 and advances only through NextSeq, so the first event gets 1 and a close
        /// reports the last number handed out.
        /// </summary>
        public long LastSeq { get; set; }
        public SessionFile File { get; set; }
      
        /// <summary>
        /// Lock makes concurrent NextSeq calls return distinct, increasing numbers.
        /// </summary>
        private object _seqLock = new object();
        public long NextSeq()
        {
            lock (_seqLock)
            {
                LastSeq += 1;
                return LastSeq;
            }
        }
    }

    /// <summary>
    /// IndexOffset is the position of the record just written to the index, which subscribers
    /// compare against their own cut-off.
    /// </summary>
    internal sealed class SessionEventArgs : EventArgs
    {
        public Session Session;
        public long Seq;
        public long IndexOffset;
        public DateTime RxUtc;
        public string EventType;
        public JObject Body;
    }

    internal sealed class SessionOpenedArgs : EventArgs
    {
        public Session Session;
        public long IndexOffset;
    }

    internal sealed class SessionClosedArgs : EventArgs
    {
        public Session Session;
        public long IndexOffset;
    }

    /// <summary>
    /// Manages the lifecycle of all game sessions: connect → event stream → exit/crash.
    /// 
    /// Responsibilities:
    ///   - Allocate sessions and assign session_id + seq
    ///   - Persist to the per-session file + global index
    ///   - Notify subscribers on new events
    ///   - Detect process death via ProcessWatcher and close the session
    /// </summary>
    internal sealed class SessionRegistry
    {
        private readonly string _settingDir;
        private readonly string _env;
        private readonly IndexWriter _index;

        public event EventHandler<SessionOpenedArgs> SessionOpened;
        public event EventHandler<SessionClosedArgs> SessionClosed;
        public event EventHandler<SessionEventArgs> EventEmitted;

        public SessionRegistry(string settingDir, string env, IndexWriter index)
        {
            _settingDir = settingDir;
            _env = env;
            _index = index;
        }

        /// <summary>
        /// Holds only open sessions; Close removes entries, so ActiveCount and ActiveSessions
        /// reflect sessions not yet closed.
        /// </summary>
        private readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
        /// <summary>
        /// Watchers keyed by session id; a session has no entry when Watch returned null.
        /// </summary>
        private readonly ConcurrentDictionary<string, ProcessWatcher> _watchers = new ConcurrentDictionary<string, ProcessWatcher>();

        public int ActiveCount { get { return _sessions.Count; } }
        public System.Collections.Generic.IEnumerable<Session> ActiveSessions { get { return _sessions.Values; } }

        public Session Open(HelloMsg hello)
        {
            var s = new Session
            {
                SessionId = Guid.NewGuid().ToString("N"),
                Name = hello.Name,
                SubName = hello.SubName,
                Pid = hello.Pid,
                GameVer = hello.GameVer,
                StartedAtUtc = DateTime.UtcNow,
                LastSeq = 0,
                CurrentState = null
            };

            // The file path depends on the start time and id, so it is computed after both are
            // set.
            string path = Paths.SessionFilePath(_settingDir, _env, s.StartedAtUtc, s.SessionId);
            s.File = new SessionFile(path);
            s.File.WriteMetaOpen(s, hello.Extras);

            long offset = _index.WriteSessionOpen(s);

            // Registered before the watcher starts: if the pid is already gone, Watch calls the
            // callback before returning. Close then finds and closes the session, and
            // SessionClosed is raised before SessionOpened.
            _sessions[s.SessionId] = s;

            // Attach ProcessWatcher: closes the session when the game process exits
            // without a clean session close.
            var watcher = ProcessWatcher.Watch(s.Pid, result =>
            {
                // Only a Crashed result maps to "crashed"; GameExited and NotFound both close as
                // "game_exited". Kind is Crashed when MarkConnectionClosed ran before the exit.
                string reason = (result.Kind == ExitKind.Crashed) ? "crashed" : "game_exited";
                Close(s.SessionId, reason);
            });
            if (watcher != null)
            {
                _watchers[s.SessionId] = watcher;
            }

            DaemonLog.Info("session open: " + s.SessionId + " name=" + s.Name + " sub_name=" + (s.SubName ?? "-") + " pid=" + s.Pid);

            var h = SessionOpened;
            if (h != null) h(this, new SessionOpenedArgs { Session = s, IndexOffset = offset });
            return s;
        }

        /// <summary>Accept event for session, persist + emit to subscribers.</summary>
        public long AcceptEvent(Session s, string eventType, JObject body, DateTime? rxUtc = null)
        {
            DateTime rx = rxUtc ?? DateTime.UtcNow;
            long seq = s.NextSeq();

            // Track current state from state payload (for snapshot).
            if (eventType == MessageTypes.State && body != null)
            {
                // Example: a state event with body {"state":"lobby"} sets CurrentState to lobby; a
                // body without a state key leaves it unchanged.
                var state = body["state"];
                if (state != null) s.CurrentState = state.ToString();
            }

            // The session file is written before the index, and the handler runs only after both,
            // so the offset it receives is already written.
            s.File.WriteEvent(seq, rx, eventType, body);
            long offset = _index.WriteEvent(s, seq, eventType, rx, body);

            var h = EventEmitted;
            if (h != null) h(this, new SessionEventArgs
            {
                Session = s,
                Seq = seq,
                IndexOffset = offset,
                RxUtc = rx,
                EventType = eventType,
                Body = body
            });
            return seq;
        }

        /// <summary>
        /// Marks the session's pipe connection as closed, so a later process exit
        /// is reported as a crash.
        /// </summary>
        public void MarkConnectionClosed(string sessionId)
        {
            ProcessWatcher w;
            if (_watchers.TryGetValue(sessionId, out w))
            {
                // Clearing this makes a later process exit come back as Crashed, which Open's
                // callback closes with reason "crashed".
                w.StillConnected = false;
            }
        }

        /// <summary>Close a session (from client logout message or from process death).</summary>
        public bool Close(string sessionId, string exitReason)
        {
            Session s;
            // TryRemove lets only one caller proceed when a logout and a process exit race; the
            // other gets false and writes nothing.
            if (!_sessions.TryRemove(sessionId, out s)) return false;

            s.EndedAtUtc = DateTime.UtcNow;
            s.ExitReason = exitReason;

            // File errors are logged and swallowed so the index close record, watcher cleanup and
            // SessionClosed still happen.
            try
            {
                s.File.WriteMetaClose(s, exitReason);
                s.File.Dispose();
            }
            catch (Exception ex)
            {
                DaemonLog.Error("SessionRegistry.Close file write failed " + sessionId, ex);
            }
            long offset = _index.WriteSessionClose(s);

            ProcessWatcher w;
            // Disposing the watcher unhooks its Exited handler, so a later exit does not call
            // Close again.
            if (_watchers.TryRemove(sessionId, out w))
            {
                try { w.Dispose(); } catch { }
            }

            DaemonLog.Info("session close: " + sessionId + " reason=" + exitReason + " last_seq=" + s.LastSeq);

            var h = SessionClosed;
            if (h != null) h(this, new SessionClosedArgs { Session = s, IndexOffset = offset });
            return true;
        }

        public void CloseAll(string exitReason)
        {
            // Iterates a copy of the keys taken up front, so each Close removing its entry does
            // not disturb the loop and sessions opened meanwhile stay open.
            foreach (var id in new System.Collections.Generic.List<string>(_sessions.Keys))
            {
                Close(id, exitReason);
            }
        }
    }
}
