using System.Collections.Concurrent;
using System.Threading.Channels;
using TeldeNor.Core;

namespace TeldeNor.Tests;

// Two SessionExchange instances joined back to back, each delivering in order to the other.
public sealed class SessionExchangeTests : IDisposable
{
    private readonly CancellationTokenSource lifetime = new(TimeSpan.FromSeconds(30));
    private readonly string directory = Directory.CreateTempSubdirectory("teldenor-").FullName;
    private readonly SessionExchange viewer, host;
    private readonly ConcurrentQueue<SessionTransfer> viewerTransfers = new(), hostTransfers = new();

    public SessionExchangeTests()
    {
        Channel<byte[]> toHost = Channel.CreateUnbounded<byte[]>(), toViewer = Channel.CreateUnbounded<byte[]>();
        viewer = new((bytes, ct) => toHost.Writer.WriteAsync(bytes, ct), lifetime.Token, allowMonitors: true);
        host = new((bytes, ct) => toViewer.Writer.WriteAsync(bytes, ct), lifetime.Token, allowMonitors: true);
        viewer.TransferChanged += viewerTransfers.Enqueue;
        host.TransferChanged += hostTransfers.Enqueue;
        _ = Pump(toHost, host);
        _ = Pump(toViewer, viewer);
    }

    private async Task Pump(Channel<byte[]> channel, SessionExchange target)
    {
        await foreach (byte[] bytes in channel.Reader.ReadAllAsync(lifetime.Token))
            await target.ReceiveAsync(bytes);
    }

    private async Task ConnectAsync()
    {
        await viewer.ProbeAsync();
        await Until(() => viewer.ChatAvailable && host.ChatAvailable && viewer.MonitorsAvailable);
    }

    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    public void Dispose()
    {
        viewer.Dispose(); host.Dispose(); lifetime.Cancel(); lifetime.Dispose();
        Directory.Delete(directory, true);
    }

    [Fact]
    public async Task FileCrossesAndIsSavedWithItsContent()
    {
        string? saved = null;
        host.FileOffered += offer => _ = host.RespondToFileAsync(offer.Id, Path.Combine(directory, offer.Name));
        host.FileSaved += path => saved = path;
        await ConnectAsync();
        byte[] content = Enumerable.Range(0, 20_000).Select(i => (byte)i).ToArray();

        await viewer.SendFileAsync("отчёт.bin", new MemoryStream(content), content.Length);

        Assert.Equal(Path.Combine(directory, "отчёт.bin"), saved);
        Assert.Equal(content, File.ReadAllBytes(saved!));
        Assert.Equal([TransferPhase.Opening, TransferPhase.Active, TransferPhase.Saved],
            viewerTransfers.Select(row => row.Phase).Distinct());
        Assert.True(viewerTransfers.First().CanCancel);
        Assert.Equal((TransferPhase.Completed, 20_000L, false), (viewerTransfers.Last().Phase, viewerTransfers.Last().Bytes, viewerTransfers.Last().CanCancel));
        await Until(() => hostTransfers.LastOrDefault()?.Phase == TransferPhase.Saved);
        Assert.True(hostTransfers.First() is { Phase: TransferPhase.Waiting, Incoming: true, CanCancel: true });

        // Saved again under the same name, as the Save dialog allows after asking to replace.
        await viewer.SendFileAsync("отчёт.bin", new MemoryStream(content[..100]), 100);
        Assert.Equal(content[..100], File.ReadAllBytes(saved!));
    }

    [Fact]
    public async Task RejectedAndCancelledTransfersEndOnBothSides()
    {
        bool reject = true;
        host.FileOffered += offer =>
            _ = (reject ? host.RespondToFileAsync(offer.Id, null) : host.CancelTransferAsync(offer.Id));
        await ConnectAsync();

        await viewer.SendFileAsync("a.txt", new MemoryStream([1, 2, 3]), 3);
        Assert.Equal(TransferPhase.Declined, viewerTransfers.Last().Phase);
        Assert.Equal(TransferPhase.Rejected, hostTransfers.Last().Phase);

        reject = false;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            viewer.SendFileAsync("b.txt", new MemoryStream([1, 2, 3]), 3));
        Assert.Equal(TransferPhase.Cancelled, viewerTransfers.Last().Phase);
        Assert.Equal(TransferPhase.Cancelled, hostTransfers.Last().Phase);
        Assert.False(viewerTransfers.Last().CanCancel);
    }

    [Fact]
    public async Task OfferToASideWithoutTransfersIsDeclined()
    {
        Channel<byte[]> toViewOnly = Channel.CreateUnbounded<byte[]>(), back = Channel.CreateUnbounded<byte[]>();
        using SessionExchange sender = new((bytes, ct) => toViewOnly.Writer.WriteAsync(bytes, ct), lifetime.Token);
        using SessionExchange viewOnly = new((bytes, ct) => back.Writer.WriteAsync(bytes, ct), lifetime.Token, allowTransfers: false);
        viewOnly.FileOffered += _ => { };
        SessionTransfer? last = null;
        sender.TransferChanged += transfer => last = transfer;
        _ = Pump(toViewOnly, viewOnly);
        _ = Pump(back, sender);
        await sender.ProbeAsync();
        await Until(() => sender.Available);

        await sender.SendFileAsync("a.txt", new MemoryStream([1, 2, 3]), 3);
        Assert.Equal(TransferPhase.Declined, last?.Phase);
    }

    [Fact]
    public async Task ClipboardTextAndChatReachTheOtherSide()
    {
        var clipboard = new TaskCompletionSource<string>();
        var chat = new TaskCompletionSource<string>();
        var requested = new TaskCompletionSource();
        host.ClipboardOffered += clipboard.SetResult;
        viewer.ChatReceived += chat.SetResult;
        viewer.ClipboardRequested += requested.SetResult;
        await ConnectAsync();

        await viewer.SendClipboardAsync("скопировано");
        await host.SendChatAsync("  Добрый день  ");
        await host.RequestClipboardAsync();

        Assert.Equal("скопировано", await clipboard.Task.WaitAsync(lifetime.Token));
        Assert.Equal("Добрый день", await chat.Task.WaitAsync(lifetime.Token));
        await requested.Task.WaitAsync(lifetime.Token);
        await Assert.ThrowsAsync<FormatException>(() => host.SendChatAsync(new string('x', 501)).AsTask());
        Assert.Throws<FormatException>(() => viewer.SendClipboardAsync(""));
    }
}
