/*
 * Declares private records that MainWindow uses for session entries and for a journal grouping
 * them with transfers and optional Left and Top values.
 */
using TeldeNor.Core;

namespace TeldeNor.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Ended is nullable, so a record can exist without an end time.
    /// </summary>
    private sealed record SessionRecord(
        DateTimeOffset Started,
        DateTimeOffset? Ended,
        Access Permission,
        string Code,
        AccessPath Method,
        string Guest);

    private sealed record SessionJournal(
        List<SessionRecord> Sessions,
        List<SessionTransfer> Transfers,
        double? Left,
        double? Top);
}
