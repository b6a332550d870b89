using TeldeNor.Core;

namespace TeldeNor.Windows;

internal sealed record RelayHostState(string Id, bool Ready, Access Session,
    string? GuestCode = null, AccessPath Path = AccessPath.Denied, DateTimeOffset? Started = null, string? Sender = null);

internal sealed partial class RelayHost : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly Task run;
    private CancellationTokenSource? active;
    private SessionExchange? exchange;
    private int disposed;
    private int accepted;

    internal bool HasIncomingSession => Volatile.Read(in accepted) != 0;

    internal SessionExchange? Exchange => Volatile.Read(in exchange);

    internal RelayHost(Uri endpoint, RelayAccess policy, Func<string, string?, CancellationToken, Task<Access>> approval,
        Action<RelayHostState> status, Func<Quality, byte[]>? capture = null, Func<ISessionInput>? input = null,
        Action<Exception>? fatal = null, Action<SessionExchange>? onExchange = null, Func<MonitorSession>? monitorSession = null)
    {
        this.endpoint = endpoint;
        this.policy = policy;
        this.approval = approval;
        this.status = status;
        this.capture = capture ?? ScreenCapture.Capture;
        this.input = input ?? (() => new RemoteInput());
        this.onExchange = onExchange;
        this.monitorSession = monitorSession ?? (() => new MonitorSession());
        run = Task.Run(async () =>
        {
            try { await RunAsync(stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception error) { fatal?.Invoke(error); }
        });
    }

    internal void EndSession()
    {
        try { Volatile.Read(ref active)?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel();
        // Complete rundown only after the loop observes cancellation.
        _ = run.ContinueWith(static (_, state) => ((CancellationTokenSource)state!).Dispose(), stop,
            TaskScheduler.Default);
    }
}
