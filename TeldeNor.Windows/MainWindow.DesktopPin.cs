/*
 * Shows pop-up windows for incoming messages and in-session chat, and guards a saved-password
 * vault with a four-digit PIN. InitializeDesktopPin creates the vault next to the history file.
 * OfferPinSetup and ConfigureDesktopPin set the PIN through PinDialog, and AskDesktopPin unlocks
 * the vault while a transformed pin-attempts file persists a growing lockout.
 * AttachSessionConversation subscribes to a session exchange and moves its events onto the
 * dispatcher. Messages are stored per exchange in a LiveConversation by AddLiveMessage, and they
 * are drawn only while ShowSessionConversation's window has set the log's view fields, which its
 * Closed handler clears again.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TeldeNor.Core;
using System.Runtime.Versioning;
using Velopack;

namespace TeldeNor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a borderless, topmost toast for one notice. It starts fully transparent and is placed
    /// and faded in only once it has loaded and knows its real size. It closes on the close button,
    /// on the open button, or after nine seconds, and each close leads to ShowNextNotification
    /// being queued.
    /// </summary>
    private void DisplayMessageNotice(MessageNotice notice)
    {
        var panel = new StackPanel { Margin = new Thickness(15) };
        var header = new DockPanel();
        var close = new Button
        {
            Content = "×",
            MinWidth = 30,
            MinHeight = 28,
            Padding = new Thickness(4, 0, 4, 0)
        };
        AutomationProperties.SetName(close, "Закрыть уведомление");
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock
        {
            Text = "TeldeNor",
            Foreground = (Brush)FindResource("Text"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock
        {
            Text = notice.Caption,
            Foreground = (Brush)FindResource("Text"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 9, 0, 4),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        panel.Children.Add(new TextBlock
        {
            Text = notice.Text,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 54,
            Foreground = (Brush)FindResource("Muted"),
            Margin = new Thickness(0, 0, 0, 13)
        });
        var open = new Button
        {
            Content = "Открыть переписку",
            Style = (Style)FindResource("Primary"),
            MinHeight = 36
        };
        panel.Children.Add(open);
        // ShowActivated false keeps the toast from taking focus away from whatever the user is
        // typing in.
        var notification = new Window
        {
            Title = "Входящее сообщение TeldeNor",
            Width = 340,
            SizeToContent = SizeToContent.Height,
            ShowActivated = false,
            ShowInTaskbar = false,
            Topmost = true,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Opacity = 0,
            Content = new Border
            {
                Background = (Brush)FindResource("Panel"),
                BorderBrush = (Brush)FindResource("Border"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(15),
                Child = panel
            }
        };
        // The field holds the open toast until its Closed handler sets it back to null.
        messageNotification = notification;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
        timer.Tick += (_, _) => notification.Close();
        close.Click += (_, _) => notification.Close();
        // The toast is closed before the notice is opened. A null IsCurrent counts as current, so
        // Open runs unless the callback reports that the notice no longer applies.
        open.Click += async (_, _) =>
        {
            notification.Close();
            if (notice.IsCurrent?.Invoke() ?? true)
                await notice.Open();
        };
        // ActualWidth and ActualHeight are only valid after layout, which is why positioning waits
        // for Loaded. The toast sits 18 pixels inside the bottom-right corner of the work area,
        // and Top is clamped so a tall toast never rises above the top of the work area.
        notification.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            notification.Left = area.Right - notification.ActualWidth - 18;
            notification.Top = Math.Max(area.Top, area.Bottom - notification.ActualHeight - 18);
            notification.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170)));
            timer.Start();
        };
        // BeginInvoke defers the next notification until this close has finished, instead of
        // opening a new window from inside the Closed event.
        notification.Closed += (_, _) =>
        {
            timer.Stop();
            messageNotification = null;
            Dispatcher.BeginInvoke(new Action(ShowNextNotification));
        };
        notification.Show();
    }

    /// <summary>
    /// Both marker files live in the same directory as historyPath, so the PIN state is stored
    /// alongside the vault file.
    /// </summary>
    private string PinSetupFlag => Path.Combine(Path.GetDirectoryName(historyPath)!, "pin-setup-seen");
    private string PinAttemptsPath => Path.Combine(Path.GetDirectoryName(historyPath)!, "pin-attempts.dat");

    /// <summary>
    /// The vault file is saved next to the history file, and RelayAccess.Transform is handed to the
    /// vault. UpdateDesktopPin then makes the settings text match whether a PIN already exists.
    /// </summary>
    private void InitializeDesktopPin()
    {
        desktopVault = new DevicePasswordVault(
            Path.Combine(Path.GetDirectoryName(historyPath)!, "saved-passwords.dat"),
            RelayAccess.Transform);
        UpdateDesktopPin();
    }

    /// <summary>
    /// Offers PIN setup at most once. It does nothing when there is no vault, when a PIN is already
    /// set, or when the flag file exists. The flag is written after the dialogs whatever the user
    /// chose, so picking the later option still stops the offer. If the flag cannot be written, the
    /// error is ignored and the offer comes back next time.
    /// </summary>
    private void OfferPinSetup()
    {
        if (desktopVault is null || desktopVault.Enabled || File.Exists(PinSetupFlag)) return;

        ConfigureDesktopPin();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PinSetupFlag)!);
            File.WriteAllText(PinSetupFlag, "1");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Click handler for the settings button, forwarding to the parameterless overload.
    /// </summary>
    private void ConfigureDesktopPin(object sender, RoutedEventArgs e) => ConfigureDesktopPin();

    /// <summary>
    /// Sets or changes the PIN in two steps. When a PIN already exists, the current one must be
    /// entered first, which also unlocks the vault. The first dialog accepts any four digits and
    /// only captures them. The second dialog stays open until the repeated code matches and SetPin
    /// succeeds, or the user cancels. The finally block locks the vault and refreshes the UI on
    /// every path, including cancel and early return.
    /// </summary>
    private void ConfigureDesktopPin()
    {
        var vault = desktopVault;
        if (vault is null) return;
        if (vault.Enabled &&
            !AskDesktopPin("Подтвердите изменение PIN", "Продолжить"))
            return;
        try
        {
            string? chosen = null;
            // The cancel label reads as later for first-time setup and as cancel when an existing
            // PIN is being changed. Returning false here means the user dismissed the dialog.
            if (!PinDialog(
                    "Новый PIN",
                    "Четыре цифры для подключения",
                    "Далее",
                    value =>
                    {
                        chosen = value;
                        return null;
                    },
                    vault.Enabled ? "Отмена" : "Позже"))
                return;

            PinDialog(
                "Повторите PIN",
                "Ещё раз введите четыре цифры",
                "Сохранить PIN",
                value =>
                {
                    // Returning a message keeps the second dialog open and shows that message.
                    // Returning null closes the dialog as successful.
                    if (value != chosen) return "Коды не совпали.";
                    try
                    {
                        vault.SetPin(value);
                        return null;
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                    {
                        return "Не удалось сохранить PIN.";
                    }
                });
        }
        finally
        {
            vault.Lock();
            UpdateDesktopPin();
        }
    }

    /// <summary>
    /// Syncs the settings page with the vault state. The remember-password option is shown only
    /// while a PIN is enabled.
    /// </summary>
    private void UpdateDesktopPin()
    {
        var enabled = desktopVault?.Enabled == true;
        DesktopPinStatus.Text = enabled
            ? "Запрашивается перед подключением. Пароли хранятся на этом ПК."
            : "Установите PIN, чтобы сохранять пароли компьютеров.";
        DesktopPinAction.Content = enabled ? "Сменить PIN" : "Установить PIN";
        RememberViewerPassword.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ViewerPasswordTip.Text = enabled
            ? "Сохранённый пароль подставится после ввода PIN."
            : "";
        // The SecureString is disposed by using right after its length is passed on.
        using var secure = ViewerPassword.SecurePassword;
        UpdateRememberViewerPassword(secure.Length);
    }

    /// <summary>
    /// Returns true straight away when there is no vault or no PIN is set, so callers continue
    /// without a prompt. Otherwise it returns whether the user unlocked the vault before dismissing
    /// the dialog.
    /// </summary>
    private bool AskDesktopPin(string description, string confirm)
    {
        var vault = desktopVault;
        if (vault?.Enabled != true) return true;
        return PinDialog("Введите PIN", description, confirm, value =>
        {
            // The lockout is re-read from disk on every submit, so closing and reopening the
            // dialog does not reset it.
            var attempts = ReadPinAttempts();
            var now = DateTimeOffset.UtcNow;
            if (attempts.Until > now)
                return $"Повторите через {Math.Ceiling((attempts.Until - now).TotalSeconds)} сек.";
            try
            {
                if (vault.Unlock(value))
                {
                    // A correct PIN resets the failure count to zero and sets Until to now, which
                    // ends any lockout.
                    WritePinAttempts(new(0, now));
                    return null;
                }
                // Failures are capped at 10. The first four carry no delay. From the fifth on, the
                // delay is 15 shifted left by failures minus 5: 5 gives 15 seconds, 6 gives 30, 7
                // gives 60, 8 gives 120, 9 gives 240, and 10 gives 480, which is capped to 300.
                var failures = Math.Min(10, attempts.Failures + 1);
                var delay = failures < 5 ? 0 : Math.Min(300, 15 << (failures - 5));
                WritePinAttempts(new(failures, now.AddSeconds(delay)));
                return delay == 0 ? "Неверный PIN." : $"Повторите через {delay} сек.";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.ComponentModel.Win32Exception or System.Security.Cryptography.CryptographicException)
            {
                vault.Lock();
                return "Не удалось открыть защищённые пароли.";
            }
        });
    }

    /// <summary>
    /// A missing file, a null result, or any listed read, decode or parse error gives zero failures
    /// with a default Until. A default Until is never later than now, so no lockout applies.
    /// </summary>
    private PinAttempts ReadPinAttempts()
    {
        try
        {
            return File.Exists(PinAttemptsPath)
                ? JsonSerializer.Deserialize<PinAttempts>(RelayAccess.Transform(File.ReadAllBytes(PinAttemptsPath), false)) ?? new(0, default)
                : new(0, default);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            return new(0, default);
        }
    }

    /// <summary>
    /// Writes to a .part file first and then moves it over the real file with overwrite. The
    /// attempts file is therefore replaced by a rename and is never left half written. Exceptions
    /// reach the caller.
    /// </summary>
    private void WritePinAttempts(PinAttempts attempts)
    {
        var file = PinAttemptsPath + ".part";
        File.WriteAllBytes(file, RelayAccess.Transform(JsonSerializer.SerializeToUtf8Bytes(attempts), true));
        File.Move(file, PinAttemptsPath, true);
    }

    /// <summary>
    /// Modal four-digit keypad dialog. Digits are collected in a StringBuilder and passed to
    /// submit. A null result closes the dialog as successful, and any other result is shown as an
    /// error and the digits are cleared. Returns true only on that success; the cancel button and
    /// closing the window both return false.
    /// </summary>
    private bool PinDialog(
        string title, string caption, string confirm, Func<string, string?> submit,
        string cancel = "Отмена")
    {
        var content = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
        var accent = (Brush)FindResource("Accent");
        var muted = (Brush)FindResource("Muted");
        var borderBrush = (Brush)FindResource("Border");
        var dialog = new Window
        {
            Owner = this,
            Title = "TeldeNor · PIN",
            Width = 348,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = (Brush)FindResource("Background"),
            Foreground = (Brush)FindResource("Text"),
            Content = content
        };
        content.Children.Add(new Border
        {
            Width = 56,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(15),
            Background = (Brush)FindResource("NavSelected"),
            Child = new TextBlock
            {
                Text = "\uE72E",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 24,
                Foreground = accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 13, 0, 6)
        });
        content.Children.Add(new TextBlock
        {
            Text = caption,
            Foreground = muted,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });

        var indicators = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 17, 0, 6)
        };
        // One box per digit. Render fills the first digits.Length boxes with a dot and accent
        // border.
        var dots = new Border[4];
        for (var i = 0; i < dots.Length; i++)
        {
            dots[i] = new Border
            {
                Width = 44,
                Height = 44,
                Margin = new Thickness(4, 0, 4, 0),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Foreground = accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 17
                }
            };
            indicators.Children.Add(dots[i]);
        }
        content.Children.Add(indicators);
        var status = new TextBlock
        {
            Foreground = muted,
            TextAlignment = TextAlignment.Center,
            Height = 24
        };
        content.Children.Add(status);

        var digits = new StringBuilder(4);

        // Clears the status line on every redraw, so an error disappears as soon as the user
        // presses another key.
        void Render()
        {
            status.Text = "";
            for (var i = 0; i < dots.Length; i++)
            {
                var filled = i < digits.Length;
                dots[i].BorderBrush = filled ? accent : borderBrush;
                dots[i].Background = Brushes.Transparent;
                ((TextBlock)dots[i].Child).Text = filled ? "●" : "";
            }
        }

        var accept = new Button
        {
            Content = confirm,
            Style = (Style)FindResource("Primary"),
            IsDefault = true,
            Margin = new Thickness(3, 13, 3, 5)
        };

        // Backspace removes the last digit. Any other key is added only if it is a single ASCII
        // digit and fewer than four are entered, so extra presses beyond four are ignored.
        void Press(string key)
        {
            if (key == "⌫")
            {
                if (digits.Length > 0) digits.Length--;
            }
            else if (digits.Length < 4 && key.Length == 1 && char.IsAsciiDigit(key[0]))
            {
                digits.Append(key);
            }
            Render();
        }

        // Entering fewer than four digits only shows a hint. The accept button is disabled during
        // submit and re-enabled 350 milliseconds later in finally, even after an early return,
        // which spaces out repeated confirmations.
        async void Submit()
        {
            status.Text = "";
            accept.IsEnabled = false;
            try
            {
                if (digits.Length != 4)
                {
                    status.Text = "Введите 4 цифры.";
                    return;
                }
                var error = submit(digits.ToString());
                if (error is null)
                {
                    dialog.DialogResult = true;
                    dialog.Close();
                }
                else
                {
                    // Digits are cleared before Render, which wipes the status, and the error is
                    // set afterwards so it stays visible.
                    digits.Clear();
                    Render();
                    status.Text = error;
                }
            }
            finally
            {
                await Task.Delay(350);
                accept.IsEnabled = true;
            }
        }

        // Four rows of three keys. The empty entry becomes a blank Border so that 0 sits under 8
        // and backspace sits to its right.
        var keypad = new UniformGrid { Rows = 4, Columns = 3 };
        string[] keys = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "", "0", "⌫"];
        for (var i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            if (key.Length == 0)
            {
                keypad.Children.Add(new Border());
                continue;
            }
            var button = new Button
            {
                Content = key,
                Margin = new Thickness(3),
                MinHeight = 40,
                FontSize = 20
            };
            button.Click += (_, _) => Press(key);
            keypad.Children.Add(button);
        }
        content.Children.Add(keypad);

        accept.Click += (_, _) => Submit();
        content.Children.Add(accept);
        content.Children.Add(new Button
        {
            Content = cancel,
            IsCancel = true,
            Margin = new Thickness(3, 0, 3, 0)
        });

        // Handles typing from the keyboard. Top-row and numeric-pad keys are contiguous enum
        // ranges, so the offset from D0 or NumPad0 gives the digit; for example, Key.D7 minus
        // Key.D0 is 7, which maps to the character 7. Marking each key as handled stops it from
        // being processed again elsewhere in the window.
        dialog.PreviewKeyDown += (_, key) =>
        {
            if (key.Key is >= Key.D0 and <= Key.D9)
            {
                Press(((char)('0' + (key.Key - Key.D0))).ToString());
                key.Handled = true;
            }
            else if (key.Key is >= Key.NumPad0 and <= Key.NumPad9)
            {
                Press(((char)('0' + (key.Key - Key.NumPad0))).ToString());
                key.Handled = true;
            }
            else if (key.Key == Key.Back)
            {
                Press("⌫");
                key.Handled = true;
            }
            else if (key.Key is Key.Enter or Key.Return)
            {
                Submit();
                key.Handled = true;
            }
        };
        // Draws the empty boxes before showing the dialog. ShowDialog blocks until the dialog
        // closes.
        Render();
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Subscribes to one exchange. Every handler runs its work through Dispatcher.InvokeAsync so
    /// window state is changed on the UI thread. receiving tells whether the exchange belongs to
    /// the host side or the viewer side.
    /// </summary>
    private void AttachSessionConversation(SessionExchange exchange, bool receiving)
    {
        exchange.CapabilitiesReceived += () => Dispatcher.InvokeAsync(
            () => PublishGuestLabel(exchange, receiving));
        // The label is sent both when capabilities arrive and immediately if chat is already
        // available, covering exchanges that reported capabilities before this subscription.
        if (exchange.ChatAvailable)
            Dispatcher.InvokeAsync(() => PublishGuestLabel(exchange, receiving));
        exchange.GuestReceived += guest => Dispatcher.InvokeAsync(() =>
        {
            // The guest name becomes the active guest only for the current hosted exchange, which
            // then refreshes the indicator and journal. Any open chat header is updated in every
            // case.
            if (receiving && host?.Exchange == exchange)
            {
                activeGuest = guest;
                if (indicatorPopup?.IsOpen == true) RenderIndicator();
                journalWindow?.RefreshConnections();
            }
            if (liveConversations.TryGetValue(exchange, out var conversation))
                conversation.Header?.Text = guest;
        });
        exchange.ChatReceived += message => Dispatcher.InvokeAsync(() =>
        {
            // Messages from an exchange that is no longer the current host or viewer exchange are
            // dropped.
            if ((receiving ? host?.Exchange : viewer?.Exchange) != exchange) return;
            var log = liveConversations.GetOrCreateValue(exchange);
            AddLiveMessage(log, message, own: false);
            // If the chat window is not active, the user is alerted: the viewer's button gets a
            // marker dot and a toast is shown.
            if (log.Window?.IsActive != true)
            {
                if (!receiving) ViewerChatButton.Content = "●  Сообщения";
                ShowSessionMessageNotification(exchange, receiving, message);
            }
        });
    }

    /// <summary>
    /// Sends this machine's label once chat is available and the exchange is still current. It
    /// prefers the account label and otherwise builds one from the machine name, but sends nothing
    /// when OptionalLabel returns null. The listed IO, state and cancellation errors are ignored.
    /// </summary>
    private async Task PublishGuestLabel(SessionExchange exchange, bool receiving)
    {
        if (!exchange.ChatAvailable ||
            (receiving ? host?.Exchange : viewer?.Exchange) != exchange) return;
        try
        {
            var label = homeAccount.Identity.Label ??
                SenderIdentity.OptionalLabel("Windows · " + Environment.MachineName);
            if (label is not null) await exchange.SendGuestAsync(label);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or OperationCanceledException) { }
    }

    /// <summary>
    /// Prefers the sender name reported by the remote side. On the host side it falls back to the
    /// guest label received earlier.
    /// </summary>
    private string? SessionSender(SessionExchange exchange, bool receiving) =>
        exchange.RemoteSender ?? (receiving ? activeGuest : null);

    /// <summary>
    /// Opens chat only when the viewer's exchange supports it. Otherwise it tells the user to
    /// update TeldeNor on both devices.
    /// </summary>
    private void OpenViewerSessionChat(object sender, RoutedEventArgs e)
    {
        if (viewer?.Exchange is { ChatAvailable: true } exchange)
        {
            ShowSessionConversation(exchange);
            return;
        }
        MessageBox.Show(this, "Для сообщений в сеансе обновите TeldeNor на обоих устройствах.", "TeldeNor");
    }

    /// <summary>
    /// Opens or reuses the chat window for an exchange. Viewing the viewer's chat removes the
    /// unread marker from its button. A visible window is activated instead of being built again.
    /// </summary>
    private void ShowSessionConversation(SessionExchange exchange)
    {
        if (!exchange.ChatAvailable) return;
        if (viewer?.Exchange == exchange)
            ViewerChatButton.Content = "Сообщения";
        var log = liveConversations.GetOrCreateValue(exchange);
        if (log.Window is { IsVisible: true } existing)
        {
            existing.Activate();
            return;
        }

        viewer?.Release();
        var root = new DockPanel { Margin = new Thickness(15) };
        // The exchange is treated as the receiving side when it is the host's exchange, which
        // decides whether the guest label can serve as the title.
        var header = IndicatorHeading(SessionSender(exchange, host?.Exchange == exchange) ??
                                      "Сообщения в сеансе");
        header.TextWrapping = TextWrapping.Wrap;
        log.Header = header;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var composer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var input = new TextBox { MaxLength = 500, MinHeight = 36 };
        AutomationProperties.SetName(input, "Сообщение");
        var send = new Button
        {
            Content = "Отправить",
            Style = (Style)FindResource("Primary"),
            Margin = new Thickness(7, 0, 0, 0)
        };
        DockPanel.SetDock(send, Dock.Right);
        composer.Children.Add(send);
        composer.Children.Add(input);
        DockPanel.SetDock(composer, Dock.Bottom);
        root.Children.Add(composer);
        log.Bubbles = new StackPanel();
        log.Scroll = new ScrollViewer
        {
            Content = log.Bubbles,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        root.Children.Add(log.Scroll);
        // Messages kept while no window was open are replayed into the new bubble panel.
        foreach (var previous in log.Messages) RenderLiveMessage(log, previous.Text, previous.Own);
        // The window is owned by the main window only when that window is visible and not
        // minimized. Otherwise it is centered on the screen and kept topmost so it is not hidden
        // along with a hidden owner.
        var ownerVisible = IsVisible && WindowState != WindowState.Minimized;
        var conversation = new Window
        {
            Title = "TeldeNor · Сообщения в сеансе",
            Width = 385,
            Height = 372,
            MinHeight = 265,
            WindowStartupLocation = ownerVisible
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            Topmost = !ownerVisible,
            Owner = ownerVisible ? this : null,
            Background = (Brush)FindResource("Background"),
            Content = root
        };
        log.Window = conversation;
        // Clearing the view fields makes AddLiveMessage keep recording messages while
        // RenderLiveMessage skips drawing them.
        conversation.Closed += (_, _) =>
        {
            log.Window = null;
            log.Bubbles = null;
            log.Scroll = null;
            log.Header = null;
        };
        send.Click += async (_, _) =>
        {
            var message = input.Text.Trim();
            // The disabled check stops a second send, for example from Enter, while the previous
            // one is still awaiting.
            if (message.Length == 0 || !send.IsEnabled) return;
            send.IsEnabled = false;
            await WithExchangeStatus(async () =>
            {
                await exchange.SendChatAsync(message);
                AddLiveMessage(log, message, own: true);
                // The input is cleared only if it still holds the text that was sent, so anything
                // typed during the send is kept.
                if (message == input.Text.Trim()) input.Clear();
            });
            send.IsEnabled = true;
        };
        input.KeyDown += (_, key) =>
        {
            if (key.Key == Key.Enter)
            {
                // Enter raises the button's Click event, so sending by keyboard goes through the
                // same guard and status path.
                send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                key.Handled = true;
            }
        };
        conversation.Show();
        input.Focus();
        log.Scroll.ScrollToEnd();
    }

    /// <summary>
    /// Keeps at most 40 messages per conversation. When the 41st arrives, the oldest entry and its
    /// bubble are removed together so the list and the panel stay in step, and the count returns to
    /// 40 after the add.
    /// </summary>
    private void AddLiveMessage(LiveConversation log, string message, bool own)
    {
        if (log.Messages.Count >= 40)
        {
            log.Messages.RemoveAt(0);
            if (log.Bubbles?.Children.Count > 0)
                log.Bubbles.Children.RemoveAt(0);
        }
        log.Messages.Add((message, own));
        RenderLiveMessage(log, message, own);
        log.Scroll?.ScrollToEnd();
    }

    /// <summary>
    /// Does nothing when no window is showing. Own messages are right-aligned on the NavSelected
    /// brush, and remote messages are left-aligned on the Panel brush.
    /// </summary>
    private void RenderLiveMessage(LiveConversation log, string text, bool own)
    {
        var panel = log.Bubbles;
        if (panel is null) return;
        panel.Children.Add(new Border
        {
            Background = (Brush)FindResource(own ? "NavSelected" : "Panel"),
            CornerRadius = new CornerRadius(11),
            HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(10, 8, 10, 8),
            MaxWidth = 275,
            Child = new TextBlock
            {
                Text = text,
                Foreground = (Brush)FindResource("Text"),
                TextWrapping = TextWrapping.Wrap
            }
        });
    }
}
