/*
 * Serves one accepted pipe client, choosing its role from the "type" of the first frame. A hello
 * makes it a game: the payload is checked, a session is opened in SessionRegistry, a welcome
 * carrying the session id is returned, and each later state, command or custom frame is recorded
 * through AcceptEvent and answered with an ack holding the assigned seq, until EOF, a read error
 * or bye. A subscribe makes it a launcher: its executable is recorded in LauncherRegistry,
 * SwitchQueue's live launcher count is raised for as long as it stays attached, and queued switch
 * requests are drained and handed to LauncherSubscription along with the pipe. All writes to the
 * pipe go through one SemaphoreSlim, which is also passed to LauncherSubscription, so frames from
 * different writers cannot interleave.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Chaos.LauncherDaemon.Launcher;
using Chaos.LauncherDaemon.Logging;
using Chaos.LauncherDaemon.Protocol;
using Chaos.LauncherDaemon.Sessions;
using Newtonsoft.Json.Linq;

namespace Chaos.LauncherDaemon.Ipc
{
    internal enum ConnectionRole { Unknown, Game, Launcher }

    /// <summary>
    /// Handles one accepted pipe connection. Reads the first frame to decide
    /// whether the client is a game (`hello`) or a launcher (`subscribe`),
    /// then runs the matching role loop until the connection closes.
    /// </summary>
    internal sealed class PipeConnection
    {
        private readonly NamedPipeServerStream _pipe;
        private readonly SessionRegistry _registry;
        private readonly IndexWriter _index;
        private readonly LauncherRegistry _launchers;
        private readonly SwitchQueue _switches;
        private readonly string _serverVer;
        /// <summary>
        /// One permit: at most one frame is written at a time, whether it comes from this class or
        /// from LauncherSubscription.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private ConnectionRole _role = ConnectionRole.Unknown;
        private Session _session; // non-null only for game-side connections

        public PipeConnection(
            NamedPipeServerStream pipe,
            SessionRegistry registry,
            IndexWriter index,
            LauncherRegistry launchers,
            SwitchQueue switches,
            string serverVer)
        {
            _pipe = pipe;
            _registry = registry;
            _index = index;
            _launchers = launchers;
            _switches = switches;
            _serverVer = serverVer;
        }

        public async Task HandleAsync(CancellationToken ct)
        {
            try
            {
                // First frame determines the role.
                var first = await FrameCodec.ReadFrameAsync(_pipe, ct).ConfigureAwait(false);
                // The client closed before sending anything, so there is no one to send an error
                // to.
                if (first == null) return;

                string firstJson = FrameCodec.DecodeUtf8(first);
                JObject obj;
                // Invalid JSON in the first frame gets an error reply and then the connection
                // ends; a first frame whose top level is not an object is also rejected here.
                try { obj = JsonUtil.Parse(firstJson); }
                catch (Exception) { await SendErrorAsync("invalid json in first frame", ct).ConfigureAwait(false); return; }

                // A missing "type" reads as null and falls through to the final branch, which
                // reports "<null>".
                string type = (string)obj["type"];
                if (type == MessageTypes.Hello)
                {
                    await HandleAsGameAsync(obj, ct).ConfigureAwait(false);
                }
                else if (type == MessageTypes.Subscribe)
                {
                    await HandleAsLauncherAsync(obj, ct).ConfigureAwait(false);
                }
                else
                {
                    await SendErrorAsync("first frame must be hello or subscribe, got: " + (type ?? "<null>"), ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { /* shutdown */ }
            catch (Exception ex)
            {
                DaemonLog.Warn("pipe connection error: " + ex.Message);
            }
            finally
            {
                // Runs for a game only while its session is still held; the bye path clears
                // _session after marking the connection closed itself, so this does not repeat it.
                if (_role == ConnectionRole.Game && _session != null)
                {
                    _registry.MarkConnectionClosed(_session.SessionId);
                }
            }
        }

        // --- Game role ---

        private async Task HandleAsGameAsync(JObject helloObj, CancellationToken ct)
        {
            // Set before validation; a rejected hello leaves _session null, so the cleanup in
            // HandleAsync has nothing to do.
            _role = ConnectionRole.Game;

            HelloMsg hello;
            try { hello = helloObj.ToObject<HelloMsg>(); }
            catch (Exception) { await SendErrorAsync("invalid hello payload", ct).ConfigureAwait(false); return; }

            // A missing pid deserializes to 0, so it fails this check together with a blank name.
            if (string.IsNullOrWhiteSpace(hello.Name) || hello.Pid <= 0)
            {
                await SendErrorAsync("hello: name and pid are required", ct).ConfigureAwait(false);
                return;
            }

            _session = _registry.Open(hello);

            // Reply with welcome.
            var welcome = new WelcomeMsg
            {
                Type = MessageTypes.Welcome,
                SessionId = _session.SessionId,
                ServerVer = _serverVer,
            };
            await SendJsonAsync(JsonUtil.Serialize(welcome), ct).ConfigureAwait(false);

            // Read events until connection closes or bye received.
            while (!ct.IsCancellationRequested)
            {
                byte[] body;
                // An oversized frame, a truncated frame or a stream error ends the game loop;
                // cancellation also ends up here and leaves quietly.
                try { body = await FrameCodec.ReadFrameAsync(_pipe, ct).ConfigureAwait(false); }
                catch (Exception ex) { DaemonLog.Debug("game frame read ended: " + ex.Message); break; }
                if (body == null) break; // clean EOF

                JObject msg;
                // A single bad frame is skipped and the connection keeps reading.
                try { msg = JsonUtil.Parse(FrameCodec.DecodeUtf8(body)); }
                catch (Exception) { DaemonLog.Warn("game " + _session.SessionId + " sent invalid json, skipping"); continue; }

                string type = (string)msg["type"];
                if (type == MessageTypes.Bye)
                {
                    // The reason is appended to the close reason, so reason "quit" closes with
                    // "bye:quit" and a missing or empty reason gives just "bye".
                    _registry.MarkConnectionClosed(_session.SessionId);
                    string reason = null;
                    // The cast throws when "reason" is an object or array, and the catch leaves
                    // reason null.
                    try { reason = (string)msg["reason"]; } catch { }
                    _registry.Close(_session.SessionId, "bye" + (string.IsNullOrEmpty(reason) ? "" : ":" + reason));
                    _session = null;
                    break;
                }

                if (type == MessageTypes.State || type == MessageTypes.Command || type == MessageTypes.Custom)
                {
                    if (type == MessageTypes.Command)
                    {
                        // The switch check happens first, but the command is still recorded and
                        // acked below whether or not it was a switch request.
                        TryHandleRequestSwitchGame(msg);
                    }

                    // The seq returned by the registry is echoed to the game so it can match the
                    // ack to its event.
                    long seq = _registry.AcceptEvent(_session, type, msg, null);
                    var ack = new AckMsg
                    {
                        Type = MessageTypes.Ack,
                        Seq = seq,
                        Ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                        OriginType = type,
                        OriginName = (string)msg["name"],
                        OriginTs = (string)msg["ts"],
                    };
                    // If the ack cannot be sent the peer is treated as gone and the loop ends.
                    try { await SendJsonAsync(JsonUtil.Serialize(ack), ct).ConfigureAwait(false); }
                    catch { break; } // peer gone
                }
                else
                {
                    // Unknown types are logged and get no ack.
                    DaemonLog.Warn("unknown game msg type: " + type);
                }
            }
        }

        // --- Launcher role ---

        private async Task HandleAsLauncherAsync(JObject subObj, CancellationToken ct)
        {
            _role = ConnectionRole.Launcher;

            SubscribeMsg sub = null;
            // A payload that does not bind to SubscribeMsg leaves sub null, and the launcher is
            // still attached with no cursor or filter.
            try { sub = subObj.ToObject<SubscribeMsg>(); } catch { /* keep nulls */ }

            DaemonLog.Info("launcher subscribed, cursor=" + (sub?.Cursor.HasValue == true ? sub.Cursor.Value.ToString() : "<null>")
                           + " sub_name=" + (sub?.SubName ?? "-"));

            // Record the launcher exe path against (sub_name, game_list) so
            // later switches can spawn the right binary.
            if (sub != null && !string.IsNullOrWhiteSpace(sub.SubName) && !string.IsNullOrWhiteSpace(sub.LauncherExe))
            {
                // Only recorded when both sub_name and launcher_exe are present, since
                // TryHandleRequestSwitchGame looks launchers up by sub_name.
                _launchers.Upsert(sub.SubName, sub.LauncherExe, sub.GameList);
            }

            // Raised before any await and lowered in the finally below, so LiveLauncherCount
            // counts only attached launchers even when attaching throws or is cancelled.
            _switches.IncrementLauncher();
            try
            {
                // Requests queued while no launcher was attached are delivered to this launcher
                // when it names a sub_name; without one it gets an empty list.
                var pending = sub != null && !string.IsNullOrWhiteSpace(sub.SubName)
                    ? _switches.DrainFor(sub.SubName, sub.GameList)
                    : new System.Collections.Generic.List<SwitchRequest>();

                // The subscription writes through the same pipe and lock, and its disposal ends
                // the launcher's attachment.
                using (var subscription = new LauncherSubscription(_pipe, _writeLock, _registry, _index))
                {
                    await subscription.AttachAsync(sub, pending, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                _switches.DecrementLauncher();
            }
        }

        // --- Command intercept ---

        /// <summary>
        /// Handle a guest-sent `command` event. If the command is
        /// `request_switch_game` and no launcher is currently connected,
        /// queue a switch request and spawn the launcher known for the target.
        /// </summary>
        private void TryHandleRequestSwitchGame(JObject msg)
        {
            string cmdName = (string)msg["name"];
            // Ordinal, case-sensitive match; every other command name returns at once.
            if (!string.Equals(cmdName, ReservedCommandNames.RequestSwitchGame, StringComparison.Ordinal))
                return;

            // A payload that is not a JSON object becomes null, so both target names are null and
            // the request is ignored with a warning.
            var payload = msg["payload"] as JObject;
            string targetName = (string)payload?["name"];
            string targetSubName = (string)payload?["sub_name"];
            if (string.IsNullOrWhiteSpace(targetName) || string.IsNullOrWhiteSpace(targetSubName))
            {
                DaemonLog.Warn("request_switch_game missing target name/sub_name; ignoring wake-up");
                return;
            }

            if (_switches.LiveLauncherCount > 0)
            {
                // A launcher is connected and receives the original
                // `command` event itself, so nothing to do here.
                return;
            }

            // No live launcher: record the request and spawn the
            // launcher known for the target.
            var req = new SwitchRequest
            {
                TargetName = targetName,
                TargetSubName = targetSubName,
                SourceSessionId = _session?.SessionId,
                SourceName = _session?.Name,
                SourceSubName = _session?.SubName,
                ReceivedAtUtc = DateTime.UtcNow,
                Payload = payload,
            };
            // Queued before the launcher lookup, so a request whose launcher is unknown still
            // waits and is drained by the first launcher that subscribes with a matching sub_name.
            _switches.Enqueue(req);

            var info = _launchers.Lookup(targetSubName);
            if (info == null)
            {
                DaemonLog.Warn("request_switch_game: no launcher_exe known for sub_name=" + targetSubName
                               + "; open the target launcher once so we can record it");
                return;
            }

            SwitchQueue.TrySpawnLauncher(info);
        }

        private async Task SendJsonAsync(string json, CancellationToken ct)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // When the peer has already disconnected the frame is dropped without error.
                if (!_pipe.IsConnected) return;
                await FrameCodec.WriteFrameAsync(_pipe, bytes, ct).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private Task SendErrorAsync(string message, CancellationToken ct)
        {
            // Error replies use the same locked write path as every other message.
            var err = new ErrorMsg { Type = MessageTypes.Error, Message = message };
            return SendJsonAsync(JsonUtil.Serialize(err), ct);
        }
    }
}
