using System.Collections.Concurrent;
using System.Drawing;
using System.Net;
using TeldeNor.Core;
using TeldeNor.Windows;

namespace TeldeNor.Tests;

// A viewer and the program's hosts (RelayHost through the relay stand-in, LanHost directly),
// with frames and input of the test's own.
[Collection("stand-in")]
public sealed class SessionTests(StandInFixture standIn) : IDisposable
{
    private readonly CancellationToken timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
    private readonly string directory = Directory.CreateTempSubdirectory("teldenor-session-").FullName;
    private readonly ConcurrentQueue<RelayHostState> states = new();
    private readonly RecordingInput input = new();

    public void Dispose() => Directory.Delete(directory, true);

    private sealed class RecordingInput : ISessionInput
    {
        public ConcurrentQueue<Packet> Packets { get; } = new();
        public void Apply(Packet packet) => Packets.Enqueue(packet);
        public void Dispose() { }
    }

    private static MonitorSession Monitors(params CaptureMonitor[] monitors) =>
        new(() => monitors, (bounds, _) => [(byte)(1 + bounds.X / 1920)]);

    private async Task<T> Until<T>(Func<T?> value) where T : class
    {
        T? result;
        while ((result = value()) is null) await Task.Delay(20, timeout);
        return result;
    }

    private async Task<string> ReadyAsync(int count = 1) =>
        await Until(() => states.Count(state => state.Ready && state.Session == Access.None) >= count ? states.Last().Id : null);

    [Fact]
    public async Task ViewerWithOneTimeCodeIsApprovedAndExchangesWithRelayHost()
    {
        var policy = new RelayAccess(null);
        var approvals = new ConcurrentQueue<(string Code, string? Sender)>();
        SessionExchange? hostExchange = null;
        using var host = new RelayHost(standIn.Server.Relay, policy,
            (code, sender, _) => { approvals.Enqueue((code, sender)); return Task.FromResult(Access.Control); },
            states.Enqueue, null, () => input, null, exchange => hostExchange = exchange,
            () => Monitors(new CaptureMonitor("A", new Rectangle(0, 0, 1920, 1080), true)));
        string id = await ReadyAsync();
        string oneTimeCode = policy.Current().Code;

        using var viewer = new Viewer();
        string? confirmed = null;
        var frame = new TaskCompletionSource<byte[]>();
        Task run = viewer.RunRelayAsync(standIn.Server.Relay, id, oneTimeCode, code => confirmed = code, _ => { },
            bytes => { frame.TrySetResult(bytes); return Task.CompletedTask; }, "Анна · Ноутбук");
        Assert.Equal([1], await frame.Task.WaitAsync(timeout));
        Assert.Equal(Access.Control, viewer.Access);
        Assert.Equal((confirmed, "Анна · Ноутбук"), Assert.Single(approvals));
        Assert.Contains(states, state => state is { Session: Access.Control, Path: AccessPath.Attended, Sender: "Анна · Ноутбук" });
        Assert.True(host.HasIncomingSession);

        using var second = new Viewer();
        var busy = await Assert.ThrowsAsync<InvalidOperationException>(() => second.RunRelayAsync(
            standIn.Server.Relay, id, oneTimeCode, _ => { }, _ => { }, _ => Task.CompletedTask));
        Assert.Equal("На этом компьютере уже есть запрос или сеанс.", busy.Message);

        await Until(() => viewer.Monitors);
        viewer.Pointer(0.5, 0.25);
        viewer.Key(0x41, true);
        viewer.Release();
        await Until(() => input.Packets.Any(packet => packet.Type == Message.Key) && input.Packets.Last().Type == Message.Release ? input : null);
        Assert.Equal([(Message.MouseMove, new byte[] { 0x80, 0x00, 0x40, 0x00 }), (Message.Key, new byte[] { 0x41, 1 }), (Message.Release, [])],
            input.Packets.SkipWhile(packet => packet.Type == Message.MonitorReset).Select(packet => (packet.Type, packet.Data)));

        SessionExchange viewerExchange = await Until(() => viewer.Exchange is { ChatAvailable: true } exchange && hostExchange is { ChatAvailable: true } ? exchange : null);
        var chat = new TaskCompletionSource<string>();
        viewerExchange.ChatReceived += chat.SetResult;
        await hostExchange!.SendChatAsync("Добрый день");
        Assert.Equal("Добрый день", await chat.Task.WaitAsync(timeout));
        string saved = Path.Combine(directory, "отчёт.txt");
        hostExchange.FileOffered += offer => _ = hostExchange.RespondToFileAsync(offer.Id, saved);
        await viewerExchange.SendFileAsync("отчёт.txt", new MemoryStream([1, 2, 3, 4]), 4);
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(saved));

