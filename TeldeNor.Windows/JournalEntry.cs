using System.ComponentModel;
using TeldeNor.Core;

namespace TeldeNor.Windows;

// A row of the session journal; Tone is "positive" or "negative" for an outcome.
internal sealed record JournalEntry(DateTimeOffset Started, string Icon, string Title, string Detail,
    string? Duration, string? Status, string? Tone, JournalActivity? Activity)
{
    public string Time => Started.ToLocalTime().ToString("HH:mm");
}

internal sealed record JournalGroup(string Title, JournalEntry[] Entries);

// A transfer still running: its progress in the row, and how to cancel it.
internal sealed class JournalActivity(SessionTransfer transfer, Func<Task> cancel) : INotifyPropertyChanged
{
    public Guid Id { get; } = transfer.File.Id;
    public string Progress { get; private set; } = Describe(transfer);
    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(SessionTransfer next)
    {
        Progress = Describe(next);
        PropertyChanged?.Invoke(this, new(nameof(Progress)));
    }

    public Task Cancel() => cancel();

    private static string Describe(SessionTransfer row) => row.Phase == TransferPhase.Pending
        ? "Ожидает ответа" : $"{row.Bytes * 100 / Math.Max(1, row.File.Length)} %";
}
