// Stand-in for the remote relay server: a WebSocket endpoint at /ws that sends back each message it
// receives with the same message type, and answers a close with a close. Bind it with --urls.
using System.Net.WebSockets;

WebApplication app = WebApplication.Create(args);
app.UseWebSockets();
app.Map("/ws", async context => {
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using WebSocket ws = await context.WebSockets.AcceptWebSocketAsync();
    byte[] buffer = new byte[8192];
    while (true) {
        WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, context.RequestAborted);
        if (result.MessageType == WebSocketMessageType.Close) {
            await ws.CloseOutputAsync(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure, result.CloseStatusDescription, context.RequestAborted);
            return;
        }
        await ws.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, context.RequestAborted);
    }
});
app.Run();
