using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using TeldeNor.Core;

namespace TeldeNor.Windows;

// The host's side of images copied on the viewer: received into «Входящие из буфера», placed on the clipboard.
public partial class MainWindow
{
    void AttachImageClipboard(SessionExchange exchange)
    {
        exchange.ClipboardImageReceived = (file, id) =>
            Dispatcher.InvokeAsync(() => PlaceClipboardImage(exchange, file, id)).Task;
        exchange.ClipboardImageResetRequested += () => Dispatcher.InvokeAsync(() => ClearClipboardImage(exchange));
    }

    Task AcceptClipboardImage(SessionExchange exchange, Guid id) => WithExchangeStatus(() =>
    {
        Directory.CreateDirectory(exchange.ReceivedFileDirectory);
        return exchange.RespondToFileAsync(id,
            Path.Combine(exchange.ReceivedFileDirectory, "Картинка " + id.ToString("N")[..8] + ".png"), placeOnClipboard: true);
    });

    // The image as a bitmap and as PNG, or null when it is larger than an exchange may carry.
    static DataObject? CreateClipboardImageData(Stream stream)
    {
        BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        if ((long)frame.PixelWidth * frame.PixelHeight > SessionExchange.MaximumClipboardImagePixels) return null;
        var png = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(frame);
        encoder.Save(png);
        var data = new DataObject();
        data.SetImage(frame);
        data.SetData("PNG", png, false);
        return data;
    }
}

internal static class LocalIntegration
{
    // Opens the folder in Explorer, creating it first.
    internal static void Reveal(string directory)
    {
        Directory.CreateDirectory(directory);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + directory + "\"") { UseShellExecute = true });
    }
}
