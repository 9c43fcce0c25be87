/*
 * Streams session activity to one connected launcher over a named pipe. AttachAsync hooks the
 * registry's three events first. It then writes a snapshot of active sessions, replays index
 * records from the client's cursor up to the offset read at attach time, and delivers pending
 * switch requests. Only after that does it complete _live, which releases the live sends the event
 * handlers have queued. Live sends are chained so they leave in emission order, and any whose
 * index offset comes before the attach offset are dropped as already covered. The subscription
 * lasts until the peer disconnects or the token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Chaos.LauncherDaemon.Ipc;
using Chaos.LauncherDaemon.Logging;
using Chaos.LauncherDaemon.Protocol;
using Chaos.LauncherDaemon.Sessions;

namespace Chaos.LauncherDaemon.Launcher
{
    /// <summary>
    /// Represents one connected Launcher subscriber.
    /// Live events from the SessionRegistry are written to the pipe; a read loop
    /// blocks on the pipe and ends the subscription on disconnect.
    /// 
    /// Flow:
    ///   1. Daemon sends snapshot of currently active sessions.
    ///   2. Daemon replays events from index between cursor and now.
    ///   3. Daemon delivers pending switch requests.
    ///   4. Daemon forwards new events from the SessionRegistry, in order (subscribed before
    ///      step 1 and held until step 3 is sent; those already covered by steps 1-2 are dropped).
    /// </summary>
    internal sealed class LauncherSubscription : IDisposable
    {
        private readonly NamedPipeServerStream _pipe;
        /// <summary>
        /// Held for each whole frame write, so concurrent sends (snapshot, replay, pending, live
        /// chain) never interleave bytes on the pipe.
        /// </summary>
        private readonly SemaphoreSlim _writeLock;
        private readonly SessionRegistry _registry;
        private readonly IndexWriter _index;
        /// <summary>
        /// Makes AttachAsync one-shot; a second call returns at once without subscribing again.
        /// </summary>
        private bool _attached;
        /// <summary>
        /// Cancelled by Dispose to abort live sends that are waiting for the write lock or are
        /// inside a write.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _disposed;
        private readonly object _sendLock = new object();
        /// <summary>
        /// Gate for live sends: _sendChain starts from this task, so no queued live event is
        /// written until AttachAsync completes it after steps 1-3.
        /// </summary>
        private readonly TaskCompletionSource<bool> _live = new TaskCompletionSource<bool>();
        /// <summary>
        /// Tail of the ordered chain of live sends; SafeSend replaces it under _sendLock each time
        /// it appends.
        /// </summary>
        private Task _sendChain;
        /// <summary>
        /// Index offset read at attach time; live events with a smaller non-negative offset were
        /// already covered by snapshot or replay and are dropped.
        /// </summary>
        private long _liveFrom;

        public LauncherSubscription(NamedPipeServerStream pipe, SemaphoreSlim writeLock, SessionRegistry registry, IndexWriter index)
        {
            _pipe = pipe;
            _writeLock = writeLock;
            _registry = registry;
            _index = index;
            _sendChain = _live.Task;
        }

        public async Task AttachAsync(SubscribeMsg sub, IList<SwitchRequest> pendingSwitches, CancellationToken ct)
        {
            if (_attached) return;
            _attached = true;

            // Step 4: subscribe to registry for live events, before steps 1-3 so that nothing emitted
            // meanwhile is missed; live sends wait until step 3 is done (see SafeSend).
            _registry.EventEmitted += OnEvent;
            _registry.SessionOpened += OnSessionOpened;
            _registry.SessionClosed += OnSessionClosed;

            try
            {
                // Read once and used as the single boundary for the snapshot cursor, the replay
                // end, the pending cursor and the live cut-off, so each record goes out either by
                // replay or live, not both.
                long currentOffset = _index.CurrentOffset;
                // A null subscribe message or null cursor gives -1, which skips replay; the client
                // then gets only the snapshot, pending requests and live events.
                long cursor = sub?.Cursor ?? -1;

                // Step 1: send snapshot of active sessions.
                var sessions = new List<SnapshotSession>();
                foreach (var s in _registry.ActiveSessions)
                {
                    sessions.Add(new SnapshotSession
                    {
                        SessionId = s.SessionId,
                        Name = s.Name,
                        SubName = s.SubName,
                        Pid = s.Pid,
                        GameVer = s.GameVer,
                        State = s.CurrentState,
                        StartedAt = s.StartedAtUtc.ToString("o"),
                        LastSeq = s.LastSeq
                    });
                }
                var snap = new SnapshotMsg
                {
                    Type = MessageTypes.Snapshot,
                    Cursor = currentOffset,
                    ActiveSessions = sessions.ToArray()
                };
                await SendAsync(JsonUtil.Serialize(snap), ct).ConfigureAwait(false);

                // Step 2: replay events between cursor and currentOffset.
                if (cursor >= 0 && cursor < currentOffset)
                {
                    // Example: cursor 40 with currentOffset 100 replays the range from 40 up to
                    // but not including 100; a cursor equal to or past currentOffset replays
                    // nothing.
                    await ReplayAsync(cursor, currentOffset, ct).ConfigureAwait(false);
                }

                // Step 3: switch_launcher pending delivery.
                if (pendingSwitches != null && pendingSwitches.Count > 0)
                {
                    await DeliverPendingAsync(pendingSwitches, currentOffset, ct).ConfigureAwait(false);
                }

                // _liveFrom must be set before _live completes, because the queued continuations
                // read it as soon as the gate opens.
                _liveFrom = currentOffset;
                _live.SetResult(true);
                // Blocks for the life of the connection; when it returns, the finally below
                // unhooks the registry events so no further sends are queued.
                await WaitForPeerDisconnectAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _registry.EventEmitted -= OnEvent;
                _registry.SessionOpened -= OnSessionOpened;
                _registry.SessionClosed -= OnSessionClosed;
            }
        }

        private async Task DeliverPendingAsync(IList<SwitchRequest> pending, long cursor, CancellationToken ct)
        {
            foreach (var p in pending)
            {
                // Cancellation stops delivery early and skips the summary log line.
                if (ct.IsCancellationRequested) return;
                // Each pending request goes out as a command event with seq 0 and pending true,
                // carrying the attach-time offset as its cursor rather than a position of its own.
                var evt = new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = MessageTypes.Event,
                    ["session_id"] = p.SourceSessionId ?? "",
                    ["seq"] = 0,
                    ["ts"] = p.ReceivedAtUtc.ToString("o"),
                    ["event_type"] = MessageTypes.Command,
                    ["body"] = p.ToEventBody(),
                    ["cursor"] = cursor,
                    ["pending"] = true
                };
                // The first failed send ends delivery, so later requests in the list are not sent
                // and the summary is not logged.
                try { await SendAsync(evt.ToString(Newtonsoft.Json.Formatting.None), ct).ConfigureAwait(false); }
                catch (Exception ex) { DaemonLog.Warn("pending delivery failed: " + ex.Message); return; }
            }
            DaemonLog.Info("delivered " + pending.Count + " pending switch request(s) to launcher");
        }

        private async Task ReplayAsync(long fromOffset, long toOffsetExclusive, CancellationToken ct)
        {
            int count = 0;
            foreach (var ev in _index.ReadFrom(fromOffset, toOffsetExclusive))
            {
                if (ct.IsCancellationRequested) break;
                // Only records of kind "event" are replayed; any other record kinds in the range
                // are skipped and not counted.
                if ((string)ev["kind"] != "event") continue;
                // Every replayed event carries the end offset as its cursor, not its own position
                // in the index.
                var evt = new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = MessageTypes.Event,
                    ["session_id"] = ev["session_id"],
                    ["seq"] = ev["seq"],
                    ["ts"] = ev["ts"],
                    ["event_type"] = ev["event_type"],
                    ["body"] = ev["body"],
                    ["cursor"] = toOffsetExclusive
                };
                await SendAsync(evt.ToString(Newtonsoft.Json.Formatting.None), ct).ConfigureAwait(false);
                count++;
            }
            DaemonLog.Debug("replayed " + count + " events from offset " + fromOffset);
        }

        /// <summary>
        /// Live events report their own index offset plus one as cursor, e.g. offset 57 gives 58,
        /// whereas replayed events report the attach-time offset.
        /// </summary>
        private void OnEvent(object sender, SessionEventArgs e)
        {
            var evt = new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = MessageTypes.Event,
                ["session_id"] = e.Session.SessionId,
                ["seq"] = e.Seq,
                ["ts"] = e.RxUtc.ToString("o"),
                ["event_type"] = e.EventType,
                ["body"] = e.Body,
                ["cursor"] = e.IndexOffset + 1
            };
            SafeSend(evt.ToString(Newtonsoft.Json.Formatting.None), e.IndexOffset);
        }

        /// <summary>
        /// The open notice is built here with seq 0 and a body taken from the session's identity
        /// fields.
        /// </summary>
        private void OnSessionOpened(object sender, SessionOpenedArgs e)
        {
            var evt = new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = MessageTypes.Event,
                ["session_id"] = e.Session.SessionId,
                ["seq"] = 0,
                ["ts"] = e.Session.StartedAtUtc.ToString("o"),
                ["event_type"] = "session_open",
                ["body"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["name"] = e.Session.Name,
                    ["sub_name"] = e.Session.SubName,
                    ["pid"] = e.Session.Pid,
                    ["game_ver"] = e.Session.GameVer
                },
                ["cursor"] = e.IndexOffset + 1
            };
            SafeSend(evt.ToString(Newtonsoft.Json.Formatting.None), e.IndexOffset);
        }

        /// <summary>
        /// The close notice takes seq LastSeq + 1 and falls back to the current time when
        /// EndedAtUtc is unset.
        /// </summary>
        private void OnSessionClosed(object sender, SessionClosedArgs e)
        {
            var evt = new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = MessageTypes.Event,
                ["session_id"] = e.Session.SessionId,
                ["seq"] = e.Session.LastSeq + 1,
                ["ts"] = (e.Session.EndedAtUtc ?? DateTime.UtcNow).ToString("o"),
                ["event_type"] = "session_close",
                ["body"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["exit_reason"] = e.Session.ExitReason,
                    ["last_seq"] = e.Session.LastSeq
                },
                ["cursor"] = e.IndexOffset + 1
            };
            SafeSend(evt.ToString(Newtonsoft.Json.Formatting.None), e.IndexOffset);
        }

        private async Task WaitForPeerDisconnectAsync(CancellationToken ct)
        {
            // Reads one byte at a time and discards it; the loop ends on end of stream (0 bytes),
            // any read error, or cancellation.
            byte[] buf = new byte[1];
            while (!ct.IsCancellationRequested)
            {
                int n;
                try { n = await _pipe.ReadAsync(buf, 0, 1, ct).ConfigureAwait(false); }
                catch (Exception) { break; }
                if (n <= 0) break;
            }
        }

        private void SafeSend(string json, long indexOffset)
        {
            // Fire-and-forget; ignore failures (peer may be gone). Chained, so events go out in the
            // order they were emitted, once AttachAsync opened _live.
            lock (_sendLock)
            {
                // ContinueWith runs whether the previous send succeeded or failed, and Unwrap
                // makes the new tail complete only after the async send finishes, so each send
                // waits for the one before.
                _sendChain = _sendChain.ContinueWith(async _ =>
                {
                    // Example: with _liveFrom 100, an event at offset 99 is dropped as already
                    // replayed and offset 100 is sent; a negative offset is always sent.
                    if (indexOffset >= 0 && indexOffset < _liveFrom) return; // already in the snapshot/replay
                    try { await SendAsync(json, _cts.Token).ConfigureAwait(false); }
                    catch (Exception ex) { DaemonLog.Debug("launcher send failed: " + ex.Message); }
                }, TaskScheduler.Default).Unwrap();
            }
        }

        private async Task SendAsync(string json, CancellationToken ct)
        {
            // Encoding is done before taking the lock so the lock is held only for the write
            // itself.
            var bytes = Encoding.UTF8.GetBytes(json);
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A disconnected pipe makes the send a silent no-op rather than an error.
                if (!_pipe.IsConnected) return;
                await FrameCodec.WriteFrameAsync(_pipe, bytes, ct).ConfigureAwait(false);
            }
            finally { _writeLock.Release(); }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Cancelling aborts live sends still waiting on the write lock or writing; the pipe is
            // not closed here.
            try { _cts.Cancel(); } catch { }
            _cts.Dispose();
        }
    }
}
