using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Xunit;

namespace MiteTec.Tests;

[Collection("port 14445")]
public class RelayTests(Stand stand) {
    [Fact]
    public void Each_client_gets_its_own_session_through_the_relay_server() {
        using Run relay = StartRelay(stand.Url);
        using (TcpClient first = Client(), second = Client()) {
            // Each frame is a 3-byte header plus its payload, so the totals checked below are
            // 3+3=6 and 3+5=8 bytes.
            byte[] one = [1, 0, 3, .. "one"u8], other = [2, 0, 5, .. "other"u8];
            Assert.Equal(one, Echo(first, one));
            Assert.Equal(other, Echo(second, other));
        }
        // Splitting on DONE gives three pieces once DONE has appeared twice, once for each
        // session.
        Run.Until(() => relay.Output.Split("DONE").Length == 3, "both sessions DONE");
        foreach (string step in new[] { "session=1 elapsedMs=", "session=2 elapsedMs=", "ACCEPT", "DNS InterNetwork", "WSS Open",
            "RELAY KEY request cmd=1 len=3 response cmd=1 len=3", "RELAY KEY request cmd=2 len=5 response cmd=2 len=5",
            "RELAY TOTAL tcpRead=6 wsSent=6 wsRead=6 tcpSent=6", "RELAY TOTAL tcpRead=8 wsSent=8 wsRead=8 tcpSent=8" })
            Assert.Contains(step, relay.Output);
    }

    [Fact]
    public void A_client_past_eight_live_sessions_is_dropped() {
        using Run relay = StartRelay(stand.Url);
        List<TcpClient> live = Enumerable.Range(0, 8).Select(_ => Client()).ToList();
        // A zero-length frame round-trips on each client, so all eight sessions are open before
        // the ninth connects.
        foreach (TcpClient client in live) Echo(client, [9, 0, 0]);
        // A read of 0 bytes means the bridge closed the extra connection.
        using (TcpClient extra = Client()) Assert.Equal(0, extra.GetStream().Read(new byte[1]));
        relay.WaitFor("Local session limit reached.");
        live.ForEach(client => client.Dispose());
    }

    [Fact]
    public void A_taken_port_fails_the_listener_with_exit_code_1() {
        using TcpListener taken = new(IPAddress.Loopback, 14445);
        taken.Start();
        using Run relay = Relay(stand.Url);
        Assert.Equal(1, relay.Exit());
        Assert.Contains("LISTENER FAILED AddressAlreadyInUse", relay.Output);
    }

    [Fact]
    public void Ctrl_C_ends_open_sessions_and_exits_0() {
        using Run relay = StartRelay(stand.Url);
        using TcpClient client = Client();
        Echo(client, [1, 0, 0]);
        Process.Start("kill", ["-INT", relay.Process.Id.ToString()]).WaitForExit();
        Assert.Equal(0, relay.Exit());
        Assert.Contains("DONE", relay.Output);
    }

    [Fact]
    public void An_unreachable_relay_server_fails_the_bridge_and_closes_the_client() {
        using Run relay = StartRelay($"ws://127.0.0.1:{Stand.FreePort()}/ws");
        using TcpClient client = Client();
        // Nothing listens on the port FreePort handed back, so the WebSocket connect fails and the
        // bridge closes the client, whose read returns 0 bytes.
        Assert.Equal(0, client.GetStream().Read(new byte[1]));
        relay.WaitFor("BRIDGE FAILED");
    }

