/*
 * Drives both sides of a remote-desktop window: the host panel (ID, one-time code, unattended
 * password, approval of incoming requests) and the viewer that connects to another computer, draws
 * its frames and forwards mouse and keyboard input. Host changes arrive through ShowHostState,
 * which stores the state and then refreshes every dependent panel. A viewer session is owned by
 * the single viewer field: Connect sets it, EndViewing clears it, and the ReferenceEquals checks
 * let an outdated session finish without touching the UI. Connect keeps the desktop vault unlocked
 * only while a password may still need to be remembered, and locks it on every exit path.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TeldeNor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// hostState is assigned first because UpdateCode reads hostState.Ready. Here attempting means
    /// a host object exists. When the state is not Ready, attempting separates waiting for the
    /// server from paused reception.
    /// </summary>
    private void ShowHostState(RelayHostState state)
    {
        hostState = state;
        chat.SetHost(state.Id, policy?.Key);
        var attempting = host is not null;
        HostAddress.Text = state.Id is null ? "—" : TeldeNor.Core.Relay.FormatId(state.Id);
        HostDot.Fill = ServerDot.Fill = (Brush)FindResource(state.Ready ? "Mint" : "Border");
        HostAvailability.Background = (Brush)FindResource(state.Ready ? "OnlineSurface" : "NeutralSurface");
        HostStatus.Foreground = (Brush)FindResource(state.Ready ? "Mint" : "Muted");
        // A running view or control session overrides the readiness text. Otherwise Ready wins,
        // then whether a host exists.
        HostStatus.Text = state.Session switch
        {
            TeldeNor.Core.Access.View => "Идёт просмотр",
            TeldeNor.Core.Access.Control => "Идёт управление",
            _ => state.Ready ? "Готов к подключению" : attempting ? "Ожидаем сервер" : "Приём приостановлен"
        };
        ServerStatus.Text = state.Ready ? "JalmeTor подключён" : attempting ? "Ожидаем сервер…" : "Приём приостановлен";
        EnableHost.Content = attempting ? "Приостановить приём" : "Возобновить приём";
        Copy.IsEnabled = state.Id is not null;
        // Rotation is offered only when the host is ready and no session is active. RotateCode
        // still ends any session itself.
        Rotate.IsEnabled = state.Ready && state.Session == TeldeNor.Core.Access.None;
        UpdatePolicy();
        UpdateCode();
        UpdateIndicator(state);
        UpdateExchangeButtons();
        // Presence is refreshed only while the home screen is showing.
        if (state.Ready && HomeShell.IsVisible) RefreshPresence();
    }

    /// <summary>
    /// Shows a dash until both a policy and a ready host exist. The code is spaced per character,
    /// so "123456" becomes "1 2 3 4 5 6". With a ttl of 125 the hint reads 02:05, because 125/60 =
    /// 2 and 125%60 = 5.
    /// </summary>
    private void UpdateCode()
    {
        if (policy is null || !hostState.Ready)
        {
            HostCode.Text = "—";
            HostHint.Text = "Код появится после подключения к серверу.";
            return;
        }
        var (code, ttl) = policy.Current();
        HostCode.Text = string.Join(" ", code.ToCharArray());
        HostHint.Text = $"Обновляется после сеанса · {ttl / 60:00}:{ttl % 60:00}";
    }
    /// <summary>
    /// The incoming session is ended before the code is rotated, then the new code is redrawn.
    /// </summary>
    private void RotateCode(object sender, RoutedEventArgs e)
    {
        host?.EndSession();
        policy?.Rotate();
        UpdateCode();
    }
    /// <summary>
    /// Saving a password is blocked without a policy or while an incoming session exists, matching
    /// the guard in EnableUnattended. Removing is offered only when unattended access is enabled.
    /// </summary>
    private void UpdatePolicy()
    {
        var enabled = policy?.Enabled == true;
        UnattendedSummary.Text = UnattendedStatus.Text = enabled ? "Включён" : "Выключен";
        SavePassword.Content = enabled ? "Сменить пароль" : "Включить доступ";
        SavePassword.IsEnabled = policy is not null && host?.HasIncomingSession != true;
        RemovePassword.IsEnabled = enabled;
    }
    /// <summary>
    /// A FormatException shows its own message, and any other failure shows a generic one. Only
    /// after Enable succeeds is the session ended and the box cleared, so a rejected password stays
    /// in the box.
    /// </summary>
    private void EnableUnattended(object sender, RoutedEventArgs e)
    {
        if (host?.HasIncomingSession == true)
        {
            SettingsMessage.Text = "Завершите входящий сеанс, чтобы изменить пароль.";
            return;
        }

        try
        {
            policy?.Enable(UnattendedPassword.Password);
            host?.EndSession();
            UnattendedPassword.Clear();
            SettingsMessage.Text = "Доступ по отдельному паролю включён.";
            UpdatePolicy();
        }
        catch (FormatException error) { SettingsMessage.Text = error.Message; }
        catch (Exception) { SettingsMessage.Text = "Не удалось сохранить настройки доступа."; }
    }
    /// <summary>
    /// Unlike enabling, this has no incoming-session guard. The session is ended after access is
    /// disabled.
    /// </summary>
    private void DisableUnattended(object sender, RoutedEventArgs e)
    {
        try
        {
            policy?.Disable();
            host?.EndSession();
            UnattendedPassword.Clear();
            SettingsMessage.Text = "Доступ по отдельному паролю выключен.";
            UpdatePolicy();
        }
        catch (Exception) { SettingsMessage.Text = "Не удалось сохранить настройки доступа."; }
    }

    /// <summary>
    /// TrySetResult completes the pending approval once; later clicks on either button do nothing.
    /// A checked GrantInput grants Control, otherwise View.
    /// </summary>
    private void Approve(object sender, RoutedEventArgs e)
        => approval?.TrySetResult(GrantInput.IsChecked == true ? TeldeNor.Core.Access.Control : TeldeNor.Core.Access.View);
    /// <summary>
    /// Rejecting completes the same approval with Access.None.
    /// </summary>
    private void Reject(object sender, RoutedEventArgs e)
        => approval?.TrySetResult(TeldeNor.Core.Access.None);

    private void CopyInvite(object sender, RoutedEventArgs e)
    {
        var id = hostState.Id;
        if (id is null) return;
        try { Clipboard.SetText(id); }
        // Another process can briefly own the clipboard; a lost race
        // is reported honestly instead of surfacing as an unhandled
        // input-handler fault during an active desktop session.
        catch (ExternalException) { HostHint.Text = "Буфер обмена занят. Повторите копирование."; }
    }
    private void InviteChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The null check covers the handler firing before the placeholder element is assigned.
        if (InvitePlaceholder is not null) InvitePlaceholder.Visibility = string.IsNullOrEmpty(InviteBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Only the length is needed, so the SecureString copy is disposed when the method returns.
    /// </summary>
    private void ViewerPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewerPasswordPlaceholder is null) return;
        using var secret = ViewerPassword.SecurePassword;
        ViewerPasswordPlaceholder.Visibility = secret.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateRememberViewerPassword(secret.Length);
    }

    /// <summary>
    /// Remembering requires an enabled vault and a password of 16 to MaximumPasswordLength
    /// characters; a 10-character code disables it. The checkbox is also cleared so an earlier tick
    /// cannot reach Connect.
    /// </summary>
    private void UpdateRememberViewerPassword(int length)
    {
        if (RememberViewerPassword is null) return;
        RememberViewerPassword.IsEnabled = desktopVault?.Enabled == true
            && length is >= 16 and <= TeldeNor.Core.Relay.MaximumPasswordLength;
        if (!RememberViewerPassword.IsEnabled) RememberViewerPassword.IsChecked = false;
    }
    /// <summary>
    /// Pressing Enter in the invite box behaves like the Connect button.
    /// </summary>
    private void InviteKeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) Connect(sender, e); }
    /// <summary>
    /// A non-null viewer means a session is already running, so repeated clicks are ignored. The
    /// password is read before anything else so it can be substituted or validated later.
    /// </summary>
    private async void Connect(object sender, RoutedEventArgs e)
    {
        if (viewer is not null) return;
        string credential = ViewerPassword.Password;
        string id;
        try
        {
            // DeviceId parses the typed ID. Reusing FormatException for this computer's own ID
            // sends both errors to the same message path.
            id = TeldeNor.Core.Relay.DeviceId(InviteBox.Text);
            if (hostState.Id == id) throw new FormatException("Укажите ID другого компьютера.");
        }
        catch (FormatException error) { ConnectionMessage.Text = error.Message; return; }
        // Uses the saved name from history if there is one, otherwise the formatted ID.
        var computer = history.Saved.FirstOrDefault(item => item.Id == id)?.Name ?? TeldeNor.Core.Relay.FormatId(id);
        ConnectionMessage.Text = "";
        // If the PIN prompt is declined, the method returns before the vault is read.
        if (!AskDesktopPin("Подключение к " + computer, "Подключиться")) return;
        // This is computed from the typed text, before any saved password is substituted. A
        // connection using a saved password therefore has length 0 here and is never
        // re-remembered.
        bool remember = RememberViewerPassword.IsChecked == true
            && desktopVault?.Unlocked == true
            && credential.Length >= 16;
        // An empty box means the vault entry for this ID is used instead.
        bool usingSavedPassword = credential.Length == 0;
        if (usingSavedPassword)
        {
            string? saved = desktopVault?.Get(id);
            if (saved is null)
            {
                // Every early return below locks the vault first, so it is not left unlocked after
                // the PIN prompt.
                desktopVault?.Lock();
                ConnectionMessage.Text = desktopVault?.Enabled == true
                    ? "Для этого ID на данном ПК нет сохранённого пароля. Введите код или постоянный пароль."
                    : "Введите одноразовый код или постоянный пароль.";
                ViewerPassword.Focus();
                return;
            }
            credential = saved;
        }
        // Typed and saved credentials pass the same validation.
        try { TeldeNor.Core.Relay.ValidateCredential(credential); }
        catch (FormatException error)
        {
            desktopVault?.Lock();
            ConnectionMessage.Text = error.Message;
            ViewerPassword.Focus();
            return;
        }
        // The vault stays unlocked only when the password will be remembered after access is
        // granted. The finally block locks it in every case.
        if (!remember) desktopVault?.Lock();
        ConnectionMessage.Text = "";
        ViewerPassword.Clear();
        RememberViewerPassword.IsChecked = false;
        // The session is disposed when Connect returns. The viewer field is what marks it as
        // current for EndViewing and the handlers.
        using var session = new TeldeNor.Core.Viewer();
        viewer = session;
        // Monitor changes come from the session and are marshalled to the UI thread before the
        // tiles are drawn.
        session.MonitorsChanged += monitors => Dispatcher.Invoke(() => RenderMonitorTiles(monitors));
        HomeShell.Visibility = Visibility.Collapsed;
        ViewerShell.Visibility = Visibility.Visible;
        ViewerStatus.Text = "";
        Waiting.Text = "Устанавливаем соединение…";
        Waiting.Visibility = Visibility.Visible;
        RemoteImage.Source = null;
        // Each new session starts in Fit mode with default quality and lossless off.
        ResetScale();
        try
        {
            // Status and access callbacks run synchronously on the dispatcher. Frames are queued
            // with InvokeAsync and hand back that operation's Task.
            await session.RunRelayAsync(
                endpoint,
                id,
                credential,
                status => Dispatcher.Invoke(() => ConnectionMessage.Text = status),
                access => Dispatcher.Invoke(() =>
                {
                    ConnectionMessage.Text = "";
                    ViewerStatus.Text = access == TeldeNor.Core.Access.Control
                        ? "Управление разрешено"
                        : "Только просмотр";
                    UpdateExchangeButtons();
                    if (session.Exchange is { } exchange) AttachExchange(exchange);
                    // History and the vault are updated only once access is granted, so a failed
                    // attempt stores nothing.
                    Remember(id);
                    if (remember) desktopVault?.Remember(id, credential);
                }),
                payload => Dispatcher.InvokeAsync(() => RenderFrame(payload)).Task,
                homeAccount.Identity.Label);
        }
        catch (OperationCanceledException)
        {
            // If EndViewing already ran or another session replaced this one, the timeout is not
            // reported.
            if (ReferenceEquals(viewer, session))
                ConnectionMessage.Text = "Время ожидания соединения истекло.";
        }
        catch (Exception error)
        {
            if (ReferenceEquals(viewer, session))
            {
                // A rejection that arrives while a saved password was used and no access was
                // granted gets a message pointing to the stored password. Other
                // InvalidOperationExceptions show their own text. Unknown errors read as a server
                // failure before access and as a normal end afterwards.
                ConnectionMessage.Text = error switch
                {
                    TeldeNor.Core.InvitationMismatchException => "Отпечаток компьютера не совпал с ответом сервера.",
                    System.Security.Authentication.AuthenticationException => "Не удалось установить защищённое соединение.",
                    InvalidOperationException when usingSavedPassword
                        && session.Access == TeldeNor.Core.Access.None
                        && error.Message.StartsWith("Доступ отклонён.", System.StringComparison.Ordinal)
                        => "Удалённый ПК отклонил сохранённый пароль. Проверьте постоянный пароль на удалённом компьютере.",
                    InvalidOperationException => error.Message,
                    _ => session.Access == TeldeNor.Core.Access.None
                        ? "Не удалось подключиться к серверу JalmeTor."
                        : "Сеанс завершён."
                };
            }
        }
        finally
        {
            // Runs on success, cancellation and failure alike. Only the still-current session
            // tears down the viewer UI.
            desktopVault?.Lock();
            if (ReferenceEquals(viewer, session)) EndViewing();
        }
    }
    /// <summary>
    /// OnLoad decodes the whole image during EndInit, so the stream can be disposed at the end of
    /// the method. Freeze makes the bitmap immutable.
    /// </summary>
    private void RenderFrame(byte[] frame)
    {
        using var stream = new MemoryStream(frame, false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        RemoteImage.Source = image;
        SaveRemoteCover(image);
        Waiting.Visibility = Visibility.Collapsed;
    }
    private void EndViewer(object sender, RoutedEventArgs e) => EndViewing();
    /// <summary>
    /// The field is cleared before Dispose, so the ReferenceEquals checks in Connect already see
    /// the session as no longer current. Devices and presence are refreshed only if a session
    /// actually existed.
    /// </summary>
    private void EndViewing()
    {
        var current = viewer;
        viewer = null;
        current?.Dispose();
        if (sessionOptionsMenu is not null) sessionOptionsMenu.IsOpen = false;
        StopViewerAudio();
        // Clear view-only exchange controls while the user is back at Home.
        UpdateExchangeButtons();
        // End Fullscreen here because this method is the single authority for
        // session termination, including an unexpected host disconnect.
        SetFullscreen(false);
        previewTarget = null;
        PicturePopup.IsOpen = false;
        ViewerShell.Visibility = Visibility.Collapsed;
        HomeShell.Visibility = Visibility.Visible;
        if (current is not null)
        {
            RenderDevices();
            RefreshPresence();
        }
        RemoteImage.Source = null;
        // Drops any drag capture left from forwarded mouse presses.
        if (System.Windows.Input.Mouse.Captured == RemoteImage) System.Windows.Input.Mouse.Capture(null);
    }
    /// <summary>
    /// Calls the viewer's Release before the popup takes focus, as ViewerLostFocus does.
    /// </summary>
    private void ShowQuality(object sender, RoutedEventArgs e)
    {
        viewer?.Release();
        RenderMonitorTiles(viewer?.Monitors);
        PicturePopup.PlacementTarget = sender as System.Windows.Controls.Button ?? QualitySelect;
        PicturePopup.IsOpen = true;
        QualitySlider.Focus();
    }

    /// <summary>
    /// Keyboard focus returns to the viewer canvas when the picture menu closes.
    /// </summary>
    private void PictureMenuClosed(object? sender, EventArgs e) => ViewerCanvas.Focus();

    private void ResetScale()
    {
        SelectPicture(TeldeNor.Core.PictureMode.Fit);
        QualitySlider.Value = TeldeNor.Core.VideoTuning.Default.Level;
        LosslessPicture.IsChecked = false;
        QualitySlider.IsEnabled = true;
    }

    /// <summary>
    /// Each option button's Tag holds a PictureMode name. Tags that fail to parse are ignored.
    /// </summary>
    private void ChoosePicture(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button button
            && button.Tag is string value
            && Enum.TryParse(value, out TeldeNor.Core.PictureMode requested))
            SelectPicture(requested);
    }

    /// <summary>
    /// The button whose Tag matches the mode gets the Primary style; the others get the default
    /// Button style, looked up by type. Pixels mode uses nearest-neighbour scaling so one-to-one
    /// pixels stay sharp.
    /// </summary>
    private void SelectPicture(TeldeNor.Core.PictureMode mode)
    {
        RemoteImage.Mode = mode;
        foreach (var button in new[] { FitOption, FillOption, StretchOption, PixelOption })
            button.Style = (Style)FindResource(Equals(button.Tag, mode.ToString()) ? "Primary" : typeof(System.Windows.Controls.Button));
        RenderOptions.SetBitmapScalingMode(
            RemoteImage,
            mode == TeldeNor.Core.PictureMode.Pixels
                ? BitmapScalingMode.NearestNeighbor
                : BitmapScalingMode.HighQuality);
    }

    /// <summary>
    /// QualityValue can be null while the window is still loading. Restarting qualityTimer on each
    /// slider change pushes its next tick back until the slider stops moving.
    /// </summary>
    private void VideoOptionsChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (QualityValue is null) return;
        QualityValue.Text = $"{(int)e.NewValue}%";
        qualityTimer.Stop();
        qualityTimer.Start();
    }
    /// <summary>
    /// Lossless mode disables the slider and applies at once, without the timer.
    /// </summary>
    private void LosslessChanged(object sender, RoutedEventArgs e)
    {
        QualitySlider.IsEnabled = LosslessPicture.IsChecked != true;
        ApplyVideoOptions();
    }
    private void ApplyVideoOptions()
        => viewer?.SetVideoTuning(new TeldeNor.Core.VideoTuning((int)QualitySlider.Value, LosslessPicture.IsChecked == true));
    private void ToggleFullscreen(object sender, RoutedEventArgs e) => SetFullscreen(!fullscreen);
    /// <summary>
    /// F11 always toggles, and Escape toggles only in fullscreen. Auto-repeat does not toggle again
    /// but is still marked handled.
    /// </summary>
    private void SessionShortcut(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.F11
            || fullscreen && e.Key == System.Windows.Input.Key.Escape)
        {
            if (!e.IsRepeat) SetFullscreen(!fullscreen);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Repeated calls with the current state do nothing, so the saved state is never overwritten.
    /// Maximized or minimized windows save RestoreBounds, so leaving fullscreen returns to their
    /// normal size.
    /// </summary>
    private void SetFullscreen(bool enable)
    {
        if (fullscreen == enable) return;

        fullscreen = enable;
        if (enable)
        {
            previousWindowState = WindowState;
            previousWindowStyle = WindowStyle;
            previousResizeMode = ResizeMode;
            previousBounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, ActualWidth, ActualHeight)
                : RestoreBounds;
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The window is first set to Normal, then placed over its monitor's bounds with
            // SWP_FRAMECHANGED (0x0020) and SWP_NOZORDER (0x0004).
            var monitor = System.Windows.Forms.Screen.FromHandle(handle).Bounds;
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SetWindowPos(handle, 0, monitor.X, monitor.Y, monitor.Width, monitor.Height, 0x0020 | 0x0004);
        }
        else
        {
            // Normal is set before the saved bounds are applied, so they land on the restored
            // window, and the saved state is applied last.
            WindowState = WindowState.Normal;
            WindowStyle = previousWindowStyle;
            ResizeMode = previousResizeMode;
            if (!previousBounds.IsEmpty)
            {
                Left = previousBounds.Left;
                Top = previousBounds.Top;
                Width = previousBounds.Width;
                Height = previousBounds.Height;
            }
            WindowState = previousWindowState;
        }

        SessionTools.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
        PicturePopup.IsOpen = false;
        FullscreenTools.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
        ViewerCanvas.Focus();
    }

    /// <summary>
    /// Coordinates are sent as fractions of the drawn image. With Left 100, Width 800 and X 500, x
    /// is 0.5. Outside the image the pointer is ignored, unless the mouse is captured, when values
    /// can fall outside 0 to 1.
    /// </summary>
    private bool SendPointer(System.Windows.Input.MouseEventArgs e)
    {
        var bounds = RemoteImage.ImageBounds;
        if (bounds.IsEmpty) return false;
        var pos = e.GetPosition(RemoteImage);
        if (System.Windows.Input.Mouse.Captured != RemoteImage && !bounds.Contains(pos)) return false;
        viewer?.Pointer((pos.X - bounds.Left) / bounds.Width, (pos.Y - bounds.Top) / bounds.Height);
        return true;
    }
    private void MovePointer(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Moves closer than 16 ms apart are dropped, about 60 per second at most.
        var now = Environment.TickCount64;
        if (now - lastMove < 16) return;
        lastMove = now;
        SendPointer(e);
    }
    /// <summary>
    /// Code 0 marks any other button; the press and release handlers ignore it.
    /// </summary>
    private static byte ButtonCode(System.Windows.Input.MouseButton button)
    {
        if (button == System.Windows.Input.MouseButton.Left) return 1;
        if (button == System.Windows.Input.MouseButton.Right) return 2;
        return button == System.Windows.Input.MouseButton.Middle ? (byte)3 : (byte)0;
    }

    /// <summary>
    /// Requires Control access and a position the pointer was sent for. Capturing the mouse lets a
    /// drag that leaves the image still deliver its release.
    /// </summary>
    private void MousePressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (viewer?.Access != TeldeNor.Core.Access.Control || ButtonCode(e.ChangedButton) == 0 || !SendPointer(e)) return;
        ViewerCanvas.Focus();
        RemoteImage.CaptureMouse();
        viewer.Button(ButtonCode(e.ChangedButton), true);
        e.Handled = true;
    }

    private void MouseReleased(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (viewer?.Access != TeldeNor.Core.Access.Control || ButtonCode(e.ChangedButton) == 0 || !SendPointer(e)) return;
        viewer.Button(ButtonCode(e.ChangedButton), false);
        // Capture is kept until all three buttons are up, so a chord survives one release.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Released
            && e.RightButton == System.Windows.Input.MouseButtonState.Released
            && e.MiddleButton == System.Windows.Input.MouseButtonState.Released) RemoteImage.ReleaseMouseCapture();
        e.Handled = true;
    }
    private void Wheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (viewer?.Access != TeldeNor.Core.Access.Control || !SendPointer(e)) return;
        // Delta is clamped to the short range before being sent.
        viewer.Scroll((short)Math.Clamp(e.Delta, short.MinValue, short.MaxValue));
        e.Handled = true;
    }
    private void ViewerKeyDown(object sender, System.Windows.Input.KeyEventArgs e) => SendKey(e, true);
    private void ViewerKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // An F11 release is not forwarded.
        if (e.Key != System.Windows.Input.Key.F11)
            SendKey(e, false);
    }
    private void ViewerLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) => viewer?.Release();
    private void SendKey(System.Windows.Input.KeyEventArgs e, bool down)
    {
        if (viewer?.Access != TeldeNor.Core.Access.Control) return;
        // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var code = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        // Only virtual-key codes from 8 to 254 are forwarded; other keys stay unhandled.
        if (code > 7 && code < 255)
        {
            viewer.Key((byte)code, down);
            e.Handled = true;
        }
    }
}
