/*
 * Immutable chat data: single messages, list summaries, display rows and whole conversations. A
 * conversation can be reduced to its summary.
 */
namespace TeldeNor.Core;

public sealed record ChatMessage(int Number, bool FromHost, long SentAt, string Text, string? Sender = null)
{
    public string? SenderLabel => SenderIdentity.OptionalLabel(Sender);
}

public sealed record ChatSummary(
    string Id,
    string DeviceId,
    bool Accepted,
    bool Closed,
    ChatMessage? Last,
    string? ViewerSender = null)
{
    /// <summary>
    /// When ViewerSender has no usable label, a fixed default name is shown.
    /// </summary>
    public string IncomingName => SenderIdentity.OptionalLabel(ViewerSender) ?? "Входящий диалог";
}

public sealed record ChatRow(ChatSummary Summary, bool Incoming, bool Unread);

public sealed record ChatConversation(
    string Id,
    string DeviceId,
    bool Accepted,
    bool Closed,
    ChatMessage? Last,
    IReadOnlyList<ChatMessage> Messages,
    string? ViewerSender = null)
{
    /// <summary>
    /// A new summary is built on each access, and the Messages list is left out.
    /// </summary>
    public ChatSummary Summary => new(Id, DeviceId, Accepted, Closed, Last, ViewerSender);
}
