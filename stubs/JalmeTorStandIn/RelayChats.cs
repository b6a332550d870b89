// Stand-in for the JalmeTor relay's messages between devices: chats, their numbered messages,
// accepted and closed, each visible to its two parties, who authenticate with their device keys.
namespace JalmeTor.StandIn;

internal sealed partial class RelayStandIn
{
    private readonly List<Chat> chats = [];

    private sealed record ChatMessage(int Number, bool FromHost, long SentAt, string Text, string? Sender);
    private sealed record Start(string? DeviceId, string? Text, string? Sender);
    private sealed record Write(string? Text, string? Sender);
    private sealed class Chat(string starter, string deviceId, string? viewerSender)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Starter { get; } = starter;
        public string DeviceId { get; } = deviceId;
        public string? ViewerSender { get; } = viewerSender;
        public bool Accepted { get; set; }
        public bool Closed { get; set; }
        public List<ChatMessage> Messages { get; } = [];
        public object Summary => new { Id, DeviceId, Accepted, Closed, Last = Messages.LastOrDefault(), ViewerSender };
        public object Conversation => new { Id, DeviceId, Accepted, Closed, Last = Messages.LastOrDefault(), Messages = Messages.ToArray(), ViewerSender };
    }

    private void MapChats(RouteGroupBuilder relay)
    {
        relay.MapGet("/chats/{me}", (HttpContext context, string me) => Party(context, me, null, _ =>
            Results.Json(chats.Where(chat => chat.Starter == me || chat.DeviceId == me)
                .OrderByDescending(chat => chat.Messages.LastOrDefault()?.SentAt).Select(chat => chat.Summary))));
        relay.MapPost("/chats/{me}", (HttpContext context, string me, Start body) => Party(context, me, null, _ =>
        {
            if (body.DeviceId is null || body.DeviceId == me || !keysById.ContainsKey(body.DeviceId)) return Results.NotFound();
            if (Text(body.Text) is not { } text) return Results.BadRequest();
            var chat = new Chat(me, body.DeviceId, Label(body.Sender));
            chat.Messages.Add(new(1, false, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), text, Label(body.Sender)));
            chats.Add(chat);
            return Results.Json(chat.Conversation);
        }));
        relay.MapGet("/chats/{me}/{chatId}", (HttpContext context, string me, string chatId) =>
            Party(context, me, chatId, chat => Results.Json(chat!.Conversation)));
        relay.MapPost("/chats/{me}/{chatId}/messages", (HttpContext context, string me, string chatId, Write body) =>
            Party(context, me, chatId, chat =>
            {
                bool fromHost = chat!.DeviceId == me;
                if (chat.Closed || (fromHost && !chat.Accepted)) return Results.Conflict();
                if (Text(body.Text) is not { } text) return Results.BadRequest();
                chat.Messages.Add(new(chat.Messages.Count + 1, fromHost, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), text, Label(body.Sender)));
                return Results.Json(chat.Conversation);
            }));
        relay.MapPost("/chats/{me}/{chatId}/accept", (HttpContext context, string me, string chatId) =>
            Party(context, me, chatId, chat =>
            {
                if (chat!.DeviceId != me) return Results.StatusCode(403);
                if (chat.Closed) return Results.Conflict();
                chat.Accepted = true;
                return Results.Json(chat.Conversation);
            }));
        relay.MapPost("/chats/{me}/{chatId}/close", (HttpContext context, string me, string chatId) =>
            Party(context, me, chatId, chat =>
            {
                chat!.Closed = true;
                return Results.Json(chat.Conversation);
            }));
    }

    // Runs the action under the relay's lock for a caller with the key of {me}, on a chat of theirs.
    private IResult Party(HttpContext context, string me, string? chatId, Func<Chat?, IResult> action)
    {
        if (Caller(context, me) is null) return Results.Unauthorized();
        lock (gate)
        {
            Chat? chat = chatId is null ? null
                : chats.FirstOrDefault(item => item.Id == chatId && (item.Starter == me || item.DeviceId == me));
            return chatId is not null && chat is null ? Results.NotFound() : action(chat);
        }
    }

    private static string? Text(string? value) => value?.Trim() is { Length: >= 1 and <= 500 } text ? text : null;
    private static string? Label(string? value) => value?.Trim() is { Length: > 0 and <= 80 } label ? label : null;
}
