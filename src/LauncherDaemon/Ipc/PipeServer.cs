using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Chaos.LauncherDaemon.Logging;
using Chaos.LauncherDaemon.Sessions;
using Chaos.LauncherDaemon.Protocol;

namespace Chaos.LauncherDaemon.Ipc
{
    /// <summary>
    /// Listens on \\.\pipe\{PipeName} for inbound connections and dispatches
    /// each accepted client to the handler. Each connection runs on
    /// its own task; a misbehaving peer cannot block others.
    /// </summary>
    internal sealed class PipeServer
    {
        private readonly string _pipeName;
        private readonly Func<NamedPipeServerStream, CancellationToken, Task> _handler;

        public PipeServer(string pipeName, Func<NamedPipeServerStream, CancellationToken, Task> handler)
        {
            _pipeName = pipeName;
            _handler = handler;
        }

        public async Task ListenAsync(CancellationToken ct)
        {
            DaemonLog.Info("pipe server listening on \\\\.\\pipe\\" + _pipeName);
            // Loop accepting connections; one fresh server instance per accept.
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream server = null;
                try
                {
                    // The access rule is applied only on Windows; elsewhere the pipe gets default
                    // security.
                    var security = Environment.OSVersion.Platform == PlatformID.Win32NT ? BuildSecurity() : null;
                    server = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        65536,
                        65536,
                        security);
                }
                catch (Exception ex)
                {
                    DaemonLog.Error("failed to create pipe server instance", ex);
                    if (server != null) { try { server.Dispose(); } catch { } }
                    // Wait a bit and retry rather than spinning on error.
                    try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                    catch { }
                    // A cancellation during the 1 s wait is swallowed, and the loop condition then
                    // ends the loop.
                    continue;
                }

                try
                {
                    // Disposing on cancel unblocks a pending wait. If that surfaces as some other
                    // exception, the generic catch logs it and the loop condition then exits.
                    using (ct.Register(() => server.Dispose()))
                        await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    try { server.Dispose(); } catch { }
                    // Rethrown so the loop ends; RunAsync catches it.
                    throw;
                }
                catch (Exception ex)
                {
                    DaemonLog.Warn("pipe WaitForConnectionAsync failed: " + ex.Message);
                    try { server.Dispose(); } catch { }
                    continue;
                }

                // Hand off to a background task and loop again.
                var pipe = server;
                // ListenAsync does not wait for handlers. Each handler task owns the disconnect
                // and disposal of its own pipe.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _handler(pipe, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        DaemonLog.Error("pipe handler threw", ex);
                    }
                    finally
                    {
                        try
                        {
                            // Disconnect only if still connected, then dispose regardless.
                            if (pipe.IsConnected) pipe.Disconnect();
                        }
                        catch { }
                        try { pipe.Dispose(); } catch { }
                    }
                }, ct);

                // Note: we no longer hold a reference to `server` (we give the
                // disposal duty to the handler task), so subsequent loop
                // iteration creates a fresh instance.
                server = null;
            }
        }

        /// <summary>
        /// Pipe ACL: only the current user can connect.
        /// </summary>
        private static PipeSecurity BuildSecurity()
        {
            // The only rule is an allow for the current user. Permission changes and ownership are
            // not granted, and CreateNewInstance lets that user's processes add instances.
            var ps = new PipeSecurity();
            var me = WindowsIdentity.GetCurrent().User;
            ps.AddAccessRule(new PipeAccessRule(me, PipeAccessRights.ReadData
                                                | PipeAccessRights.WriteData
                                                | PipeAccessRights.ReadAttributes
                                                | PipeAccessRights.WriteAttributes
                                                | PipeAccessRights.ReadExtendedAttributes
                                                | PipeAccessRights.WriteExtendedAttributes
                                                | PipeAccessRights.CreateNewInstance
                                                | PipeAccessRights.ReadPermissions
                                                | PipeAccessRights.Synchronize,
                                                AccessControlType.Allow));
            return ps;
        }
    }
}
