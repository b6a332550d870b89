using System.Windows;
using System.Windows.Controls;

namespace TeldeNor.Windows;

// The viewer's «Действия» menu: key combinations, remote sound and the remote clipboard file.
public partial class MainWindow
{
    // A menu entry that presses its keys in order and releases them in reverse.
    void AddCommand(string header, byte[] keys)
    {
        var item = new MenuItem { Header = header, IsEnabled = viewer?.Access == TeldeNor.Core.Access.Control };
        item.Click += (_, _) =>
        {
            if (viewer is not { } session) return;
            foreach (byte key in keys) session.Key(key, true);
            foreach (byte key in keys.Reverse()) session.Key(key, false);
        };
        sessionOptionsMenu?.Items.Add(item);
    }

    async void ToggleSessionAudio(object sender, RoutedEventArgs e)
    {
        if (viewer?.Exchange is not { } exchange) return;
        bool enable = !requestedAudio;
        await WithExchangeStatus(async () =>
        {
            await exchange.RequestAudioAsync(enable);
            requestedAudio = enable;
            if (!enable) desktopAudio.Reset();
        });
    }

    async void RequestRemoteClipboardFile(object sender, RoutedEventArgs e)
    {
        if (viewer?.Exchange is { } exchange)
            await WithExchangeStatus(() => exchange.RequestClipboardFileAsync().AsTask());
    }

    void RestoreViewingIfVisible()
    {
        if (viewer is not null && ViewerShell.IsVisible && IsActive) ViewerCanvas.Focus();
    }
}
