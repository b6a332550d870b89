/*
 * A WPF window that shows a paged, searchable journal of either connections or file transfers.
 * Refresh pulls entries from the supplied delegate, passing true for transfers, and filters them
 * by the search text. It puts entries with a live activity first and newest after that, then cuts
 * out one page and groups it under headings. It also records which activities are visible in
 * onPage so progress updates touch only those. Tab switches, searches and paging go through
 * Navigate, which refreshes and scrolls back to the top. RefreshConnections and RefreshTransfers
 * keep the scroll position and act only when their tab is the one shown.
 */
using System.Linq;

namespace TeldeNor.Windows;

internal partial class SessionJournalWindow : System.Windows.Window
{
    private const int PageSize = 20;
    private readonly System.Func<bool, System.Collections.Generic.IEnumerable<JournalEntry>> readEntries;
    /// <summary>
    /// Keyed by activity Id and rebuilt on every Refresh, so it holds only activities on the
    /// current page.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Guid, JournalActivity> onPage = [];
    private static readonly System.Globalization.CultureInfo Russian = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
    private bool showTransfers;
    private int page;

    internal SessionJournalWindow(
        System.Func<bool, System.Collections.Generic.IEnumerable<JournalEntry>> readEntries)
    {
        this.readEntries = readEntries;
        InitializeComponent();
    }

    internal void SelectTab(bool transfers)
    {
        // Clearing a non-empty search raises SearchChanged, which already navigates to page 0, so
        // returning early avoids a second refresh.
        bool reset = showTransfers != transfers && SearchInput.Text.Length > 0;
        showTransfers = transfers;
        // A type key resolves to the default Button style, while "Primary" marks the active tab.
        ConnectionsTab.Style = (System.Windows.Style)FindResource(showTransfers ? typeof(System.Windows.Controls.Button) : "Primary");
        TransfersTab.Style = (System.Windows.Style)FindResource(showTransfers ? "Primary" : typeof(System.Windows.Controls.Button));
        SearchHint.Text = showTransfers
            ? "Поиск по имени файла, направлению или статусу"
            : "Поиск по участнику, типу подключения или дате";
        if (reset)
        {
            SearchInput.Clear();
            return;
        }
        Navigate(0);
    }

    internal void RefreshConnections() { if (!showTransfers) Refresh(); }
    internal void RefreshTransfers() { if (showTransfers) Refresh(); }
    internal void UpdateTransferProgress(TeldeNor.Core.SessionTransfer transfer)
    {
        // Transfers not on the current page are ignored until the next Refresh.
        if (showTransfers && onPage.TryGetValue(transfer.File.Id, out JournalActivity? activity))
            activity.Update(transfer);
    }

    private void Refresh(bool resetScroll = false)
    {
        string query = SearchInput.Text.Trim();
        JournalEntry[] all = [.. readEntries(showTransfers)
            .Where(entry => query.Length == 0 || Matches(entry, query))
            .OrderByDescending(entry => entry.Activity is not null)
            .ThenByDescending(entry => entry.Started)];

        // With 45 entries the last page index is (45-1)/20 = 2, and with no entries it is 0. A
        // page left out of range after entries shrink is pulled back.
        page = System.Math.Clamp(page, 0, System.Math.Max(0, (all.Length - 1) / PageSize));
        int start = page * PageSize;
        JournalEntry[] visible = [.. all.Skip(start).Take(PageSize)];
        // Captured before ItemsSource is replaced so it can be restored when resetScroll is false.
        double scrollOffset = JournalScroll.VerticalOffset;
        // GroupBy keeps first-appearance order, so the groups follow the active-first,
        // newest-first sort.
        JournalGroups.ItemsSource = visible.GroupBy(GroupTitle)
            .Select(group => new JournalGroup(group.Key, [.. group])).ToArray();
        onPage.Clear();
        foreach (JournalEntry entry in visible) if (entry.Activity is { } activity)
            onPage[activity.Id] = activity;
        EmptyJournal.Visibility = all.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        EmptyJournal.Text = query.Length > 0 ? "Записи не найдены."
            : showTransfers ? "Здесь появятся передачи файлов." : "Здесь появятся входящие подключения.";
        // On page 1 with 45 entries, start is 20 and 20 entries are visible, giving "21–40 из 45".
        PageRange.Text = all.Length == 0
            ? "0 записей" : $"{start + 1}–{start + visible.Length} из {all.Length}";
        PreviousPage.IsEnabled = page > 0;
        NextPage.IsEnabled = start + visible.Length < all.Length;
        JournalScroll.ScrollToVerticalOffset(resetScroll ? 0 : scrollOffset);
    }

    /// <summary>
    /// Several fields are joined with the formatted date and the group heading, so a query matches
    /// text from any of them, ignoring case.
    /// </summary>
    private static bool Matches(JournalEntry entry, string query) =>
        string.Join(" ", new[] { entry.Title, entry.Detail, entry.Status, entry.Duration,
            entry.Started.ToLocalTime().ToString("dd.MM.yyyy", Russian), entry.Time, GroupTitle(entry) })
            .Contains(query, System.StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Entries with an activity share one heading whatever their date. Other entries are grouped by
    /// local calendar day, with today and yesterday named and earlier days written out in full.
    /// </summary>
    private static string GroupTitle(JournalEntry row)
    {
        if (row.Activity is not null) return "Активные передачи";
        System.DateTime date = row.Started.LocalDateTime.Date;
        if (date == System.DateTime.Today) return "Сегодня";
        if (date == System.DateTime.Today.AddDays(-1)) return "Вчера";
        return date.ToString("d MMMM yyyy", Russian);
    }

    private void Navigate(int index) { page = index; Refresh(true); }
    private void ShowConnections(object sender, System.Windows.RoutedEventArgs e) => SelectTab(false);
    private void ShowTransfers(object sender, System.Windows.RoutedEventArgs e) => SelectTab(true);
    private void Previous(object sender, System.Windows.RoutedEventArgs e) => Navigate(page - 1);
    private void Next(object sender, System.Windows.RoutedEventArgs e) => Navigate(page + 1);
    private void SearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // While the XAML is still loading, named elements can be null, and events raised then are
        // skipped.
        if (SearchHint is null || JournalScroll is null) return;
        SearchHint.Visibility = SearchInput.Text.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        Navigate(0);
    }

    private async void CancelTransfer(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button is disabled during the cancel to block repeat clicks, and finally re-enables
        // it even if Cancel throws.
        if (sender is not System.Windows.Controls.Button button || button.Tag is not JournalActivity activity) return;
        button.IsEnabled = false;
        try { await activity.Cancel(); }
        finally { button.IsEnabled = true; }
    }
}