        viewer.Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => run);
        await ReadyAsync(2);
        Assert.False(host.HasIncomingSession);
        Assert.NotEqual(oneTimeCode, policy.Current().Code);
    }

    [Fact]
    public async Task PasswordGivesControlWithoutApprovalAndMonitorsCanBeSwitched()
    {
        var policy = new RelayAccess(null);
        policy.Enable("отдельный пароль доступа");
        bool asked = false;
        using var host = new RelayHost(standIn.Server.Relay, policy,
            (_, _, _) => { asked = true; return Task.FromResult(Access.Control); },
            states.Enqueue, null, () => input, null, null,
            () => Monitors(new CaptureMonitor("A", new Rectangle(0, 0, 1920, 1080), true), new CaptureMonitor("B", new Rectangle(1920, 0, 1280, 1024), false)));
        string id = await ReadyAsync();

        using (var refused = new Viewer())
        {
            string wrong = policy.Current().Code == "0000" ? "0001" : "0000";
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => refused.RunRelayAsync(
                standIn.Server.Relay, id, wrong, _ => { }, _ => { }, _ => Task.CompletedTask));
            Assert.StartsWith("Доступ отклонён.", error.Message);
        }
        await ReadyAsync(2);

        using var viewer = new Viewer();
        byte[]? last = null;
        Task run = viewer.RunRelayAsync(standIn.Server.Relay, id, "отдельный пароль доступа", _ => { }, _ => { },
            bytes => { Volatile.Write(ref last, bytes); return Task.CompletedTask; });
        MonitorState monitors = await Until(() => viewer.Monitors);
        Assert.Equal((Access.Control, false), (viewer.Access, asked));
        Assert.Equal([(1, 1920, 1080, true), (2, 1280, 1024, false)],
            monitors.Displays.Select(display => ((int)display.Id, display.Width, display.Height, display.Primary)));
        Assert.Equal(1, monitors.Selected);
        Assert.Equal([1], Volatile.Read(ref last));
        Assert.Contains(states, state => state is { Session: Access.Control, Path: AccessPath.Unattended });

        Assert.True(viewer.SelectMonitor(2));
        await Until(() => viewer.Monitors?.Selected == 2 && Volatile.Read(ref last) is [2] ? viewer : null);
        viewer.Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => run);
    }

    [Fact]
    public async Task ViewerReachesLanHostByItsInvitation()
    {
        string? approved = null, confirmed = null;
        using var host = new LanHost(IPAddress.Loopback, 0, (code, _) => { approved = code; return Task.FromResult(Access.View); },
            _ => { }, _ => [7, 7], () => input);
        using var viewer = new Viewer();
        var frame = new TaskCompletionSource<byte[]>();
        Task run = viewer.RunAsync(host.Invite, code => confirmed = code, _ => { },
            bytes => { frame.TrySetResult(bytes); return Task.CompletedTask; });

        Assert.Equal([7, 7], await frame.Task.WaitAsync(timeout));
        Assert.Equal((Access.View, confirmed), (viewer.Access, approved));
        Assert.NotNull(confirmed);
        viewer.Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => run);
    }
}
