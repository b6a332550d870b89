namespace TeldeNor.Core;

// A transfer that happened, as the Transfers tab shows it.
public sealed record SessionTransfer(
    OfferedFile File, bool Incoming, DateTimeOffset Started,
    TransferPhase Phase, long Bytes)
{
    // You can stop a transfer that is still running or paused; one that
    // already finished only has the list to leave.
    public bool CanCancel => Phase is TransferPhase.InProgress or TransferPhase.Paused;
}
