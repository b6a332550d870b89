/*
 * Connects a session's file and clipboard exchange to the WPF window, stores cover images for
 * saved devices, drives the home-account panel and keeps a session journal on disk. Exchange event
 * handlers queue their work on the window's Dispatcher before touching controls or opening
 * dialogs. User-started transfers run through WithExchangeStatus, which turns the listed I/O,
 * format, clipboard and cancellation failures into a message box or a status line. The journal is
 * read from JSON, kept newest first, trimmed to JournalLimit and written through a temporary file.
 * UpdateIndicator opens a journal record when a relay session starts and closes it when the state
 * returns to Access.None.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using TeldeNor.Core;
using WpfApp = System.Windows.Application;
using UiClipboard = System.Windows.Clipboard;
using UiColor = System.Windows.Media.Color;
using UiControls = System.Windows.Controls;
using UiCursors = System.Windows.Input.Cursors;
using UiFontFamily = System.Windows.Media.FontFamily;
using UiKeyEventArgs = System.Windows.Input.KeyEventArgs;
using UiKeyboard = System.Windows.Input.Keyboard;
using UiRect = System.Windows.Rect;
using UiScreen = System.Windows.Forms.Screen;
using UiSize = System.Windows.Size;

namespace TeldeNor.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The picked image is decoded at 480 pixels wide, re-encoded as JPEG, stored as a custom cover
    /// and then shown by redrawing the device list and presence.
    /// </summary>
    void ChooseCover(string id)
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp;*.webp",
        };

        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // A file over 20,000,000 bytes throws IOException on purpose, so it gets the same
            // message as a failed read or decode.
            if (new FileInfo(dialog.FileName).Length > 20_000_000) throw new IOException();
            BitmapImage image = ReadBitmap(dialog.FileName, 480);
            history.SetCover(id, EncodeCover(image), custom: true);
            RenderDevices();
            RefreshPresence();
        }
        catch (Exception error) when (error
            is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            MessageBox.Show(
                this, "Не удалось использовать это изображение.", "TeldeNor");
        }
    }

    /// <summary>
    /// DecodePixelWidth is set without a height, so WPF keeps the aspect ratio while it decodes.
    /// </summary>
    static BitmapImage ReadBitmap(string path, int width)
    {
        using FileStream stream = File.OpenRead(path);
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad makes EndInit read the whole stream at once, so the image stays usable after the
        // using statement disposes the file stream on return.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = stream;
        image.EndInit();
        return image;
    }

    static byte[] EncodeCover(BitmapSource image)
    {
        // Only the longer side is limited to 480. For example, a 480x900 portrait gives 480/900 ≈
        // 0.533 and becomes about 256x480, while a 480x300 landscape gives 1.6, which Math.Min
        // clamps to 1, so no transform is applied.
        double scale = Math.Min(1, 480 / (double)Math.Max(image.PixelWidth, image.PixelHeight));
        BitmapSource scaled = scale < 1
            ? new TransformedBitmap(image, new ScaleTransform(scale, scale))
            : image;
        // The result is a JPEG byte array at quality 68 of 100, and this array is what
        // history.SetCover stores.
        JpegBitmapEncoder encoder = new() { QualityLevel = 68 };
        encoder.Frames.Add(BitmapFrame.Create(scaled));

        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The viewer's exchange is used first, and the host's only when the viewer or its Exchange is
    /// null.
    /// </summary>
    SessionExchange? ActiveExchange => viewer?.Exchange ?? host?.Exchange;

    /// <summary>
    /// Conversation and audio are always attached, but image clipboard handling is attached only on
    /// the receiving side. Every handler below hands its work to the Dispatcher, because it touches
    /// WPF controls or shows dialogs.
    /// </summary>
    void AttachExchange(SessionExchange exchange, bool receiving = false)
    {
        AttachSessionConversation(exchange, receiving);
        AttachSessionAudio(exchange, receiving);
        if (receiving) AttachImageClipboard(exchange);
        exchange.Ready += () => Dispatcher.InvokeAsync(UpdateExchangeButtons);
        exchange.TransferChanged += transfer => Dispatcher.InvokeAsync(() => TrackTransfer(exchange,
            transfer));
        exchange.FileOffered += offer => Dispatcher.InvokeAsync(() =>
            ReceiveExchangeFile(exchange, offer));
        exchange.ClipboardOffered += received => Dispatcher.InvokeAsync(() =>
        {
            // Availability is checked again inside the queued callback, because the exchange can
            // stop being available before the callback runs.
            if (!exchange.Available) return;
            RestoreWindow();
            if (MessageBox.Show(this, "Поместить полученный текст в буфер обмена?",
                    "TeldeNor · Буфер обмена", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                _ = WithExchangeStatus(() =>
                {
                    // SetText runs inside WithExchangeStatus with no status block, so a clipboard
                    // ExternalException shows up as a message box.
                    UiClipboard.SetText(received);
                    return Task.CompletedTask;
                });
        });
        exchange.ClipboardRequested += () => Dispatcher.InvokeAsync(() =>
        {
            if (!exchange.Available) return;
            RestoreWindow();
            if (MessageBox.Show(this, "Передать текст из буфера другому участнику сеанса?",
                    "TeldeNor · Буфер обмена", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                _ = WithExchangeStatus(() => SendWindowsClipboard(exchange));
        });
        // This remembers the path of the last saved file. The clipboard-file handler and the
        // "Принятые файлы" button read it.
        exchange.FileSaved += file => Dispatcher.InvokeAsync(() => lastReceivedFile = file);
        exchange.ClipboardFileSaved += message => Dispatcher.InvokeAsync(() =>
        {
            // The file goes on the Explorer clipboard only when the message is exactly the text
            // built from lastReceivedFile. Any other message, or no remembered file, is only shown
            // in the tray.
            if (lastReceivedFile is not { } file || message != $"Файл «{file}» получен и добавлен в буфер.")
            {
                NotifyTray("TeldeNor · Буфер обмена", message, false);
                return;
            }
            try
            {
                // SetFileDropList can throw ExternalException when the clipboard cannot be opened,
                // and the tray then points to the incoming folder.
                UiClipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { file });
                NotifyTray("Файл готов к вставке", "В Проводнике нажмите Ctrl+V.", false);
            }
            catch (ExternalException)
            {
                NotifyTray("Файл принят",
                    "Файл сохранён в папке «Входящие из буфера».", false);
            }
        });
        exchange.ClipboardFileRequested += () => Dispatcher.InvokeAsync(() =>
        {
            // The check here is FileRequestAvailable rather than Available, the same flag that
            // decides whether the window shows the file-request button.
            if (!exchange.FileRequestAvailable) return;
            RestoreWindow();
            if (MessageBox.Show(this, "Передать файл, скопированный в буфер Проводника?",
                    "TeldeNor · Буфер обмена", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                _ = WithExchangeStatus(() => SendWindowsFileFromClipboard(exchange, true));
        });
        Dispatcher.InvokeAsync(UpdateExchangeButtons);
    }

    /// <summary>
    /// Each button shows only when its exchange exists and Available is true, so a null host or
    /// viewer collapses it.
    /// </summary>
    void UpdateExchangeButtons()
    {
        HostFilesButton.Visibility =
            host?.Exchange?.Available == true ? Visibility.Visible : Visibility.Collapsed;
        ViewerFilesButton.Visibility =
            viewer?.Exchange?.Available == true ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowExchange(object sender, RoutedEventArgs e)
    {
        SessionExchange? exchange = ActiveExchange;
        if (exchange == null || !exchange.Available) return;
        // Only one exchange window exists at a time. The property pattern is false when the field
        // is null, so a new window is built.
        if (exchangeWindow is { IsVisible: true })
        {
            exchangeWindow.Activate();
            return;
        }

        StackPanel panel = new() { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "Файлы",
            Style = (Style)FindResource("Title"),
            Margin = new Thickness(0, 0, 0, 14),
        });
        // This one status block is shared by every action button and by Progress events, so errors
        // and progress replace each other in the same line.
        TextBlock status = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)FindResource("Hint"),
            Margin = new Thickness(0, 9, 0, 0),
        };
        panel.Children.Add(ExchangeAction("Выбрать и отправить файл", async ()
            =>
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                CheckFileExists = true,
                Filter = "Все файлы|*",
                Title = "Передать файл",
            };
            if (dialog.ShowDialog(exchangeWindow) != true) return;
            await SendWindowsFile(exchange, dialog.FileName);
        }, status));
        panel.Children.Add(ExchangeAction("Отправить скопированный файл",
            () => SendWindowsFileFromClipboard(exchange, false), status));
        // This button is added only if FileRequestAvailable is true when the window opens. The
        // window is not rebuilt if the flag changes later.
        if (exchange.FileRequestAvailable)
            panel.Children.Add(ExchangeAction("Получить файл из буфера",
                () => SendWindowsFileFromClipboard(exchange, true), status));
        panel.Children.Add(ExchangeAction("Принятые файлы", async ()
            =>
        {
            // explorer /select highlights the last received file. If no file is remembered or the
            // file no longer exists, the received-files directory is opened instead.
            if (lastReceivedFile is { } last && File.Exists(last))
                Process.Start(new ProcessStartInfo("explorer.exe",
                        $"/select,\"{last}\"")
                    { UseShellExecute = true });
            else
                LocalIntegration.Reveal(exchange.ReceivedFileDirectory);
        }, status));
        panel.Children.Add(ExchangeAction("Папка S3Drive", () =>
        {
            LocalIntegration.Reveal(exchange.S3DriveDirectory);
            return Task.CompletedTask;
        }, status));
        panel.Children.Add(new TextBlock
        {
            Text = "TeldeNor / Общие файлы",
            Style = (Style)FindResource("Hint"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Буфер обмена",
            Style = (Style)FindResource("Title"),
            Margin = new Thickness(0, 14, 0, 8),
        });
        panel.Children.Add(ExchangeAction("Отправить текст",
            () => SendWindowsClipboard(exchange), status));
        panel.Children.Add(ExchangeAction("Получить текст", async () =>
        {
            await exchange.RequestClipboardAsync();
            // This text is set only after the request completes. If the request throws,
            // WithExchangeStatus writes the error text instead.
            status.Text = "Запрос отправлен другому участнику сеанса.";
        }, status));
        panel.Children.Add(status);
        Window window = new()
        {
            Title = "TeldeNor · Файлы и буфер обмена",
            Owner = this,
            Width = 370,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = (Brush)FindResource("Background"),
            Content = panel,
        };
        exchangeWindow = window;
        // SetStatus is a named local function, so the same delegate instance can be removed from
        // Progress when the window closes.
        void SetStatus(string text)
        {
            Dispatcher.InvokeAsync(() => status.Text = text);
        }

        exchange.Progress += SetStatus;
        // Closing unsubscribes from Progress and clears exchangeWindow, so the next ShowExchange
        // builds a fresh window rather than activating a closed one.
        window.Closed += (_, _) =>
        {
            exchange.Progress -= SetStatus;
            exchangeWindow = null;
        };
        window.Show();
    }

    Button ExchangeAction(string label, Func<Task> execute, TextBlock status)
    {
        Button button = new()
        {
            Content = label,
            Margin = new Thickness(0, 0, 0, 7),
            Padding = new Thickness(9),
        };
        // The async lambda is the click handler. Exceptions of the types WithExchangeStatus
        // filters go to the status block, and any other type leaves the handler.
        button.Click += async (_, _) => await WithExchangeStatus(execute, status);
        return button;
    }

    async Task ReceiveExchangeFile(SessionExchange exchange, OfferedFile offer)
    {
        if (!exchange.Available) return;
        // Offers flagged as clipboard images skip the save dialog and go to AcceptClipboardImage.
        if (offer.ClipboardImage)
        {
            await AcceptClipboardImage(exchange, offer.Id);
            return;
        }
        RestoreWindow();
        await WithExchangeStatus(async () =>
        {
            Microsoft.Win32.SaveFileDialog dialog = new()
            {
                FileName = offer.Name,
                Filter = "Все файлы|*",
                OverwritePrompt = true,
                Title = "Сохранить файл",
            };
            if (dialog.ShowDialog(this) != true)
            {
                // A cancelled dialog still answers the offer, passing null instead of a path.
                await exchange.RespondToFileAsync(offer.Id, null);
                return;
            }
            await exchange.RespondToFileAsync(offer.Id, dialog.FileName);
        });
    }

    static async Task SendWindowsClipboard(SessionExchange exchange)
    {
        // FormatException carries the text the user sees, because WithExchangeStatus shows
        // error.Message.
        if (!UiClipboard.ContainsText())
            throw new FormatException("Скопируйте текст перед отправкой.");
        await exchange.SendClipboardAsync(UiClipboard.GetText());
    }

    static async Task SendWindowsFileFromClipboard(SessionExchange exchange,
        bool toClipboard)
    {
        System.Collections.Specialized.StringCollection files = UiClipboard.GetFileDropList();
        // Exactly one copied item is required, and it must be an existing file. A folder fails
        // File.Exists, and several items fail the count.
        if (files.Count != 1 || files[0] is not { } file || !File.Exists(file))
            throw new FormatException("Скопируйте один файл в Проводнике.");
        await SendWindowsFile(exchange, file, toClipboard);
    }

    static async Task SendWindowsFile(SessionExchange exchange, string file,
        bool toClipboard = false)
    {
        // await using keeps the stream open until SendFileAsync finishes, and the stream's Length
        // gives the size that is sent.
        await using FileStream stream = File.OpenRead(file);
        await exchange.SendFileAsync(Path.GetFileName(file), stream, stream.Length,
            toClipboard: toClipboard);
    }

    /// <summary>
    /// Only the listed exception types are caught, and others go to the caller. A cancellation gets
    /// a fixed message rather than its own. With no status block the message appears in a message
    /// box.
    /// </summary>
    async Task WithExchangeStatus(Func<Task> action,
        UiControls.TextBlock? status = null)
    {
        try
        {
            await action();
        }
        catch (Exception error) when (error
            is IOException or InvalidOperationException or FormatException
            or UnauthorizedAccessException or OperationCanceledException
            or ExternalException)
        {
            string message = error is OperationCanceledException ? "Передача прервана." : error.Message;
            if (status == null) MessageBox.Show(this, message, "TeldeNor");
            else status.Text = message;
        }
    }

    void InitializeHomeAccount(string directory)
    {
        // The account is built from the current history, and then history is replaced with the
        // account's History, so later code works on the account's instance.
        homeAccount = new HomeAccount(directory, history, "windows",
            Environment.MachineName, RelayAccess.Transform);
        history = homeAccount.History;
        homeAccount.Changed += HomeChanged;
        // The first call passes false, so it paints only the status controls without redrawing
        // devices.
        HomeChanged(false);
        // SyncAsync runs on every timer tick and once when the window loads. Its task is not
        // awaited.
        homeTimer.Tick += (_, _) => homeAccount.SyncAsync();
        homeTimer.Start();
        Loaded += (_, _) => homeAccount.SyncAsync();
    }

    void HomeChanged(bool devicesChanged)
    {
        // HomeChanged can be called off the UI thread. It then re-queues itself with the same
        // argument on the Dispatcher and returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => HomeChanged(devicesChanged));
            return;
        }
        // History is read again and the device list redrawn only when devices changed. Presence
        // refreshes only while the devices page is visible.
        if (devicesChanged)
        {
            history = homeAccount!.History;
            RenderDevices();
            if (DevicesPage.IsVisible) RefreshPresence();
        }
        // The linking hint replaces the account status only when the account is unlinked and the
        // status is empty.
        HomeStatus.Text = !homeAccount!.Linked &&
            string.IsNullOrEmpty(homeAccount.Status)
            ? "Привяжите аккаунт в браузере, чтобы синхронизировать сохранённые компьютеры."
            : homeAccount.Status;
        HomeStatus.Foreground = (Brush)FindResource(
            homeAccount.Linked && !homeAccount.Busy ? "Mint" : "Muted");
        HomeAuthorization? pending = homeAccount.Pending;
        HomePairing.Visibility = pending == null ? Visibility.Collapsed : Visibility.Visible;
        HomeCode.Text = pending?.Code ?? "";
        // The link button shows only when the account is unlinked and no pairing is pending. While
        // pending, the pairing code panel takes its place.
        LinkHomeButton.Visibility = !homeAccount.Linked && pending == null
            ? Visibility.Visible
            : Visibility.Collapsed;
        LinkHomeButton.IsEnabled = !homeAccount.Busy;
        HomeConnected.Visibility = homeAccount.Linked
            ? Visibility.Visible
            : Visibility.Collapsed;
        SyncHomeButton.IsEnabled = CloudHomeButton.IsEnabled =
            UnlinkHomeButton.IsEnabled = !homeAccount.Busy;
        RefreshSenderSettings();
    }

    /// <summary>
    /// drawnIdentity is the profile last written into the text boxes. A box is overwritten only
    /// while it still shows that value, so text the user typed survives a refresh. The name box is
    /// also overwritten when the linked state flips. For example, if "A" was drawn and the user
    /// typed "B", a new profile "C" leaves "B" unless linking changed.
    /// </summary>
    void RefreshSenderSettings()
    {
        SenderIdentity profile = homeAccount!.Identity;
        if (profileWasLinked != homeAccount.Linked ||
            SenderNameBox.Text == drawnIdentity.Name)
            SenderNameBox.Text = profile.Name;
        if (SenderDeviceBox.Text == drawnIdentity.Device)
            SenderDeviceBox.Text = profile.Device;
        drawnIdentity = profile;
        profileWasLinked = homeAccount.Linked;
        UseHomeNameButton.Visibility = homeAccount.SuggestedName.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        SaveSenderButton.IsEnabled = !homeAccount.Busy;
        SenderProfileStatus.Text = homeAccount.SenderStatus;
    }

    void UseHomeSenderName(object sender, RoutedEventArgs e)
    {
        SenderNameBox.Text = homeAccount!.SuggestedName;
    }

    async void SaveSender(object sender, RoutedEventArgs e)
    {
        await homeAccount!.SaveSenderAsync(SenderNameBox.Text, SenderDeviceBox.Text);
        // Success is detected by the status text's ordinal prefix. Only then are both boxes reset
        // to drawnIdentity, the profile last drawn by RefreshSenderSettings.
        if (homeAccount.SenderStatus.StartsWith("Профиль сохранён",
                StringComparison.Ordinal))
        {
            SenderNameBox.Text = drawnIdentity.Name;
            SenderDeviceBox.Text = drawnIdentity.Device;
        }
    }

    void LinkHome(object sender, RoutedEventArgs e)
    {
        // The tasks from these account calls are not awaited, so each click handler returns at
        // once.
        homeAccount!.LinkAsync(OpenAccountUri);
    }

    void SyncHome(object sender, RoutedEventArgs e)
    {
        homeAccount!.SyncAsync();
    }

    void OpenCloudHome(object sender, RoutedEventArgs e)
    {
        homeAccount!.OpenCloudAsync(OpenAccountUri);
    }

    void UnlinkHome(object sender, RoutedEventArgs e)
    {
        homeAccount!.UnlinkAsync();
    }

    void CancelHomePairing(object sender, RoutedEventArgs e)
    {
        homeAccount!.CancelPairing();
    }

    void CopyHomeCode(object sender, RoutedEventArgs e)
    {
        // Copying the code is best effort, and a busy clipboard's ExternalException is ignored.
        if (homeAccount!.Pending is { } pending)
            try
            {
                UiClipboard.SetText(pending.Code);
            }
            catch (ExternalException)
            {
            }
    }

    void OpenPairingPage(object sender, RoutedEventArgs e)
    {
        if (homeAccount!.Pending is not { } pending) return;
        try
        {
            OpenAccountUri(pending.Page);
        }
        catch (Exception)
        {
            // Any failure to launch the page is caught and shown in the home status line.
            HomeStatus.Text = "Не удалось открыть браузер.";
        }
    }

    static void OpenAccountUri(Uri uri)
    {
        // UseShellExecute hands the absolute URI to the shell, which opens it with the default
        // handler.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    void LoadSessionHistory()
    {
        try
        {
            // A missing file, or one of 4 MiB (4,194,304 bytes) or more, leaves the current
            // journal in place.
            if (!File.Exists(historyPath) ||
                new FileInfo(historyPath).Length >= 4 * 1_048_576) return;
            SessionJournal? loaded = System.Text.Json.JsonSerializer
                .Deserialize<SessionJournal>(File.ReadAllBytes(historyPath));
            // The loaded journal replaces the current one only when both lists are present. Read
            // and JSON errors are ignored, and the current journal is kept.
            if (loaded?.Sessions == null || loaded.Transfers == null) return;
            journal = loaded;
            TrimJournal(journal.Sessions);
            TrimJournal(journal.Transfers);
        }
        catch (Exception error) when (error
            is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
        }
    }

    /// <summary>
    /// The first JournalLimit entries are kept and the rest dropped. New sessions are inserted at
    /// index 0, so the dropped ones are the oldest; a list of JournalLimit + 3 loses its last
    /// three.
    /// </summary>
    static void TrimJournal<T>(List<T> records)
    {
        if (records.Count > JournalLimit) records.RemoveRange(JournalLimit,
            records.Count - JournalLimit);
    }

    void SaveSessionHistory()
    {
        // The journal is written to a ".part" file first and then moved over historyPath with
        // overwrite. A failed write therefore never leaves historyPath half-written, and I/O
        // failures are ignored.
        string temporary = historyPath + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(historyPath)!);
            File.WriteAllBytes(temporary, System.Text.Json.JsonSerializer
                .SerializeToUtf8Bytes(journal));
            File.Move(temporary, historyPath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    void UpdateIndicator(RelayHostState state)
    {
        // Access.None ends the session. The open record was inserted at index 0, and its closed
        // copy, with end time and guest, is written back to the same slot and saved.
        if (state.Session == Access.None)
        {
            if (liveSession != null)
            {
                journal.Sessions[0] = liveSession with
                {
                    Ended = DateTimeOffset.UtcNow,
                    Guest = activeGuest,
                };
                liveSession = null;
                activeGuest = null;
                SaveSessionHistory();
                journalWindow?.RefreshConnections();
            }
            if (indicatorPopup != null) indicatorPopup.IsOpen = false;
            indicator?.Hide();
            indicatorClock.Stop();
            // Ending also hides the indicator and popup, stops its clock and stops host audio,
            // even if no record was open.
            StopHostAudio();
            return;
        }

        // The first non-None state opens a record with no end time. It uses state.Started, or the
        // current time when Started is null, and the record is inserted first, trimmed and saved.
        if (liveSession == null)
        {
            activeGuest = state.Sender;
            liveSession = new SessionRecord(state.Started ?? DateTimeOffset.UtcNow,
                null, state.Session, state.GuestCode, state.Path, state.Sender);
            journal.Sessions.Insert(0, liveSession);
            TrimJournal(journal.Sessions);
            SaveSessionHistory();
            journalWindow?.RefreshConnections();
        }
        // The indicator is built once, lazily, and later states only show it again.
        if (indicator == null) BuildIndicator();
        indicator!.Show();
    }
}
