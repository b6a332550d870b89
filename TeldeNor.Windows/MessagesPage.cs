using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TeldeNor.Core;

namespace TeldeNor.Windows;

// The Messages page: chats between devices through the relay (SupportChat).
public partial class MainWindow
{
    // A device chosen to write to before a chat with it exists; while it is, no chat is shown.
    string? chatDevice
    {
        get => composing;
        set { composing = value; UpdateChatVisibility(); }
    }
    string? composing;

    void InitializeChat()
    {
        chat = new SupportChat(endpoint);
        chat.Changed += RenderChat;
        chat.MessageReceived += ShowMessageNotification;
        chatTimer.Tick += async (_, _) => await RunChat(() => chat.RefreshAsync());
        chatTimer.Start();
        Activated += (_, _) => UpdateChatVisibility();
        Deactivated += (_, _) => UpdateChatVisibility();
    }

    void UpdateChatVisibility()
    {
        chat.Viewing = IsVisible && IsActive && WindowState != WindowState.Minimized
            && HomeShell.Visibility == Visibility.Visible && MessagesPage.Visibility == Visibility.Visible && chatDevice is null;
    }

    async void ShowMessages(object? sender, RoutedEventArgs e)
    {
        SelectPage(MessagesPage, MessagesNav);
        RenderChat();
        await RunChat(() => chat.RefreshAsync());
    }

    async void ShowChatComposer(string id)
    {
        SelectPage(MessagesPage, MessagesNav);
        if (chat.Rows.FirstOrDefault(row => !row.Incoming && !row.Summary.Closed && row.Summary.DeviceId == id) is { } open)
        {
            chatDevice = null;
            await RunChat(() => chat.OpenAsync(open.Summary.Id));
            return;
        }
        chatDevice = id;
        RenderChat();
        ChatInput.Focus();
    }

    async Task OpenChat(ChatContact contact)
    {
        if (contact.Conversation is { } row)
        {
            chatDevice = null;
            await RunChat(() => chat.OpenAsync(row.Summary.Id));
        }
        else if (contact.Device is { } device) ShowChatComposer(device.Id);
    }

    void RenderChat()
    {
        ChatSearchHint.Visibility = ChatSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ChatContacts.Children.Clear();
        foreach (ChatContact contact in ChatDirectory.Find(history.Saved, chat.Rows, ChatSearch.Text))
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = (contact.Unread ? "●  " : "") + contact.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = contact.LastMessage?.Text ?? "Нет сообщений", Foreground = (Brush)FindResource("Muted"), TextTrimming = TextTrimming.CharacterEllipsis });
            var button = new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 6) };
            button.Click += async (_, _) => await OpenChat(contact);
            ChatContacts.Children.Add(button);
        }

        ChatConversation? open = chatDevice is null ? chat.Conversation : null;
        bool incoming = open?.DeviceId == hostState.Id;
        ChatHeader.Text = open is null
            ? chatDevice is null ? "Выберите диалог" : history.Saved.FirstOrDefault(item => item.Id == chatDevice)?.Name ?? Relay.FormatId(chatDevice)
            : incoming ? open.Summary.IncomingName
            : history.Saved.FirstOrDefault(item => item.Id == open.DeviceId)?.Name ?? Relay.FormatId(open.DeviceId);
        ChatAccept.Visibility = open is { Accepted: false, Closed: false } && incoming ? Visibility.Visible : Visibility.Collapsed;
        ChatClose.Visibility = open is { Closed: false } ? Visibility.Visible : Visibility.Collapsed;
        ChatInput.IsEnabled = ChatSend.IsEnabled = chatDevice is not null
            || open is { Closed: false } && (!incoming || open.Accepted);
        ChatBubbles.Children.Clear();
        foreach (ChatMessage message in open?.Messages ?? [])
        {
            bool own = message.FromHost == incoming;
            var bubble = new StackPanel();
            if (!own && message.SenderLabel is { } label)
                bubble.Children.Add(new TextBlock { Text = label, Foreground = (Brush)FindResource("Muted"), FontSize = 11 });
            bubble.Children.Add(new TextBlock { Text = message.Text, TextWrapping = TextWrapping.Wrap });
            ChatBubbles.Children.Add(new Border
            {
                Background = (Brush)FindResource(own ? "NavSelected" : "Field"), CornerRadius = new CornerRadius(11),
                HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(10, 8, 10, 8), MaxWidth = 420, Child = bubble
            });
        }
        if (open?.Closed == true) ChatStatus.Text = "Диалог закрыт.";
        ChatScroll.ScrollToEnd();
    }

    void ChatSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (chat is not null) RenderChat();
    }

    async void SendChatMessage(object sender, RoutedEventArgs e)
    {
        string text = ChatInput.Text;
        if (text.Trim().Length == 0) return;
        string? device = chatDevice;
        if (await RunChat(() => device is null
                ? chat.SendAsync(text, homeAccount.Identity.Label)
                : chat.StartAsync(device, text, homeAccount.Identity.Label)))
        {
            chatDevice = null;
            ChatInput.Clear();
            RenderChat();
        }
    }

    void ChatInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        SendChatMessage(sender, e);
        e.Handled = true;
    }

    async void AcceptChat(object sender, RoutedEventArgs e) => await RunChat(() => chat.AcceptAsync());

    async void CloseChat(object sender, RoutedEventArgs e) => await RunChat(() => chat.CloseAsync());

    // Runs a chat call and shows its failure on the page.
    async Task<bool> RunChat(Func<Task> action)
    {
        try
        {
            ChatStatus.Text = "";
            await action();
            return true;
        }
        catch (Exception error) when (error is IOException or HttpRequestException or InvalidOperationException
            or FormatException or TaskCanceledException)
        {
            ChatStatus.Text = error is IOException or FormatException or InvalidOperationException
                ? error.Message : "Сервер сообщений недоступен.";
            return false;
        }
    }
}
