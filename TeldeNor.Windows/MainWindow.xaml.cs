/*
 * Runs the main window: the constructor sets up timers, collections and the relay endpoint, opens
 * the protected profile and session history, wires updates, devices, chat and the tray, and starts
 * accepting incoming connections once the window has loaded. Incoming hosting goes through a
 * RelayHost whose callbacks are marshalled onto the Dispatcher. A generation counter filters those
 * callbacks so a stopped host can no longer change the UI. Locking or logging off stops hosting
 * and viewing, and unlocking restarts hosting only if it was running. Closing hides to the tray
 * unless exit is allowed, and one button walks Velopack updates through check, download and
 * install.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using Microsoft.Win32;
using TeldeNor.Core;
using Velopack;
using Velopack.Locators;
using System.Reflection;
using WF = System.Windows.Forms;
using DR = System.Drawing;
using DG = System.Windows.Media;

namespace TeldeNor.Windows;

public partial class MainWindow
{
    public MainWindow()
    {
        // Every field is assigned before InitializeComponent, so anything that runs during XAML
        // loading finds the timers and collections non-null.
        chatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        deviceOnline = new Dictionary<string, bool>();
        recentPresence = new List<(string, TextBlock)>();
        catalogPresence = new List<(string, TextBlock)>();
        presenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        homeTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        drawnIdentity = new SenderIdentity("", "");
        // This is a fallback history location; once the profile opens, it is recomputed in the
        // profile's folder.
        historyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldeNor", "session-history.json");
        journal = new SessionJournal(new List<SessionRecord>(), new List<SessionTransfer>(), null, null);
        activeTransfers = new Dictionary<Guid, (SessionExchange, SessionTransfer)>();
        indicatorClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        messageNotifications = new Queue<MessageNotice>();
        liveConversations = new ConditionalWeakTable<SessionExchange, LiveConversation>();
        desktopAudio = new AudioPlayback();
        // The environment override is used only when it parses as an absolute URI; an unset, empty
        // or relative value falls back to Relay.Production.
        endpoint = Uri.TryCreate(Environment.GetEnvironmentVariable("TELDENOR_RELAY_URL"), UriKind.Absolute, out var custom) ? custom : Relay.Production;
        codeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        hostState = new RelayHostState(null, false, Access.None, null, AccessPath.Denied, null, null);
        // Debounces video option changes: each restart pushes the 180 ms deadline back, and the
        // Tick handler stops the timer and applies the options once.
        qualityTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        InitializeComponent();
        // If the profile cannot be opened, policy stays null and history and PIN setup are
        // skipped. StartHost then returns without hosting, and only the settings message reports
        // the failure.
        try
        {
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldeNor", "profile-v2.dat");
            policy = new RelayAccess(profile);
            historyPath = Path.Combine(Path.GetDirectoryName(profile)!, "session-history.json");
            LoadSessionHistory();
            InitializeDesktopPin();
        }
        catch (Exception)
        {
            SettingsMessage.Text = "Не удалось открыть защищённый профиль TeldeNor.";
        }
        InitializeUpdates();
        InitializeDevices();
        InitializeChat();
        InitializeTray();
        qualityTimer.Tick += (_, _) => { qualityTimer.Stop(); ApplyVideoOptions(); };
        SelectPage(ConnectPage, ConnectNav);
        UpdatePolicy();
        // Hosting and the PIN offer wait for Loaded, so approval prompts and state updates target
        // a shown window.
        Loaded += (_, _) => { StartHost(); OfferPinSetup(); };
        codeTimer.Tick += (_, _) => UpdateCode();
        codeTimer.Start();
        SystemEvents.SessionSwitch += SessionChanged;
        Deactivated += (_, _) => viewer?.Release();
        // The static SystemEvents handler is removed here because a static event keeps its
        // subscriber reachable for the life of the process.
        Closed += (_, _) =>
        {
            SystemEvents.SessionSwitch -= SessionChanged;
            codeTimer.Stop();
            qualityTimer.Stop();
            presenceTimer.Stop();
            homeTimer.Stop();
            homeAccount.Dispose();
            StopChatAndTray();
            updateWork?.Cancel();
            viewer?.Dispose();
            StopHost();
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        int dark = 1;
        // The flag is passed by reference with size 4, the size of an int, against the window
        // handle, which exists only from OnSourceInitialized on.
        DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref dark, 4);
    }

    /// <summary>
    /// SystemEvents may raise this off the UI thread, so all work is queued to the Dispatcher.
    /// </summary>
    void SessionChanged(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason is SessionSwitchReason.SessionLogoff or SessionSwitchReason.SessionLock)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Remembers whether hosting was active before stopping it, so that unlocking
                // restores only a session that had been running.
                resumeAfterUnlock = host is not null;
                EndViewing();
                StopHost();
            });
            return;
        }
        if (e.Reason == SessionSwitchReason.SessionUnlock)
            Dispatcher.InvokeAsync(() =>
            {
                // The flag is cleared before restarting, so a second unlock event does not start
                // hosting again.
                if (resumeAfterUnlock) { resumeAfterUnlock = false; StartHost(); }
            });
    }

    void SelectPage(FrameworkElement page, Button selected)
    {
        // This is captured before visibilities change, so the page scrolls to the top only when
        // switching to a different page, and reselecting the current one keeps its position.
        bool changed = page.Visibility != Visibility.Visible;
        ConnectPage.Visibility = page == ConnectPage ? Visibility.Visible : Visibility.Collapsed;
        DevicesPage.Visibility = page == DevicesPage ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == SettingsPage ? Visibility.Visible : Visibility.Collapsed;
        MessagesPage.Visibility = page == MessagesPage ? Visibility.Visible : Visibility.Collapsed;
        UpdateChatVisibility();
        foreach (var button in new[] { ConnectNav, DevicesNav, MessagesNav, SettingsNav })
        {
            button.Background = button == selected ? (Brush)FindResource("Accent") : Brushes.Transparent;
            button.Foreground = button == selected ? Brushes.Black : (Brush)FindResource("Muted");
        }
        if (changed) HomeScroll.ScrollToTop();
    }
    void ShowConnect(object? sender, RoutedEventArgs e) => SelectPage(ConnectPage, ConnectNav);
    void ShowDevices(object? sender, RoutedEventArgs e)
    {
        RenderDevices();
        SelectPage(DevicesPage, DevicesNav);
        RefreshPresence();
    }
    void ShowSettings(object? sender, RoutedEventArgs e) => SelectPage(SettingsPage, SettingsNav);
    void OpenHome(object? sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://home.example/") { UseShellExecute = true });
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show(this, "Не удалось открыть JalmeTor Home в браузере.", "TeldeNor");
        }
    }

    void ToggleHost(object? sender, RoutedEventArgs e)
    {
        if (host is not null) { StopHost(); return; }
        StartHost();
    }
    /// <summary>
    /// Does nothing while a host exists or without a profile policy.
    /// </summary>
    void StartHost()
    {
        if (host is not null || policy is null) return;
        // Each start and stop increments hostGeneration, and callbacks compare it with their
        // captured value. For example, a start captures 1 and a stop raises the counter to 2, so a
        // late state callback from the first host sees 1 ≠ 2 and is dropped. The approval callback
        // is not filtered this way. InvokeAsync yields a task of a task, which Unwrap flattens
        // into the approval result.
        int generation = ++hostGeneration;
        host = new RelayHost(endpoint, policy,
            (code, sender, ct) => Dispatcher.InvokeAsync(() => RequestApprovalAsync(code, sender, ct)).Task.Unwrap(),
            state => Dispatcher.InvokeAsync(() => { if (generation == hostGeneration) ShowHostState(state); }),
            null, null,
            _ => Dispatcher.InvokeAsync(() =>
            {
                if (generation != hostGeneration) return;
                StopHost();
                ServerStatus.Text = "Не удалось запустить приём подключений.";
            }),
            exchange => AttachExchange(exchange, true),
            null);
        // Shows the last known state at once, before the new host reports anything.
        ShowHostState(hostState);
    }
    void StopHost()
    {
        // The increment comes first so callbacks already queued by the old host are discarded. A
        // pending approval is then completed with Access.None, so its awaiting caller resolves as
        // denied. The displayed state keeps the previous Id.
        hostGeneration++;
        host?.Dispose(); host = null;
        approval?.TrySetResult(Access.None);
        ShowHostState(new RelayHostState(hostState.Id, false, Access.None, null, AccessPath.Denied, null, null));
    }

    void ShowSessionOptions(object? sender, RoutedEventArgs e)
    {
        // The viewer is released while the menu is open, and the menu's Closed handler restores
        // viewing if the window is still visible.
        if (viewer is null) return;
        viewer.Release();
        var menu = new ContextMenu
        {
            PlacementTarget = SessionOptionsButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Background = (Brush)FindResource("Panel"), Foreground = (Brush)FindResource("Text")
        };
        sessionOptionsMenu = menu;
        var exchange = viewer.Exchange;
        // A null exchange makes the comparison with true false, so the item is disabled until the
        // exchange reports audio.
        var audio = new MenuItem { Header = "Звук удалённого ПК", IsCheckable = true,
                               IsChecked = requestedAudio, IsEnabled = exchange?.AudioAvailable == true };
        audio.Click += ToggleSessionAudio;
        menu.Items.Add(audio);
        menu.Items.Add(new Separator());
        AddCommand("Alt + Tab · Переключить окно", [0x12, 0x09]);
        AddCommand("Ctrl + Shift + Esc · Диспетчер задач", [0x11, 0x10, 0x1B]);
        AddCommand("Win + R · Выполнить", [0x5B, 0x52]);
        AddCommand("Alt + F4 · Закрыть окно", [0x12, 0x73]);
        // This entry is shown disabled and has no click handler, so it sends nothing.
        menu.Items.Add(new MenuItem { Header = "Ctrl + Alt + Del · Защищённое сочетание Windows", IsEnabled = false });
        menu.Items.Add(new Separator());
        var save = new MenuItem { Header = "Получить файл из буфера", IsEnabled = exchange?.FileRequestAvailable == true };
        save.Click += RequestRemoteClipboardFile;
        menu.Items.Add(save);
        menu.Closed += (_, _) => RestoreViewingIfVisible();
        menu.IsOpen = true;
    }
    /// <summary>
    /// When receiving is false, incoming audio is fed to local playback. When it is true, the
    /// peer's audio requests are handled here, and the handler starts or stops an AudioSender.
    /// </summary>
    void AttachSessionAudio(SessionExchange exchange, bool receiving)
    {
        if (!receiving) exchange.AudioReceived += desktopAudio.Accept;
        else exchange.AudioRequested += enabled => Dispatcher.InvokeAsync(() =>
        {
            // Requests from an exchange that is no longer the host's current one are ignored.
            if (host?.Exchange != exchange) return;
            if (!enabled) { hostAudio?.Dispose(); hostAudio = null; return; }
            // A request is skipped while a sender is active, after a refusal for this exchange, or
            // while a consent prompt is open. The modal prompt can let further requests be
            // processed, and the flag keeps them from stacking dialogs.
            if (hostAudio is not null || declinedAudio == exchange || audioConsentOpen) return;
            // Consent is asked once per exchange and is remembered in consentedAudio or
            // declinedAudio.
            if (consentedAudio != exchange)
            {
                audioConsentOpen = true;
                try
                {
                    RestoreWindow();
                    if (System.Windows.MessageBox.Show(this, "Передавать участнику сеанса звуки, которые воспроизводятся на этом ПК?",
                        "TeldeNor · Звук", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
                        != System.Windows.MessageBoxResult.Yes) { declinedAudio = exchange; return; }
                }
                finally { audioConsentOpen = false; }
                consentedAudio = exchange;
            }
            // This is rechecked after the prompt, because the session may have ended or lost audio
            // while the dialog was open.
            if (host?.Exchange != exchange || !exchange.AudioAvailable) return;
            try { hostAudio = new AudioSender(exchange); }
            catch (Exception e) when (e is COMException or InvalidOperationException or NAudio.MmException)
            { NotifyTray("Звук TeldeNor", "Не удалось открыть устройство воспроизведения.", false); }
        });
    }
    void StopHostAudio()
    {
        // Clearing both consent markers makes the next session ask again.
        hostAudio?.Dispose(); hostAudio = null; consentedAudio = null; declinedAudio = null;
    }
    void StopViewerAudio()
    {
        requestedAudio = false; desktopAudio.Reset();
        ViewerChatButton.Content = "Сообщения";
    }

    async void ShowAndroidQr(object? sender, RoutedEventArgs e)
    {
        // Only one QR window exists at a time; a second click activates it.
        if (qrWindow is { IsVisible: true } existing) { existing.Activate(); return; }
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(IndicatorHeading("TeldeNor для Android"));
        var status = IndicatorHint("Получаем ссылку на официальный APK…");
        panel.Children.Add(status);
        var image = new System.Windows.Controls.Image { Width = 234, Height = 234, Margin = new Thickness(0, 10, 0, 11),
            Visibility = Visibility.Collapsed };
        // Nearest-neighbour scaling keeps the QR modules sharp when the bitmap is resized.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        System.Windows.Automation.AutomationProperties.SetName(image, "QR-код ссылки на APK TeldeNor");
        panel.Children.Add(image);
        var window = qrWindow = new Window { Owner = this, Title = "TeldeNor · Android", Width = 320,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            Background = (Brush)FindResource("Background"), WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel };
        using var stop = new CancellationTokenSource();
        bool loading = true;
        // Closing cancels the fetch only while loading. The token source is disposed when this
        // method returns, so cancelling it after that could throw.
        window.Closed += (_, _) => { qrWindow = null; if (loading) stop.Cancel(); };
        window.Show();
        try
        {
            var release = await AndroidReleaseFeed.CheckAsync(stop.Token);
            // A window closed during the fetch leaves the result unused.
            if (stop.IsCancellationRequested) return;
            // The release is validated before its URI is encoded or offered for opening.
            var uri = AndroidReleaseFeed.Validate(release);
            using var qr = new QRCodeGenerator();
            using var data = qr.CreateQrCode(uri.AbsoluteUri, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            // Error correction level M is used, with 7 pixels per module.
            using var stream = new MemoryStream(png.GetGraphic(7));
            var bitmap = new BitmapImage();
            // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream at the
            // end of the block leaves the bitmap intact.
            bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit();
            image.Source = bitmap; image.Visibility = Visibility.Visible;
            status.Text = "Наведите камеру телефона. APK " + release.VersionName;
            var open = IndicatorAction("Открыть ссылку на APK", () => OpenAccountUri(uri));
            open.Style = (Style)FindResource("Primary");
            panel.Children.Add(open);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is IOException or System.Net.Http.HttpRequestException or JsonException)
        { if (!stop.IsCancellationRequested) status.Text = "Официальная ссылка временно недоступна."; }
        finally { loading = false; }
    }

    void InitializeTray()
    {
        try
        {
            // The embedded icon is loaded at 32×32, or the system application icon is used when
            // the resource is missing. It is cloned so the stream and source can be disposed here.
            using var icon = Application.GetResourceStream(new Uri("Assets/TeldeNor.ico", UriKind.Relative))?.Stream;
            using var source = icon is null ? null : new DR.Icon(icon, 32, 32);
            trayImage = (DR.Icon)(source ?? DR.SystemIcons.Application).Clone();
            var menu = trayMenu = new WF.ContextMenuStrip { ShowImageMargin = false,
                BackColor = DR.Color.FromArgb(27, 39, 58), ForeColor = DR.Color.FromArgb(242, 244, 252),
                Renderer = new WF.ToolStripProfessionalRenderer(new TrayColors()) };
            menu.Items.Add("Открыть TeldeNor", null, (_, _) => RestoreWindow());
            menu.Items.Add("Сообщения", null, (_, _) => RestoreMessages());
            menu.Items.Add("Журнал сеансов", null, (_, _) => OpenSessionJournal(false));
            menu.Items.Add("Файлы сеанса", null, (_, _) => { RestoreWindow(); ShowExchange(this, new RoutedEventArgs()); });
            menu.Items.Add(new WF.ToolStripSeparator());
            menu.Items.Add("Выход", null, (_, _) => ExitApplication());
            tray = new WF.NotifyIcon { Text = "TeldeNor · JalmeTor", Icon = trayImage, ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += (_, _) => RestoreWindow();
            tray.BalloonTipClicked += (_, _) => { if (balloonOpensMessages) RestoreMessages(); else RestoreWindow(); };
            // Registering SessionEnding lets Windows shutdown bypass the hide-on-close behaviour
            // in OnClosing.
            Application.Current.SessionEnding += AllowSystemShutdown;
        }
        catch (Exception)
        {
            // On any failure, all tray objects are disposed and tray becomes null, so closing the
            // window really closes it.
            tray?.Dispose(); trayMenu?.Dispose(); trayImage?.Dispose(); tray = null;
        }
    }
    protected override void OnClosing(CancelEventArgs e)
    {
        // Without a tray, or after exit is allowed, closing proceeds normally. Otherwise it is
        // cancelled, and the window is hidden with viewing released and chat marked not viewing.
        if (!allowExit && tray is not null)
        {
            e.Cancel = true;
            viewer?.Release(); chat.Viewing = false; Hide();
            // The explanatory balloon is shown only on the first hide.
            if (!informedAboutTray)
            {
                informedAboutTray = true;
                NotifyTray("TeldeNor работает в фоне", "Откройте окно через значок в трее. Для остановки выберите «Выход».", false);
            }
        }
        base.OnClosing(e);
    }
    void AllowSystemShutdown(object? sender, SessionEndingCancelEventArgs e) => allowExit = true;
    void NotifyTray(string title, string text, bool messages)
    {
        if (tray is null) return;
        // The most recent balloon decides what a click opens, either messages or the main window.
        balloonOpensMessages = messages;
        tray.ShowBalloonTip(4500, title, text, WF.ToolTipIcon.Info);
    }
    void RestoreWindow()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate(); UpdateChatVisibility();
        // With an approval pending, focus goes to the reject button.
        if (approval is not null) RejectButton.Focus();
    }
    void RestoreMessages()
    {
        RestoreWindow();
        // The messages page is opened only when no viewing session or approval occupies the
        // window.
        if (viewer is null && approval is null) ShowMessages(this, new RoutedEventArgs());
    }
    void ExitApplication()
    {
        // This is set before Shutdown so OnClosing does not cancel the close and hide the window.
        allowExit = true;
        Application.Current.Shutdown();
    }
    void StopChatAndTray()
    {
        chatTimer.Stop();
        messageNotification?.Close();
        Application.Current.SessionEnding -= AllowSystemShutdown;
        if (tray is not null)
        {
            // The icon is hidden before disposal so it is removed from the notification area.
            tray.Visible = false;
            tray.Dispose();
        }
        trayMenu?.Dispose();
        trayImage?.Dispose();
    }

    /// <summary>
    /// The version is shown with three components; a missing version leaves only the prefix text.
    /// </summary>
    void InitializeUpdates() => InstalledVersion.Text = "Установленная версия " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);

    /// <summary>
    /// Repeated presses of one button move through check, download and install, with the progress
    /// held in update and updateReady. Pressing while work is running cancels it instead.
    /// </summary>
    async void ManageUpdate(object? sender, RoutedEventArgs e)
    {
        if (updateWork is not null) { updateWork.Cancel(); return; }
        using var work = new CancellationTokenSource();
        updateWork = work;
        UpdateButton.Content = "Отменить";
        try
        {
            var manager = updateManager ??= new UpdateManager(UpdateFeed);
            if (!manager.IsInstalled || !string.Equals(manager.AppId, UpdateApp, StringComparison.Ordinal))
            {
                UpdateStatus.Text = "Установите обновляемую сборку TeldeNor.";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://home.example/downloads/teldenor/windows/TeldeNor-Setup.exe") { UseShellExecute = true });
                return;
            }
            if (update is null)
            {
                UpdateStatus.Text = "Проверяем обновления…"; UpdateProgress.IsIndeterminate = true;
                // WaitAsync stops the wait when cancelled, but it does not stop the check itself.
                var found = await manager.CheckForUpdatesAsync().WaitAsync(work.Token);
                if (found is null) { UpdateStatus.Text = "Установлена актуальная версия."; return; }
                var target = found.TargetFullRelease;
                // The offered package must match UpdateApp and have a bare file name with the
                // expected prefix and suffix. Its size must lie in 1..300000000 bytes: 0 or
                // 300000001 is rejected.
                bool invalid = target.PackageId != UpdateApp || Path.GetFileName(target.FileName) != target.FileName ||
                    !target.FileName.StartsWith("JalmeTor.TeldeNor-", StringComparison.Ordinal)
                    || !target.FileName.EndsWith("-full.nupkg", StringComparison.Ordinal) || target.Size is <= 0 or > 300000000;
                if (invalid) throw new IOException("Сервер предложил неподходящее обновление.");
                // If Velopack already holds this version pending a restart, the download step is
                // skipped.
                update = found; updateReady = Equals(manager.UpdatePendingRestart?.Version, target.Version);
                UpdateStatus.Text = updateReady ? "Обновление готово к установке." : $"Доступна версия {target.Version}.";
                return;
            }
            if (!updateReady)
            {
                UpdateStatus.Text = "Скачиваем обновление…"; UpdateProgress.Value = 0;
                // Progress is created on the UI thread and posts reports back there; reports from
                // a cancelled or replaced run are ignored.
                var progress = new Progress<int>(value => {
                    if (updateWork != work) return;
                    UpdateProgress.Value = value; UpdateStatus.Text = $"Скачиваем обновление · {value}%";
                });
                await manager.DownloadUpdatesAsync(update, value => ((IProgress<int>)progress).Report(value), work.Token);
                work.Token.ThrowIfCancellationRequested();
                updateReady = true; UpdateStatus.Text = "Обновление готово к установке.";
                return;
            }
            // Installing is refused while viewing, during an incoming session, or with an approval
            // pending.
            if (viewer is not null || host?.HasIncomingSession == true || approval is not null)
            {
                UpdateStatus.Text = "Завершите текущий сеанс перед установкой."; return;
            }
            // Velopack applies the update after this process exits, which ExitApplication
            // triggers.
            manager.WaitExitThenApplyUpdates(update.TargetFullRelease);
            ExitApplication();
        }
        catch (OperationCanceledException) { UpdateStatus.Text = "Отменено."; }
        catch (Exception)
        { UpdateStatus.Text = "Обновление недоступно. Повторите проверку."; update = null; updateReady = false; }
        finally
        {
            UpdateProgress.IsIndeterminate = false;
            UpdateProgress.Value = updateReady ? 100 : 0;
            // The button label follows the state: no update means check, an update not yet
            // downloaded means download, and a downloaded one means install.
            UpdateButton.Content = update is null ? "Проверить обновления" : updateReady ? "Установить и перезапустить" : "Скачать";
            updateWork = null;
        }
    }
}