    [Fact]
    public async Task A_close_from_the_relay_server_is_answered_with_a_close() {
        using HttpListener http = new();
        string url = $"http://127.0.0.1:{Stand.FreePort()}/ws/";
        http.Prefixes.Add(url);
        http.Start();
        using Run relay = StartRelay("ws" + url[4..]);
        using TcpClient client = Client();
        using WebSocket server = (await (await http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        await server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "tcp closed", default);
        // Receiving a Close back shows that the bridge answered the server's close.
        Assert.Equal(WebSocketMessageType.Close, (await server.ReceiveAsync(new byte[1], default)).MessageType);
        relay.WaitFor("STOP NormalClosure tcp closed");
    }

    [Fact]
    public async Task A_text_frame_ends_the_session_with_an_IOException() {
        (NetworkStream tcp, NetworkStream app) = Pair();
        (WebSocket ws, WebSocket server) = WebSockets();
        Task run = WssRelay.RunAsync(tcp, ws, CancellationToken.None);
        await server.SendAsync("text"u8.ToArray(), WebSocketMessageType.Text, true, default);
        // A text frame makes the task fault with IOException instead of passing data through.
        await Assert.ThrowsAsync<IOException>(() => run);
        app.Dispose();
    }

    [Fact]
    public async Task Split_headers_are_traced_once_and_a_foreign_close_reason_is_omitted() {
        (NetworkStream tcp, NetworkStream app) = Pair();
        (WebSocket ws, WebSocket server) = WebSockets();
        ConcurrentQueue<string> trace = new();
        Task run = WssRelay.RunAsync(tcp, ws, CancellationToken.None, trace.Enqueue);
        byte[] buffer = new byte[16];
        // The request header arrives split, first [5] and then [0,2] followed by the payload 7,8.
        // That gives cmd 5 and length 2, and each part passes through unchanged.
        foreach (byte[] part in new byte[][] { [5], [0, 2, 7, 8] }) {
            app.Write(part);
            WebSocketReceiveResult received = await server.ReceiveAsync(buffer, default);
            Assert.Equal(part, buffer[..received.Count]);
        }
        // The response header 6,1,0 gives cmd 6 and length 1×256+0=256, and the bytes 0,4 after it
        // are payload.
        foreach (byte[] part in new byte[][] { [6, 1], [0, 0, 4] }) {
            await server.SendAsync(part, WebSocketMessageType.Binary, true, default);
            app.ReadExactly(buffer, 0, part.Length);
            Assert.Equal(part, buffer[..part.Length]);
        }
        await server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "private words", default);
        await run;
        // There is one KEY line for the request and response pair, even though both headers
        // arrived in two pieces.
        Assert.Equal(["KEY request cmd=5 len=2 response cmd=6 len=256"], trace.Where(line => line.StartsWith("KEY")));
        Assert.Contains("WSS CLOSE code=NormalClosure reason=(remote text omitted for privacy)", trace);
        app.Dispose();
    }

    private static Run Relay(string url) => new(Path.Combine(Stand.Bin, "MiteTec-WSS-Bridge"), new() { ["MITETEC_RELAY"] = url });

    private static Run StartRelay(string url) {
        Run relay = Relay(url);
        relay.WaitFor("LISTEN 127.0.0.1:14445");
        return relay;
    }

    /// <summary>
    /// The timeout makes a read that never returns fail the test instead of hanging it.
    /// </summary>
    private static TcpClient Client() => new("127.0.0.1", 14445) { ReceiveTimeout = 15000 };

    private static byte[] Echo(TcpClient client, byte[] bytes) {
        client.GetStream().Write(bytes);
        byte[] answer = new byte[bytes.Length];
        client.GetStream().ReadExactly(answer);
        return answer;
    }

    /// <summary>
    /// The listener is disposed once the connection is accepted, and the accepted socket stays
    /// open.
    /// </summary>
    private static (NetworkStream, NetworkStream) Pair() {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        TcpClient near = new();
        near.Connect((IPEndPoint)listener.LocalEndpoint);
        return (near.GetStream(), listener.AcceptTcpClient().GetStream());
    }

    /// <summary>
    /// Builds a client WebSocket and a server WebSocket over one socket pair, with no HTTP
    /// handshake.
    /// </summary>
    private static (WebSocket, WebSocket) WebSockets() {
        (NetworkStream near, NetworkStream far) = Pair();
        return (WebSocket.CreateFromStream(near, new WebSocketCreationOptions()),
            WebSocket.CreateFromStream(far, new WebSocketCreationOptions { IsServer = true }));
    }
}
