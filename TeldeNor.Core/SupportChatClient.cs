using System.Net;
using System.Net.Http.Json;

namespace TeldeNor.Core;

/// <summary>Messages between devices through the relay, for this computer's relay ID.</summary>
public sealed class SupportChat(Uri endpoint)
{
    private readonly Dictionary<string, int> seen = [], known = [];
    private string? id, key;
    private bool loaded, viewing;

    public IReadOnlyList<ChatRow> Rows { get; private set; } = [];
    public ChatConversation? Conversation { get; private set; }

    /// <summary>The list or the open conversation changed.</summary>
    public event Action? Changed;
    /// <summary>The other side wrote a message that is not being viewed.</summary>
    public event Action<ChatRow>? MessageReceived;

    /// <summary>Whether the Messages page is in front of the person.</summary>
    public bool Viewing
    {
        get => viewing;
        set { viewing = value; if (value && Conversation is { } open) MarkSeen(open); }
    }

    public void SetHost(string? id, string? key)
    {
        if (id == this.id && key == this.key) return;
        this.id = id; this.key = key;
        loaded = false; seen.Clear(); known.Clear();
        Rows = []; Conversation = null;
        Changed?.Invoke();
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (id is not { } me) return;
        var summaries = await SendAsync<ChatSummary[]>(HttpMethod.Get, "chats/" + me, null, ct);
        if (me != id) return;
        bool changed = false;
        if (Conversation is { } open && summaries.FirstOrDefault(summary => summary.Id == open.Id) is { } current
            && current != open.Summary)
        {
            Conversation = await SendAsync<ChatConversation>(HttpMethod.Get, $"chats/{me}/{open.Id}", null, ct);
            changed = true;
        }
        if (Viewing && Conversation is { } viewed) seen[viewed.Id] = viewed.Last?.Number ?? 0;
        List<ChatRow> news = [];
        var rows = summaries.Select(summary =>
        {
            int last = summary.Last?.Number ?? 0;
            bool incoming = summary.DeviceId == me;
            if (!loaded) seen[summary.Id] = last;
            var row = new ChatRow(summary, incoming,
                summary.Last?.FromHost != incoming && last > seen.GetValueOrDefault(summary.Id));
            if (row.Unread && last > known.GetValueOrDefault(summary.Id)) news.Add(row);
            known[summary.Id] = last;
            return row;
        }).ToArray();
        loaded = true;
        if (changed || !rows.SequenceEqual(Rows)) { Rows = rows; Changed?.Invoke(); }
        foreach (var row in news) MessageReceived?.Invoke(row);
    }

    public async Task OpenAsync(string chatId)
    {
        Show(await SendAsync<ChatConversation>(HttpMethod.Get, $"chats/{Me}/{chatId}", null, default));
    }

    /// <summary>Starts a chat to another device with its first message.</summary>
    public Task StartAsync(string deviceId, string text, string? sender) =>
        ActAsync("chats/" + Me, new { deviceId = Relay.DeviceId(deviceId), text = Text(text), sender });

    public Task SendAsync(string text, string? sender) =>
        ActAsync($"chats/{Me}/{Open.Id}/messages", new { text = Text(text), sender });

    public Task AcceptAsync() => ActAsync($"chats/{Me}/{Open.Id}/accept", null);

    public Task CloseAsync() => ActAsync($"chats/{Me}/{Open.Id}/close", null);

    private string Me => id ?? throw new InvalidOperationException("Нет ID этого компьютера.");
    private ChatConversation Open => Conversation ?? throw new InvalidOperationException("Откройте диалог.");

    private static string Text(string value) => value.Trim() is { Length: >= 1 and <= 500 } text ? text
        : throw new FormatException("Введите сообщение до 500 символов.");

    private async Task ActAsync(string path, object? body)
    {
        Show(await SendAsync<ChatConversation>(HttpMethod.Post, path, body, default));
        await RefreshAsync();
    }

    private void Show(ChatConversation conversation)
    {
        Conversation = conversation;
        known[conversation.Id] = Math.Max(known.GetValueOrDefault(conversation.Id), conversation.Last?.Number ?? 0);
        if (Viewing) MarkSeen(conversation);
        Changed?.Invoke();
    }

    private void MarkSeen(ChatConversation conversation)
    {
        seen[conversation.Id] = conversation.Last?.Number ?? 0;
        if (Rows.Any(row => row.Summary.Id == conversation.Id && row.Unread))
        {
            Rows = Rows.Select(row => row.Summary.Id == conversation.Id ? row with { Unread = false } : row).ToArray();
            Changed?.Invoke();
        }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, Relay.HttpUri(endpoint, path));
        request.Headers.Add("X-TeldeNor-Device-Key", key);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await Relay.Http.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException("Диалог закрыт или ещё не принят.");
        if (!response.IsSuccessStatusCode)
            throw new IOException(response.StatusCode == HttpStatusCode.NotFound
                ? "Диалог или компьютер не найден." : "Сервер JalmeTor не выполнил запрос.");
        return await response.Content.ReadFromJsonAsync<T>(ct) ?? throw new IOException("Сервер JalmeTor вернул пустой ответ.");
    }
}
