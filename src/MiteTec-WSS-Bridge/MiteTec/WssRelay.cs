/*
 * Copies bytes both ways between a TCP stream and a WebSocket until one side ends, sending each
 * TCP read as one binary message and writing each received binary chunk straight to TCP. Two local
 * loops run at once under a linked cancellation source: whichever finishes or faults first
 * triggers cancellation of the other, and the byte counters are traced at the end. Both loops also
 * feed a shared, lock-guarded collector that traces each direction's opening header.
 */
using System.Net.WebSockets;

namespace MiteTec;

internal static class WssRelay {
    /// <summary>Relays raw session bytes: TCP<->binary frames, WSS<->TCP.</summary>
    public static async Task RunAsync(Stream tcp, WebSocket ws, CancellationToken token, Action<string>? trace = null) {
        using CancellationTokenSource session = CancellationTokenSource.CreateLinkedTokenSource(token);
        long tcpRead = 0, wsSent = 0, wsRead = 0, tcpSent = 0;
        byte[] requestHeader = new byte[3], responseHeader = new byte[3];
        int requestCount = 0, responseCount = 0;
        bool keyReported = false;
        Task outgoingTask = OutgoingAsync();
        Task incomingTask = IncomingAsync();
        try {
            // The first loop to end, by EOF, close frame or exception, ends the session;
            // cancelling next stops the other loop's pending read.
            await Task.WhenAny(outgoingTask, incomingTask);
            session.Cancel();
            try { await Task.WhenAll(outgoingTask, incomingTask); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        } finally { session.Cancel(); trace?.Invoke($"TOTAL tcpRead={tcpRead} wsSent={wsSent} wsRead={wsRead} tcpSent={tcpSent}"); }
        async Task OutgoingAsync() {
            byte[] buffer = new byte[8192];
            while (true) {
                int count = await tcp.ReadAsync(buffer, session.Token);
                if (count == 0) { trace?.Invoke("TCP EOF"); return; }
                tcpRead += count;
                Proto(buffer, count, true);
                // tcpRead equals count only on the first read with data, because zero-byte reads
                // return before the counter changes.
                if (tcpRead == count) trace?.Invoke($"FIRST TCP BYTES {count}");
                await ws.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, true, session.Token);
                wsSent += count;
                trace?.Invoke($"TCP -> WSS {count} bytes");
            }
        }
        async Task IncomingAsync() {
            byte[] buffer = new byte[8192];
            while (true) {
                // A message longer than 8192 bytes arrives over several receives, each forwarded
                // on its own, so message boundaries are not kept on the TCP side.
                WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), session.Token);
                if (result.MessageType == WebSocketMessageType.Close) { trace?.Invoke($"WSS CLOSE code={result.CloseStatus} reason={SafeReason(result.CloseStatusDescription)}"); return; }
                if (result.MessageType != WebSocketMessageType.Binary) throw new IOException("Unexpected text frame on binary transport.");
                wsRead += result.Count;
                Proto(buffer, result.Count, false);
                if (wsRead == result.Count) trace?.Invoke($"FIRST WSS BYTES {result.Count}");
                await tcp.WriteAsync(buffer.AsMemory(0, result.Count), session.Token);
                tcpSent += result.Count;
                trace?.Invoke($"WSS -> TCP {result.Count} bytes");
            }
        }
        // Only reads: collects each direction's 3-byte opening header (command, big-endian length),
        // which may come split over several reads, and traces both once.
        void Proto(byte[] buffer, int count, bool outgoing) {
            // One lock object serves both directions because the two loops call this concurrently
            // and share keyReported.
            lock (requestHeader) {
                if (keyReported) return;
                byte[] header = outgoing ? requestHeader : responseHeader;
                ref int held = ref outgoing ? ref requestCount : ref responseCount;
                // Example: with 1 byte held and a 5-byte read, take is 2, which fills the header;
                // later reads take 0.
                int take = Math.Min(header.Length - held, count);
                Array.Copy(buffer, 0, header, held, take);
                held += take;
                // The trace waits for both headers, so if either side sends fewer than 3 bytes no
                // KEY line appears.
                if (requestCount < 3 || responseCount < 3) return;
                keyReported = true;
                // Length is bytes 1 and 2 big-endian, so 0x01 then 0x02 gives 258.
                trace?.Invoke($"KEY request cmd={requestHeader[0]} len={requestHeader[1] << 8 | requestHeader[2]} response cmd={responseHeader[0]} len={responseHeader[1] << 8 | responseHeader[2]}");
            }
        }
    }

    /// <summary>
    /// Only the three listed reasons are echoed verbatim; any other remote text is replaced.
    /// </summary>
    private static string SafeReason(string? reason) => reason is null or "" ? "(empty)" : reason is "local tcp closed" or "tcp closed" or "Normal closure" ? reason : "(remote text omitted for privacy)";
}
