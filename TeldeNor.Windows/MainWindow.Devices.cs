/*
 * Keeps the window's list of saved computers. It builds a strip of recent cards and a searchable
 * catalog grouped by organisation, both from DeviceHistory, and lets the user edit a card or start
 * a connection. Presence labels are registered in two lists that are emptied on every render and
 * refreshed together after each relay presence query. A timer runs that query while the devices or
 * connect page is visible. It also places a session's image on the clipboard with an owner token,
 * so it later clears only what it placed itself.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TeldeNor.Core;
using QRCoder;

namespace TeldeNor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Acts only while the exchange is still the host's current, available exchange. Otherwise it
    /// returns false without touching the clipboard. On success the data object carries the image
    /// and a token made from the id as 32 hex digits with no hyphens. The object stays on the
    /// clipboard after the application exits. Returns false if no data object can be built or any
    /// of the listed clipboard or file errors occurs.
    /// </summary>
    private bool PlaceClipboardImage(SessionExchange exchange, string file, Guid id)
    {
        if (!ReferenceEquals(host?.Exchange, exchange) || !exchange.Available) return false;
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var token = id.ToString("N");
            var data = CreateClipboardImageData(stream);
            if (data == null) return false;
            // The owner token is stored without conversion under its own format, so
            // ClearClipboardImage can read it back and compare it exactly.
            data.SetData(ClipboardImageOwnerFormat, token, false);
            Clipboard.SetDataObject(data, true);
            // Records which exchange and token own the clipboard content; ClearClipboardImage
            // depends on this pair.
            clipboardImageOwner = (exchange, token);
            return true;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException or FormatException or ExternalException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Does nothing unless the exchange is the host's current one and also the recorded owner. It
    /// empties the system clipboard only if it still holds the same token. If the user has copied
    /// something else since, that content is left alone. If reading the clipboard throws, the owner
    /// record is kept, so a later call can try again.
    /// </summary>
    private void ClearClipboardImage(SessionExchange exchange)
    {
        if (!ReferenceEquals(host?.Exchange, exchange) || clipboardImageOwner is not { } owner || !ReferenceEquals(owner.Exchange, exchange)) return;
        try
        {
            if (Equals(Clipboard.GetData(ClipboardImageOwnerFormat), owner.Token)) Clipboard.Clear();
            clipboardImageOwner = null;
        }
        catch (ExternalException) { }
    }

    /// <summary>
    /// History must exist before the home account is set up with the same directory and before
    /// RenderDevices reads history.Saved. Presence polling on each tick is skipped while neither
    /// page that shows presence is visible.
    /// </summary>
    private void InitializeDevices()
    {
        var deviceDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldeNor", "devices");
        history = new DeviceHistory(deviceDirectory);
        InitializeHomeAccount(deviceDirectory);
        RenderDevices();
        presenceTimer.Tick += (_, _) =>
        {
            if (DevicesPage.IsVisible || ConnectPage.IsVisible) RefreshPresence();
        };
        presenceTimer.Start();
    }

    /// <summary>
    /// Sets previewTarget so the next remote image passed to SaveRemoteCover becomes this device's
    /// cover. SyncAsync is started but not awaited. File errors are ignored, so a failed save does
    /// not block the connection.
    /// </summary>
    private void Remember(string id)
    {
        try
        {
            history.Remember(id);
            previewTarget = id;
            RenderDevices();
            homeAccount.SyncAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Uses previewTarget once: it is cleared before saving, so later frames from the same session
    /// never replace the cover. After a failed write the target is also already gone.
    /// </summary>
    private void SaveRemoteCover(BitmapSource image)
    {
        var id = previewTarget;
        if (id == null) return;
        previewTarget = null;
        try { history.SetCover(id, EncodeCover(image), false); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The presence list is cleared along with the cards, so RefreshPresence never updates labels
    /// that are no longer shown. Only the first two entries of history.Saved, in its order, appear
    /// as recent cards.
    /// </summary>
    private void RenderDevices()
    {
        Recent.Children.Clear();
        recentPresence.Clear();
        var devices = history.Saved;
        EmptyRecent.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var device in devices.Take(2)) Recent.Children.Add(CreateRecentCard(device));
        RenderDeviceCatalog();
    }

    /// <summary>
    /// The guard skips rendering while history is still null, that is, before InitializeDevices has
    /// run.
    /// </summary>
    private void DeviceSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (history != null) RenderDeviceCatalog();
    }

    private void RenderDeviceCatalog()
    {
        Devices.Children.Clear();
        catalogPresence.Clear();
        var query = DeviceSearch.Text.Trim();
        // Keeps only the digits so a formatted id can be typed. For example, "123 456-7" gives
        // "1234567" and counts as an id search. "Room 12" gives "12", but its letters make it a
        // text search.
        var idQuery = new string([.. query.Where(char.IsAsciiDigit)]);
        var searchingId = idQuery.Length > 0 && query.All(character => character is >= '0' and <= '9' or ' ' or '-');
        DeviceSearchHint.Visibility = DeviceSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The conditional binds looser than ||. An empty query therefore takes the StartsWith
        // branch, and with an empty idQuery that matches every device.
        var matches = history.Saved.Where(device => query.Length == 0 || searchingId
            ? device.Id.StartsWith(idQuery, StringComparison.Ordinal)
            : FuzzyContains(device.Name, query) || FuzzyContains(device.Company ?? "", query) || FuzzyContains(device.Note ?? "", query));
        // Groups by trimmed company name, ignoring case. Ordering by Key.Length == 0 puts false
        // before true, so named organisations come first alphabetically and the unnamed group
        // comes last.
        foreach (var group in matches.GroupBy(device => (device.Company ?? "").Trim(), StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(group => group.Key.Length == 0).ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase))
            Devices.Children.Add(CreateDeviceGroup(group));
        // Uses the first-connection message when nothing is saved at all. Otherwise the search has
        // simply filtered everything out.
        DeviceHint.Text = history.Saved.Count == 0 ? "Здесь появятся компьютеры после первого подключения." : "Устройства не найдены.";
        DeviceHint.Visibility = Devices.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a heading with an icon, the organisation name trimmed to 400 pixels with a full-name
    /// tooltip, and a badge showing the device count. The heading is marked as level 2 for screen
    /// readers, and the device cards sit in a WrapPanel below it.
    /// </summary>
    private StackPanel CreateDeviceGroup(IGrouping<string, SavedDevice> group)
    {
        var label = group.Key.Length == 0 ? "Без организации" : group.Key;
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1, 0, 0, 10) };
        heading.Children.Add(new TextBlock { Text = group.Key.Length == 0 ? "\uE7F4" : "\uEC06", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 19, Foreground = (Brush)FindResource("Accent"), Width = 29, VerticalAlignment = VerticalAlignment.Center });
        heading.Children.Add(new TextBlock { Text = label, FontSize = 20, FontWeight = FontWeights.SemiBold, MaxWidth = 400, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = label });
        heading.Children.Add(new Border { Background = (Brush)FindResource("Field"), CornerRadius = new CornerRadius(9), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(8, 3, 8, 3), Child = new TextBlock { Text = group.Count().ToString(), Foreground = (Brush)FindResource("Muted"), FontSize = 12 } });
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        panel.Children.Add(heading);
        var wrap = new WrapPanel();
        foreach (var item in group) wrap.Children.Add(CreateCard(item));
        panel.Children.Add(wrap);
        return panel;
    }

    /// <summary>
    /// The cover column takes two parts of the width up to 176 pixels, and the text takes three. A
    /// DownOnly Viewbox lets the 176-wide cover shrink in a narrow window but never enlarges it.
    /// The presence label is registered in recentPresence so polling can update it.
    /// </summary>
    private Button CreateRecentCard(SavedDevice item)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MaxWidth = 176 });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        var cover = DeviceCover(item, 99, Stretch.Uniform);
        cover.Width = 176;
        row.Children.Add(new Viewbox { Child = cover, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left });
        var text = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        text.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold, FontSize = 16, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = "ID " + Relay.FormatId(item.Id), Foreground = (Brush)FindResource("Muted"), FontSize = 12, Margin = new Thickness(0, 3, 0, 4) });
        text.Children.Add(DevicePresence(item.Id, recentPresence));
        text.Children.Add(new TextBlock { Text = item.LastConnected.LocalDateTime.ToString("dd.MM · HH:mm"), Foreground = (Brush)FindResource("Muted"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });
        var card = new Button { Content = row, Padding = new Thickness(8), Margin = new Thickness(2, 0, 4, 0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, ToolTip = "Подключиться к " + item.Name, Background = (Brush)FindResource("Panel"), };
        AutomationProperties.SetName(card, "Подключиться к " + item.Name);
        card.Click += (_, _) => SelectDevice(item.Id);
        return card;
    }

    /// <summary>
    /// If the cover file is missing or fails to load with one of the listed errors, the box keeps
    /// its placeholder icon. Painting the image as an inner Border's background with the same
    /// CornerRadius gives it rounded corners.
    /// </summary>
    private Border DeviceCover(SavedDevice item, double height, Stretch stretch = Stretch.UniformToFill)
    {
        var border = new Border { Height = height, CornerRadius = new CornerRadius(8), Background = (Brush)FindResource("Field") };
        try
        {
            var path = history.Cover(item.Id);
            if (File.Exists(path))
                border.Child = new Border { CornerRadius = border.CornerRadius, Background = new ImageBrush(ReadBitmap(path, 480)) { Stretch = stretch } };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException) { }
        // The placeholder is added only when no cover image was set above.
        border.Child ??= new TextBlock { Text = "\uE7F4", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 30, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("Accent") };
        return border;
    }

    /// <summary>
    /// The label is registered in the caller's list before it is filled, so each later
    /// RefreshPresence reaches it.
    /// </summary>
    private TextBlock DevicePresence(string id, List<(string Id, TextBlock Label)> labels)
    {
        var label = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        labels.Add((id, label));
        UpdatePresenceLabel(id, label);
        return label;
    }

    /// <summary>
    /// There are three states: online, offline, and unknown for ids missing from the map. An
    /// unknown id leaves online false, so it gets the muted colour like an offline one. Only a
    /// label wrapped in a Border, as on catalog cards, gets a badge background; recent cards have
    /// none.
    /// </summary>
    private void UpdatePresenceLabel(string id, TextBlock label)
    {
        var known = deviceOnline.TryGetValue(id, out var online);
        label.Text = known ? (online ? "●  В сети" : "●  Не в сети") : "●  Статус неизвестен";
        label.Foreground = (Brush)FindResource(online ? "Mint" : "Muted");
        if (label.Parent is Border badge) badge.Background = (Brush)FindResource(online ? "OnlineSurface" : "NeutralSurface");
    }

    private Border CreateCard(SavedDevice item)
    {
        var card = new Border
        {
            Style = (Style)FindResource("ConnectCard"),
            Width = 258,
            Padding = new Thickness(11),
            Margin = new Thickness(0, 0, 12, 12)
        };
        var stack = new StackPanel();
        var shell = new DockPanel();
        card.Child = shell;
        // The edit button builds a new context menu on each click, with actions to message, rename
        // or change the cover.
        var edit = new Button
        {
            Content = "\uE712",
            Style = (Style)FindResource("IconButton"),
            ToolTip = "Настроить карточку",
            Margin = new Thickness(7, 0, 0, 0)
        };
        AutomationProperties.SetName(edit, "Настроить " + item.Name);
        edit.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = edit };
            var rename = new MenuItem { Header = "Изменить карточку" };
            var message = new MenuItem { Header = "Написать" };
            message.Click += (_, _) => ShowChatComposer(item.Id);
            rename.Click += (_, _) => RenameDevice(item);
            var cover = new MenuItem { Header = "Сменить обложку" };
            cover.Click += (_, _) => ChooseCover(item.Id);
            menu.Items.Add(message);
            menu.Items.Add(rename);
            menu.Items.Add(cover);
            menu.IsOpen = true;
        };
        stack.Children.Add(DeviceCover(item, 132));
        stack.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold, FontSize = 18, Margin = new Thickness(2, 11, 2, 3), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = item.Note });
        var details = new DockPanel { Margin = new Thickness(2, 0, 2, 10) };
        var presence = DevicePresence(item.Id, catalogPresence);
        var status = new Border { CornerRadius = new CornerRadius(7), Background = (Brush)FindResource("NeutralSurface"), Padding = new Thickness(6, 4, 6, 4), Child = presence };
        DockPanel.SetDock(status, Dock.Right);
        details.Children.Add(status);
        // DevicePresence already updated the label, but before it was placed in the status Border.
        // Calling again now colours the badge as well.
        UpdatePresenceLabel(item.Id, presence);
        details.Children.Add(new TextBlock { Text = "ID " + Relay.FormatId(item.Id), Foreground = (Brush)FindResource("Muted"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(details);
        var actions = new DockPanel();
        DockPanel.SetDock(edit, Dock.Right);
        actions.Children.Add(edit);
        var connect = new Button { Content = "Подключиться   ›", Style = (Style)FindResource("OutlineAction") };
        connect.Click += (_, _) => SelectDevice(item.Id);
        actions.Children.Add(connect);
        // Children docked to an edge must be added before the last child, which fills what is
        // left. That is why actions goes in before stack and edit before connect.
        DockPanel.SetDock(actions, Dock.Bottom);
        shell.Children.Add(actions);
        shell.Children.Add(stack);
        return card;
    }

    /// <summary>
    /// Fills the connect form with the formatted id and clears the old password and message. When
    /// the desktop vault is enabled, it connects at once by calling the button's handler directly.
    /// Otherwise it focuses the password box.
    /// </summary>
    private void SelectDevice(string id)
    {
        SelectPage(ConnectPage, ConnectNav);
        InviteBox.Text = Relay.FormatId(id);
        ViewerPassword.Clear();
        ConnectionMessage.Text = "";
        if (desktopVault?.Enabled == true) { ConnectButton.Focus(); Connect(ConnectButton, new RoutedEventArgs()); }
        else ViewerPassword.Focus();
    }

    /// <summary>
    /// presenceLoading stops a second query while one is pending, whether it comes from the timer
    /// or from RenameDevice. With no saved devices it returns without touching the map.
    /// </summary>
    private async void RefreshPresence()
    {
        if (presenceLoading) return;
        var ids = history.Saved.Select(item => item.Id).ToArray();
        if (ids.Length == 0) return;
        presenceLoading = true;
        try
        {
            // A relay that does not answer within 7 seconds cancels the query, and the labels then
            // fall back to unknown.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            var online = await Relay.PresenceAsync(endpoint, ids, timeout.Token);
            // The map is rebuilt so ids no longer saved drop out, and every queried id gets an
            // explicit true or false.
            deviceOnline.Clear();
            foreach (var id in ids) deviceOnline[id] = online.Contains(id);
        }
        catch (Exception) // The catalog remains usable when only status checking fails.
        {
            deviceOnline.Clear();
        }
        finally { presenceLoading = false; }
        // Runs after the finally block, so labels refresh on both success and failure.
        foreach (var (id, label) in recentPresence.Concat(catalogPresence)) UpdatePresenceLabel(id, label);
    }

    /// <summary>
    /// Edits the name, organisation and comment in a modal dialog, limited to 60, 80 and 220
    /// characters. If saving fails, the dialog stays open. A FormatException shows its own message,
    /// and file errors show a generic one.
    /// </summary>
    private void RenameDevice(SavedDevice item)
    {
        var input = new TextBox { Text = item.Name, MaxLength = 60, Margin = new Thickness(0, 12, 0, 12) };
        var company = new TextBox { Text = item.Company ?? "", MaxLength = 80, Margin = new Thickness(0, 5, 0, 12) };
        var note = new TextBox { Text = item.Note ?? "", MaxLength = 220, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 65, Margin = new Thickness(0, 5, 0, 15) };
        var save = new Button { Content = "Сохранить", Style = (Style)FindResource("Primary"), IsDefault = true };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "Название компьютера" });
        panel.Children.Add(input);
        panel.Children.Add(new TextBlock { Text = "Организация" });
        panel.Children.Add(company);
        panel.Children.Add(new TextBlock { Text = "Комментарий" });
        panel.Children.Add(note);
        panel.Children.Add(save);
        var dialog = new Window { Title = "Карточка устройства", Owner = this, SizeToContent = SizeToContent.Height, Width = 385, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("Background"), Foreground = (Brush)FindResource("Text"), Content = panel };
        save.Click += (_, _) =>
        {
            try
            {
                history.UpdateDetails(item.Id, input.Text, company.Text, note.Text);
                dialog.DialogResult = true;
            }
            catch (Exception exception) when (exception is FormatException or IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(dialog, exception is FormatException ? exception.Message : "Не удалось сохранить карточку.", "TeldeNor");
            }
        };
        // Selecting all of the name on open means typing replaces it.
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        // The result is true only when the save handler succeeds; Enter triggers it because the
        // button is the default. Only then are cards re-rendered, presence re-queried and the
        // account synced.
        if (dialog.ShowDialog() == true)
        {
            RenderDevices();
            RefreshPresence();
            homeAccount.SyncAsync();
        }
    }
}
