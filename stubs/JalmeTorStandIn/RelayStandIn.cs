// Stand-in for the JalmeTor relay: device IDs by key, presence, and the pairing of a
// host/{id} socket with a viewer/{id} socket, forwarding binary messages both ways,
// and messages between devices (RelayChats.cs).
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace JalmeTor.StandIn;

internal sealed partial class RelayStandIn
{
    private const string KeyHeader = "X-TeldeNor-Device-Key";
    private readonly Lock gate = new();
    private readonly Dictionary<string, string> idsByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> keysById = [];
    private readonly Dictionary<string, Host> waiting = [], busy = [];

    private sealed class Host(WebSocket socket, byte[] fingerprint)
    {
        public WebSocket Socket { get; } = socket;
        public byte[] Fingerprint { get; } = fingerprint;
        public TaskCompletionSource<WebSocket> Viewer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Map(RouteGroupBuilder relay)
    {
        relay.MapPost("/devices", Register);
        relay.MapPost("/status", (string[] ids) =>
        {
            lock (gate) return ids.Take(24).Where(id => waiting.ContainsKey(id) || busy.ContainsKey(id)).Distinct().ToArray();
        });
        relay.Map("/host/{id}", ServeHostAsync);
        relay.Map("/viewer/{id}", ServeViewerAsync);
        MapChats(relay);
    }

    private IResult Register(HttpContext context)
    {
        string key = context.Request.Headers[KeyHeader].ToString();
        if (!IsHex(key, 32)) return Results.BadRequest(new { error = "bad_key" });
        lock (gate)
        {
            if (!idsByKey.TryGetValue(key, out string? id))
            {
                do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                while (keysById.ContainsKey(id));
                idsByKey[key] = id;
                keysById[id] = key;
            }
            return Results.Json(new { id });
        }
    }

    // The ID whose key the caller presents, or null.
    private string? Caller(HttpContext context, string id)
    {
        string key = context.Request.Headers[KeyHeader].ToString();
        lock (gate) return idsByKey.TryGetValue(key, out string? owner) && owner == id ? id : null;
    }

    private async Task ServeHostAsync(HttpContext context, string id)
    {
        string fingerprint = context.Request.Headers["X-TeldeNor-Fingerprint"].ToString();
        if (!context.WebSockets.IsWebSocketRequest || !IsHex(fingerprint, 32)) { context.Response.StatusCode = 400; return; }
        if (Caller(context, id) is null) { context.Response.StatusCode = 403; return; }
        using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
        Host host = new(socket, Convert.FromHexString(fingerprint));
        Host? replaced;
        lock (gate) { waiting.TryGetValue(id, out replaced); waiting[id] = host; }
        if (replaced is not null) { replaced.Viewer.TrySetCanceled(); await CloseAsync(replaced.Socket); }
        try { await ForwardAsync(socket, host.Viewer.Task); }
        finally
        {
            lock (gate)
            {
                if (waiting.GetValueOrDefault(id) == host) waiting.Remove(id);
                if (busy.GetValueOrDefault(id) == host) busy.Remove(id);
            }
        }
    }

    private async Task ServeViewerAsync(HttpContext context, string id)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        string label = "";
        try { label = Encoding.UTF8.GetString(Convert.FromBase64String(context.Request.Headers["X-TeldeNor-Sender"].ToString())); }
        catch (FormatException) { }
        using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
        Host? host;
        byte answer;
        lock (gate)
        {
            answer = waiting.Remove(id, out host) ? (byte)0 : busy.ContainsKey(id) ? (byte)2 : (byte)1;
            if (host is not null) busy[id] = host;
        }
        if (host is null)
        {
            await socket.SendAsync(new[] { answer }, WebSocketMessageType.Binary, true, context.RequestAborted);
            await CloseAsync(socket);
            return;
        }
        try
        {
            await socket.SendAsync((byte[])[0, .. host.Fingerprint], WebSocketMessageType.Binary, true, context.RequestAborted);
            await host.Socket.SendAsync((byte[])[0, .. Encoding.UTF8.GetBytes(label.Length > 80 ? label[..80] : label)],
                WebSocketMessageType.Binary, true, context.RequestAborted);
        }
        catch (Exception) { host.Viewer.TrySetCanceled(); await CloseAsync(socket); return; }
        host.Viewer.TrySetResult(socket);
        await ForwardAsync(socket, Task.FromResult(host.Socket));
    }

    // Reads whole messages from one socket and sends them to its peer; when either side ends, closes both.
    private static async Task ForwardAsync(WebSocket from, Task<WebSocket> peer)
    {
        byte[] buffer = new byte[64 * 1024];
        WebSocket? to = null;
        try
        {
            while (true)
            {
                var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await from.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType != WebSocketMessageType.Binary) continue;
                to ??= await peer;
                await to.SendAsync(message.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
        }
        catch (Exception) { }
        finally
        {
            if (to is null && peer.IsCompletedSuccessfully) to = peer.Result;
            await CloseAsync(from);
            if (to is not null) await CloseAsync(to);
        }
    }

    private static async Task CloseAsync(WebSocket socket)
    {
        try
        {
            using var timeout = new CancellationTokenSource(2000);
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
        }
        catch (Exception) { socket.Abort(); }
    }

    private static bool IsHex(string value, int bytes) => value.Length == bytes * 2 && value.All(Uri.IsHexDigit);
}
