namespace TeldeNor.Core;

// Waiting for an answer (either side), running, or how it ended.
public enum TransferPhase
{
    Pending, Opening = Pending, Waiting = Pending, Paused = Pending,
    Active, InProgress = Active,
    Saved, Completed = Saved,
    Rejected, Declined = Rejected,
    Cancelled, Failed, ConnectionLost
}

// A transfer that happened, as the Transfers tab shows it.
public sealed record SessionTransfer(
    OfferedFile File, bool Incoming, DateTimeOffset Started,
    TransferPhase Phase, long Bytes)
{
    // You can stop a transfer that is still running or paused; one that
    // already finished only has the list to leave.
    public bool CanCancel => Phase is TransferPhase.InProgress or TransferPhase.Paused;
}
