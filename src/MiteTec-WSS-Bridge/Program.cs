/*
 * Listens on loopback port 14445 and bridges each accepted TCP client to a WebSocket server taken
 * from MITETEC_RELAY or a built-in default. Each client runs a Bridge task stored under an
 * increasing id in a shared dictionary, and ForgetWhenDone removes it on completion, which keeps
 * the count used by the eight-session cap. Ctrl+C cancels the shutdown token, which stops
 * accepting and, through linked tokens, every session, which Main awaits before exiting.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using MiteTec;

internal class Program {
    /// <summary>Creates the loopback listener and forwards each TCP client to wss-server.</summary>
    private static async Task Main(string[] args) {
        using var shutdown = new CancellationTokenSource();
        Uri remote = new(Environment.GetEnvironmentVariable("MITETEC_RELAY") ?? "wss://relay.host.example/ws");
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; shutdown.Cancel(); };
        // ExclusiveAddressUse stops another socket from binding the same port.
        TcpListener listener = new(IPAddress.Loopback, 14445) { Server = { ExclusiveAddressUse = true } };
        ConcurrentDictionary<int, Task> sessions = new();
        int nextId = 0;
        try {
            listener.Start(8);
            Trace("LISTEN 127.0.0.1:14445");
            while (!shutdown.IsCancellationRequested) {
                TcpClient client = await listener.AcceptTcpClientAsync(shutdown.Token);
                // Extra clients are closed at once; a finished session counts until its dictionary
                // entry is removed.
                if (sessions.Count >= 8) { client.Dispose(); Trace("Local session limit reached."); continue; }
                int id = unchecked(++nextId);
                Task session = Bridge(client, id);
                sessions[id] = session;
                // Attaching ForgetWhenDone after the entry is stored ensures its removal cannot
                // run before the add.
                _ = ForgetWhenDone(id, session);
            }
        } catch (OperationCanceledException) when (shutdown.IsCancellationRequested) {
        } catch (SocketException error) { Trace($"LISTENER FAILED {error.SocketErrorCode}"); Environment.ExitCode = 1; }
        finally { shutdown.Cancel(); listener.Stop(); await Task.WhenAll(sessions.Values.ToArray()); }

        async Task ForgetWhenDone(int id, Task task) { try { await task; } finally { sessions.TryRemove(id, out _); } }

        // Connects WSS and relays bytes until either direction closes or errors.
        async Task Bridge(TcpClient tcp, int id) {
            Stopwatch clock = Stopwatch.StartNew();
            void Session(string message) => Trace($"session={id} elapsedMs={clock.ElapsedMilliseconds} {message}");
            using (tcp) using (ClientWebSocket ws = new()) using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token)) {
                Session("ACCEPT");
                try {
                    // The 10-second limit covers DNS and the WebSocket handshake; it is lifted
                    // after connecting so the relay itself is not cut off.
                    linked.CancelAfter(TimeSpan.FromSeconds(10));
                    // The addresses are only traced by family; ConnectAsync is still given the
                    // URI.
                    IPAddress[] addresses = await Dns.GetHostAddressesAsync(remote.DnsSafeHost, linked.Token);
                    Session($"DNS {string.Join(",", addresses.Select(address => address.AddressFamily))}");
                    ws.Options.Proxy = null;
                    await ws.ConnectAsync(remote, linked.Token);
                    linked.CancelAfter(Timeout.InfiniteTimeSpan);
                    Session($"WSS {ws.State} subprotocol={ws.SubProtocol ?? "(none)"}");
                    try { await WssRelay.RunAsync(tcp.GetStream(), ws, linked.Token, message => Session($"RELAY {message}")); }
                    finally { Session("RELAY END"); }
                } catch (Exception error) { Session($"BRIDGE FAILED {error.GetType().Name}: {error.Message}"); }
                finally {
                    Session("STOP " + (ws.CloseStatus == null ? ws.State.ToString() : $"{ws.CloseStatus} {ws.CloseStatusDescription}"));
                    // A close frame is sent only in states that still allow sending, within 2
                    // seconds, and any error is ignored since the session is ending anyway.
                    try { using CancellationTokenSource close = new(TimeSpan.FromSeconds(2)); if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", close.Token); } catch { }
                    tcp.Close();
                    Session("DONE");
                }
            }
        }
    }
    /// <summary>
    /// Prefixes every line with a round-trip format local timestamp.
    /// </summary>
    internal static void Trace(string text) => Console.WriteLine($"{DateTimeOffset.Now:O} {text}");
}
