/*
 * Shows an always-on-top 54-pixel indicator window while a session is live, with a popup that
 * summarizes the session and offers actions. A press on the indicator becomes a click or a drag
 * depending on whether the pointer moves 5 pixels; a drag stores the new position in the journal
 * and saves it. The popup is rebuilt from liveSession each time it opens, and indicatorClock
 * refreshes its elapsed-time line until the popup closes. The same part also moves transfers into
 * the journal, supplies entries to the journal window, draws monitor tiles and queues message
 * notifications so that only one shows at a time.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using TabItem = System.Windows.Controls.TabItem;
using TeldeNor.Core;
using QRCoder;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using MessageBox = System.Windows.MessageBox;
using Cursors = System.Windows.Input.Cursors;
using Ellipse = System.Windows.Shapes.Ellipse;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using SystemSounds = System.Media.SystemSounds;

namespace TeldeNor.Windows;

public partial class MainWindow : Window
{
    void BuildIndicator()
    {
        // Press point relative to the hub, or null when no click is pending; a drag or a release
        // clears it, so each press yields either a click or a drag, never both.
        Point? down = null;
        Border hub = new()
        {
            Background = (Brush)FindResource("Panel"), BorderBrush = (Brush)FindResource("Accent"),
            BorderThickness = new(1), CornerRadius = new(15), Margin = new(4), Cursor = Cursors.Hand, Focusable = true,
            ToolTip = "Активный сеанс TeldeNor. Нажмите для действий, перетащите для перемещения."
        };
        AutomationProperties.SetName(hub, "Активный сеанс TeldeNor");

        Grid mark = new();
        mark.Children.Add(new TextBlock { Text = "\uE7F4", FontFamily = new("Segoe MDL2 Assets"), FontSize = 24, Foreground = (Brush)FindResource("Accent"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        Ellipse halo = new() { Width = 17, Height = 17, Fill = (Brush)FindResource("Mint"), Margin = new(0, 2, 2, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Opacity = .18 };
        mark.Children.Add(halo);
        mark.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = (Brush)FindResource("Mint"), Margin = new(0, 6, 6, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top });
        // The halo pulses only when the system setting for client-area animation is on; otherwise
        // it stays at its static opacity.
        if (SystemParameters.ClientAreaAnimation)
            halo.BeginAnimation(OpacityProperty, new DoubleAnimation(.09, .45, TimeSpan.FromMilliseconds(1050)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        hub.Child = mark;

        // The saved journal position is used when present; otherwise the window sits 74 px from
        // the right edge and 36% down. Either way it is clamped to keep all 54 px inside the work
        // area, and Math.Max keeps the range valid on a work area narrower than that. Example:
        // Right 1920 with no saved Left gives 1846, inside the 1866 limit.
        var area = SystemParameters.WorkArea;
        Window window = indicator = new()
        {
            Title = "Активный сеанс TeldeNor", Topmost = true, ShowInTaskbar = false, ShowActivated = false,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true,
            Background = Brushes.Transparent, Width = 54, Height = 54, Content = hub,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = Math.Clamp(journal.Left ?? area.Right - 74, area.Left, Math.Max(area.Left, area.Right - 54)),
            Top = Math.Clamp(journal.Top ?? area.Top + area.Height * .36, area.Top, Math.Max(area.Top, area.Bottom - 54))
        };
        // StaysOpen is false, so a click outside closes the popup, and its Closed handler then
        // stops the clock.
        Popup popup = indicatorPopup = new()
        {
            PlacementTarget = hub, Placement = PlacementMode.Left, HorizontalOffset = -5,
            AllowsTransparency = true, StaysOpen = false, PopupAnimation = PopupAnimation.Fade
        };
        indicatorClock.Tick += (_, _) => RefreshIndicatorTime();
        popup.Closed += (_, _) => indicatorClock.Stop();
        // Capturing the mouse keeps Move and Up events arriving after the pointer leaves the small
        // hub.
        hub.MouseLeftButtonDown += (_, e) => { down = e.GetPosition(hub); hub.CaptureMouse(); };
        hub.MouseMove += (_, e) =>
        {
            // A drag starts only while the left button is still down and the pointer has moved at
            // least 5 px from the press point; smaller moves still count as a click on release.
            if (down is not { } start || e.LeftButton != MouseButtonState.Pressed ||
                (e.GetPosition(hub) - start).Length < 5) return;
            down = null;
            popup.IsOpen = false;
            hub.ReleaseMouseCapture();
            // DragMove throws when the left button is no longer pressed; in that case the position
            // is not saved.
            try { window.DragMove(); }
            catch (InvalidOperationException) { return; }
            // journal is replaced with a copy that holds the new coordinates, then persisted so
            // the next BuildIndicator places the window there.
            journal = journal with { Left = window.Left, Top = window.Top };
            SaveSessionHistory();
        };
        hub.MouseLeftButtonUp += (_, _) =>
        {
            // After a drag, down is already null, so the release does not open the popup.
            if (down is null) return;
            down = null;
            hub.ReleaseMouseCapture();
            ToggleIndicatorPopup();
        };
        hub.KeyDown += (_, e) =>
        {
            // Enter and Space give keyboard users the same toggle as a click, since the hub is
            // focusable.
            if (e.Key is Key.Enter or Key.Space) { ToggleIndicatorPopup(); e.Handled = true; }
        };
    }

    /// <summary>
    /// Does nothing without a live session. The content is rendered before opening so that it
    /// reflects the current session, and the clock starts so the time line keeps updating.
    /// </summary>
    void ToggleIndicatorPopup()
    {
        Popup? popup = indicatorPopup;
        if (popup is null || liveSession is null) return;
        if (popup.IsOpen) { popup.IsOpen = false; return; }
        RenderIndicator();
        popup.IsOpen = true;
        indicatorClock.Start();
    }

    void RenderIndicator()
    {
        // The whole panel is rebuilt on each call, and indicatorTime is pointed at the new time
        // line so RefreshIndicatorTime updates the visible block.
        if (indicatorPopup is not { } popup || liveSession is not { } current) return;
        StackPanel panel = new() { Margin = new(15), Width = 292 };
        panel.Children.Add(new TextBlock { Text = "●  Активный сеанс", Foreground = (Brush)FindResource("Mint"), Margin = new(0, 0, 0, 6) });
        panel.Children.Add(IndicatorHeading(current.Permission == Access.Control ? "Удалённое управление" : "Удалённый просмотр"));
        // With no guest name and a null code this reads "Код гостя —"; a guest name is prefixed
        // and separated by a dot.
        panel.Children.Add(IndicatorHint((string.IsNullOrEmpty(activeGuest) ? "" : activeGuest + "  ·  ") + "Код гостя " + (current.Code ?? "—")));
        panel.Children.Add(IndicatorHint(current.Method == AccessPath.Attended ? "Подтверждено на этом ПК" : "По отдельному паролю"));
        indicatorTime = IndicatorHint("");
        panel.Children.Add(indicatorTime);
        RefreshIndicatorTime();
        // The popup is closed before the session ends, so it is not left showing a finished
        // session.
        Button disconnect = IndicatorAction("Завершить сеанс", () => { popup.IsOpen = false; host?.EndSession(); });
        disconnect.Background = (Brush)FindResource("Danger");
        disconnect.Foreground = (Brush)FindResource("DangerText");
        panel.Children.Add(disconnect);
        panel.Children.Add(IndicatorAction("Сообщения", () =>
        {
            popup.IsOpen = false;
            // The session chat opens only when the host exchange reports chat available; otherwise
            // the general messages view is restored.
            if (host?.Exchange is { ChatAvailable: true } exchange) ShowSessionConversation(exchange);
            else RestoreMessages();
        }));
        panel.Children.Add(IndicatorAction("История подключений", () => OpenSessionJournal(false)));
        panel.Children.Add(IndicatorAction("Передачи файлов", () => OpenSessionJournal(true)));
        popup.Child = new Border
        {
            Background = (Brush)FindResource("Panel"), BorderBrush = (Brush)FindResource("Border"),
            BorderThickness = new(1), CornerRadius = new(15), Child = panel
        };
    }

    void RefreshIndicatorTime()
    {
        // Does nothing when the popup was never rendered or the session has ended.
        if (indicatorTime is { } time && liveSession is { } current)
            time.Text = $"Начало {current.Started.ToLocalTime():HH:mm} · {Duration(DateTimeOffset.UtcNow - current.Started)}";
    }

    /// <summary>
    /// Examples: 65 minutes gives "1 ч 5 мин" and 90 seconds gives "1 мин 30 сек". A negative span
    /// under a minute shows "0 сек" because of Math.Max.
    /// </summary>
    static string Duration(TimeSpan span) => span.TotalHours >= 1 ? $"{(int)span.TotalHours} ч {span.Minutes} мин" :
        span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes} мин {span.Seconds} сек" : $"{Math.Max(0, span.Seconds)} сек";

    /// <summary>
    /// Cancellable rows are kept in activeTransfers, keyed by file id, together with their
    /// exchange. Rows that can no longer be cancelled are written once to the front of
    /// journal.Transfers and saved.
    /// </summary>
    void TrackTransfer(SessionExchange exchange, SessionTransfer row)
    {
        Guid id = row.File.Id;
        bool tracked = activeTransfers.TryGetValue(id, out var active);
        if (row.CanCancel)
        {
            // An untracked cancellable row that already has a journal record is a late update for
            // a finished transfer and is ignored.
            if (!tracked && journal.Transfers.Any(record => SameTransfer(record, row))) return;
            activeTransfers[id] = (exchange, row);
            // If the phase is unchanged, only progress needs refreshing, which avoids rebuilding
            // the whole transfer list.
            if (tracked && active.Record.Phase == row.Phase)
            {
                journalWindow?.UpdateTransferProgress(row);
                return;
            }
        }
        else
        {
            // Removal requires the same start and direction, so a newer transfer that reuses the
            // file id stays tracked.
            if (tracked && SameTransfer(active.Record, row)) activeTransfers.Remove(id);
            // Duplicate final rows are skipped, so repeated notifications add only one journal
            // record.
            if (journal.Transfers.Any(record => SameTransfer(record, row))) return;
            journal.Transfers.Insert(0, row);
            TrimJournal(journal.Transfers);
            SaveSessionHistory();
        }
        // A new row, a phase change or a new journal record forces a full refresh of the open
        // journal window.
        journalWindow?.RefreshTransfers();
    }

    /// <summary>
    /// Identity is file id, direction and start time; phase and progress are deliberately ignored.
    /// </summary>
    static bool SameTransfer(SessionTransfer left, SessionTransfer right)
        => left.File.Id == right.File.Id && left.Incoming == right.Incoming && left.Started == right.Started;

    TextBlock IndicatorHeading(string value) => new()
    {
        Text = value, Foreground = (Brush)FindResource("Text"), FontWeight = FontWeights.SemiBold,
        FontSize = 19, Margin = new(0, 0, 0, 8)
    };

    TextBlock IndicatorHint(string value) => new()
    {
        Text = value, Foreground = (Brush)FindResource("Muted"), TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 2, 0, 4)
    };

    /// <summary>
    /// The action runs on every click; the button holds no state of its own.
    /// </summary>
    static Button IndicatorAction(string label, Action action)
    {
        Button button = new()
        {
            Content = label,
            Margin = new(0, 5, 0, 0),
            MinHeight = 35,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Click += (_, _) => action();
        return button;
    }

    void ShowSessionHistory(object sender, RoutedEventArgs e) => OpenSessionJournal(false);

    /// <summary>
    /// Keeps at most one journal window. The Closed handler clears the field so the next call
    /// creates a fresh one, and JournalEntries is handed over as the source of its entries.
    /// </summary>
    void OpenSessionJournal(bool transfers)
    {
        if (indicatorPopup is not null) indicatorPopup.IsOpen = false;
        SessionJournalWindow? window = journalWindow;
        if (window is null)
        {
            window = journalWindow = new(JournalEntries) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            // The DWM attribute call needs a window handle, which exists only once
            // SourceInitialized fires; it passes attribute 20 with a 4-byte int value of 1.
            window.SourceInitialized += (_, _) =>
            {
                int dark = 1;
                DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 20, ref dark, 4);
            };
            window.Closed += (_, _) => journalWindow = null;
            window.SelectTab(transfers);
            window.Show();
        }
        else window.SelectTab(transfers);
        // An existing window may be hidden or minimized, so it is shown, restored and activated.
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>
    /// A lazy iterator, so entries are computed each time the window enumerates it. Transfers list
    /// the active ones first, each with a cancel action, then the journal rows without one.
    /// </summary>
    IEnumerable<JournalEntry> JournalEntries(bool transfers)
    {
        if (transfers)
        {
            foreach ((SessionExchange exchange, SessionTransfer row) in activeTransfers.Values)
                yield return TransferEntry(row, new JournalActivity(row,
                    () => WithExchangeStatus(() => exchange.CancelTransferAsync(row.File.Id))));
            foreach (SessionTransfer row in journal.Transfers) yield return TransferEntry(row, null);
            yield break;
        }
        foreach (SessionRecord record in journal.Sessions)
        {
            string role = record.Permission == Access.Control ? "Управление" : "Просмотр";
            string path = record.Method == AccessPath.Attended ? "Подтверждено на ПК" : "По отдельному паролю";
            // The live record is found by reference to liveSession, and its title uses the current
            // activeGuest rather than the stored guest.
            bool live = ReferenceEquals(liveSession, record);
            string guest = live ? activeGuest : record.Guest;
            // Title fallback: the guest name, else "Гость" plus the code, else a generic device
            // label; the code goes in the subtitle only when a name took the title.
            string title = !string.IsNullOrWhiteSpace(guest) ? guest
                : record.Code is { Length: > 0 } code ? "Гость " + code : "Удалённое устройство";
            string subtitle = role + " · " + path;
            if (!string.IsNullOrWhiteSpace(guest) && record.Code is { Length: > 0 })
                subtitle += " · " + record.Code;
            // A live record is marked "В сеансе" (positive). An ended record shows its duration
            // without a status. A record with no end that is not live is marked "Прерван"
            // (negative).
            yield return new(record.Started, "\uE7F4", title, subtitle,
                record.Ended is { } ended ? Duration(ended - record.Started) : null,
                live ? "В сеансе" : record.Ended is null ? "Прерван" : null, live ? "positive" : record.Ended is null ? "negative" : null, null);
        }
    }

    static JournalEntry TransferEntry(SessionTransfer row, JournalActivity? activity)
    {
        string subtitle = (row.Incoming ? "Приём" : "Отправка") + " · " + FileSize(row.File.Length);
        if (row.Phase == TransferPhase.Pending) subtitle += " · Ожидает подтверждения";
        // Pending and other unlisted phases have no outcome and therefore no tone; only Completed
        // is positive.
        string? outcome = row.Phase switch
        {
            TransferPhase.Completed => "Завершена",
            TransferPhase.Declined => "Отклонена",
            TransferPhase.Cancelled => "Отменена",
            TransferPhase.Failed => "Ошибка",
            TransferPhase.ConnectionLost => "Связь прервана",
            _ => null
        };
        return new(row.Started, row.Incoming ? "\uE896" : "\uE898", row.File.Name, subtitle, null, outcome,
            outcome is null ? null : row.Phase == TransferPhase.Completed ? "positive" : "negative", activity);
    }

    /// <summary>
    /// Uses binary thresholds with at most one decimal, formatted for ru-RU, so 1,572,864 bytes
    /// gives "1,5 МБ" and 1023 gives "1023 Б".
    /// </summary>
    static string FileSize(long length)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        return length >= 1024 * 1024 * 1024 ? (length / 1_073_741_824.0).ToString("0.#", culture) + " ГБ"
            : length >= 1024 * 1024 ? (length / 1_048_576.0).ToString("0.#", culture) + " МБ"
            : length >= 1024 ? (length / 1024.0).ToString("0.#", culture) + " КБ" : length.ToString(culture) + " Б";
    }

    void RenderMonitorTiles(MonitorState? state)
    {
        MonitorTiles.Children.Clear();
        // The section is shown only when there is more than one display; with one or none the
        // tiles stay cleared and hidden.
        MonitorSection.Visibility = state is { Displays.Count: > 1 } ? Visibility.Visible : Visibility.Collapsed;
        if (state is not { Displays.Count: > 1 }) return;
        foreach (RemoteMonitor display in state.Displays)
        {
            bool chosen = display.Id == state.Selected;
            Button tile = new()
            {
                Style = (Style)FindResource(chosen ? "Primary" : typeof(Button)),
                Margin = new(0, 0, 6, 5), Padding = new(8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, ToolTip = display.Name + " · " + display.Details
            };
            AutomationProperties.SetName(tile, display.Name);
            AutomationProperties.SetHelpText(tile, display.Details + (chosen ? " · Выбран" : ""));
            DockPanel body = new();
            TextBlock icon = new()
            {
                Text = "\uE7F4", FontFamily = new("Segoe MDL2 Assets"), FontSize = 20,
                Foreground = chosen ? tile.Foreground : (Brush)FindResource("Accent"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0)
            };
            DockPanel.SetDock(icon, Dock.Left);
            body.Children.Add(icon);
            StackPanel text = new();
            text.Children.Add(new TextBlock { Text = display.Name, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = display.Details, Foreground = chosen ? tile.Foreground : (Brush)FindResource("Muted"), FontSize = 11, Margin = new(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            body.Children.Add(text);
            tile.Content = body;
            tile.Click += (_, _) =>
            {
                // Clicking the selected tile just closes the popup; any other tile closes it only
                // if the viewer accepts the selection.
                if (!chosen && viewer?.SelectMonitor(display.Id) != true) return;
                PicturePopup.IsOpen = false;
            };
            MonitorTiles.Children.Add(tile);
        }
    }

    void ShowMessageNotification(ChatRow row)
    {
        // A saved device is looked up only for outgoing rows. An incoming row without a sender
        // label gets the generic label, and a device with a company shows "Name · Company".
        var peer = row.Incoming
            ? null
            : history.Saved.FirstOrDefault(item => item.Id == row.Summary.DeviceId);
        string sender = row.Summary.Last.SenderLabel ?? (peer is null
            ? "Входящее сообщение"
            : peer.Company is { Length: > 0 } ? peer.Name + " · " + peer.Company : peer.Name);
        EnqueueMessageNotice(new(sender, row.Summary.Last.Text, async () =>
        {
            RestoreMessages();
            // The conversation opens only if restoring actually made the messages page visible;
            // chatDevice is cleared first.
            if (MessagesPage.IsVisible)
            {
                chatDevice = null;
                await chat.OpenAsync(row.Summary.Id);
            }
        }));
    }

    void ShowSessionMessageNotification(SessionExchange exchange, bool receiving, string message)
    {
        string sender = SessionSender(exchange, receiving) ?? "Сообщение в сеансе";
        // The notice also carries a check that is true only while chat is still available and this
        // exchange is still the current host or viewer exchange.
        EnqueueMessageNotice(new(sender, message, () =>
        {
            ShowSessionConversation(exchange);
            return Task.CompletedTask;
        }, () => exchange.ChatAvailable && ReferenceEquals(receiving ? host?.Exchange : viewer?.Exchange, exchange)));
    }

    void EnqueueMessageNotice(MessageNotice notice)
    {
        // Notices are dropped while the app is exiting; the queue keeps at most 12, discarding the
        // oldest.
        if (allowExit)
            return;
        if (messageNotifications.Count >= 12)
            messageNotifications.Dequeue();
        messageNotifications.Enqueue(notice);
        ShowNextNotification();
    }

    void ShowNextNotification()
    {
        // Only one notice is displayed at a time; the next one waits until messageNotification is
        // cleared.
        if (allowExit || messageNotification is not null)
            return;

        MessageNotice notice;
        while (messageNotifications.TryDequeue(out notice!))
        {
            // Stale notices whose check returns false are skipped; a notice without a check is
            // always shown.
            if (notice.IsCurrent?.Invoke() == false)
                continue;
            DisplayMessageNotice(notice);
            return;
        }
    }
}
