using TeldeNor.Core;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Velopack;

namespace TeldeNor.Windows;

public partial class App : Application {
    protected override void OnStartup(StartupEventArgs e) {
        VelopackApp.Build().Run();
        base.OnStartup(e);
    }
}

internal sealed class LanHost : IDisposable {
    private readonly TcpListener listener;
    private readonly X509Certificate2 certificate;
    private readonly Func<string, CancellationToken, Task<Access>> approval;
    private readonly Action<Access> status;
    private readonly Func<Quality, byte[]> capture;
    private readonly Func<ISessionInput> createInput;
    private readonly Task run;
    private readonly CancellationTokenSource stop = new();
    private CancellationTokenSource? session;
    private int disposed;

    internal LanHost(IPAddress address, int port,
        Func<string, CancellationToken, Task<Access>> approval, Action<Access> status,
        Func<Quality, byte[]>? capture = null, Func<ISessionInput>? createInput = null) {
        this.approval = approval;
        this.status = status;
        this.capture = capture ?? ScreenCapture.Capture;
        this.createInput = createInput ?? (() => new RemoteInput());
        certificate = CreateCertificate();
        listener = new(address, port);
        try { listener.Start(2); }
        catch { certificate.Dispose(); stop.Dispose(); throw; }
        Invite = new(address, ((IPEndPoint)listener.LocalEndpoint).Port, certificate.GetCertHash(HashAlgorithmName.SHA256));
        run = Task.Run(() => AcceptAsync(stop.Token));
    }

    internal Invitation Invite { get; }

    private async Task AcceptAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            try {
                using TcpClient tcp = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                if (tcp.Client.RemoteEndPoint is not IPEndPoint remote || !Invitation.IsLocal(remote.Address)) continue;
                using var active = CancellationTokenSource.CreateLinkedTokenSource(ct);
                Interlocked.Exchange(ref session, active);
                try { await ServeAsync(tcp, active.Token).ConfigureAwait(false); }
                finally {
                    Interlocked.Exchange(ref session, null);
                    status(Access.None);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (SocketException) when (ct.IsCancellationRequested) { break; }   // закрыт при остановке
            catch (ObjectDisposedException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) {
                if (ct.IsCancellationRequested) return;
                Trace.TraceWarning("TeldeNor incoming connection: {0}: {1}", ex.GetType().Name, ex.Message);
                await Task.Delay(300, ct).ConfigureAwait(false);
            }
        }
    }

    internal static X509Certificate2 CreateCertificate() {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=teldenor.local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("teldenor.local");
        request.CertificateExtensions.Add(san.Build(false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // EKU serverAuth (TLS-серверная аутентификация).
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        byte[] pfx = created.Export(X509ContentType.Pfx);
        try { return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.UserKeySet); }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }

    private async Task ServeAsync(TcpClient tcp, CancellationToken ct) {
        tcp.NoDelay = true;
        await ServeSessionAsync(tcp.GetStream(), certificate, tcp.Dispose,
            (hello, token) => hello.Length == 16 ? approval(Invite.Code(hello), token) : Task.FromResult(Access.None),
            status, capture, createInput, ct).ConfigureAwait(false);
    }

    internal static async Task ServeSessionAsync(Stream transport, X509Certificate2 cert,
        Action abort, Func<byte[], CancellationToken, Task<Access>> authorize,
        Action<Access> status, Func<Quality, byte[]> capture, Func<ISessionInput> createInput,
        CancellationToken ct, Func<VideoTuning, byte[]>? tunedCapture = null,
        Action<SessionExchange>? onExchange = null, MonitorSession? monitors = null) {
        using CancellationTokenRegistration closeOnStop = ct.Register(abort);
        await using var tls = new SslStream(transport, leaveInnerStreamOpen: true);
        using var setup = CancellationTokenSource.CreateLinkedTokenSource(ct);
        setup.CancelAfter(TimeSpan.FromSeconds(12));
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions {
            ServerCertificate = cert,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
        }, setup.Token).ConfigureAwait(false);
        Packet hello = await Wire.ReadAsync(tls, 528, setup.Token).ConfigureAwait(false);
        if (hello.Type != Message.HandshakeStart || hello.Data.Length < 16) return;
        setup.CancelAfter(TimeSpan.FromSeconds(45));
        Task<Packet> nextCommand = Wire.ReadAsync(tls, 8192, ct).AsTask();
        Task<Access> pendingAccess = pending();
        async Task<Access> pending() {
            try { return await authorize(hello.Data, setup.Token).ConfigureAwait(false); }
            finally { CryptographicOperations.ZeroMemory(hello.Data); }
        }
        if (await Task.WhenAny(nextCommand, pendingAccess).ConfigureAwait(false) == nextCommand) {
            await setup.CancelAsync().ConfigureAwait(false);
            try { await pendingAccess.ConfigureAwait(false); } catch (OperationCanceledException) { }
            try { await nextCommand.ConfigureAwait(false); } catch (Exception) { }
            return;   // сначала отменяем ожидающий диалог, затем закрываем поток
        }
        Access access = await pendingAccess.ConfigureAwait(false);
        if (access != Access.None) status(access);
        await Wire.WriteAsync(tls, Message.Hello, [(byte)access], ct).ConfigureAwait(false);
        if (access == Access.None) return;
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using ISessionInput input = createInput();
        using var writer = new SemaphoreSlim(1);
        async ValueTask send(Message type, byte[] bytes, CancellationToken token) {
            await writer.WaitAsync(token).ConfigureAwait(false);
            try { await Wire.WriteAsync(tls, type, bytes, type == Message.Frame ? token : linked.Token).ConfigureAwait(false); }
            finally { writer.Release(); }
        }
        ValueTask writeEnvelope(byte[] bytes, CancellationToken token) => send(Message.Envelope, bytes, token);
        using var exchange = onExchange is null && monitors is null ? null : new SessionExchange(
            writeEnvelope, linked.Token, access == Access.Control, monitors is not null, onExchange is not null);
        if (exchange is not null) onExchange?.Invoke(exchange);

        int sessionQuality = (int)Quality.Medium;
        int tuningValue = -1;
        async Task readCommands() {
            Packet command = await nextCommand.ConfigureAwait(false);
            while (!linked.IsCancellationRequested) {
                if (command.Data.Length > 8192 && command.Type != Message.Clipboard)
                    throw new InvalidDataException("Некорректный размер команды.");
                if (command.Type == Message.VideoStats && command.Data.Length == 1 && command.Data[0] <= (byte)Quality.Ultra) {
                    Volatile.Write(ref sessionQuality, command.Data[0]);
                    Volatile.Write(ref tuningValue, -1);
                }
                else if (command.Type == Message.Tuning && command.Data is { Length: 2 } tuning && tuning[0] <= 100 && tuning[1] <= 1) {
                    Volatile.Write(ref tuningValue, command.Data[0] + command.Data[1] * 128);
                }
                else if (command.Type == Message.Envelope && exchange is not null) {
                    await exchange.ReceiveAsync(command.Data).ConfigureAwait(false);
                }
                else if (command.Type == Message.MonitorSelect && (exchange?.MonitorsAvailable ?? false)) {
                    monitors?.Select(command.Data);
                }
                else if (access == Access.Control) {
                    if (monitors is not null) monitors.Apply(command, input);
                    else input.Apply(command);
                }
                command = await Wire.ReadAsync(tls, exchange?.MonitorsAvailable ?? false ? 8197 : 8192, linked.Token).ConfigureAwait(false);
            }
        }
        Task reading = readCommands();
        Task writing = Task.Run(async () => {
            MonitorState? advertised = null;
            while (!linked.IsCancellationRequested) {
                long started = Environment.TickCount64;
                int value = Volatile.Read(ref tuningValue);
                VideoTuning tuning = value < 0 ? VideoTuning.Default : new(value % 128, value >= 128);
                byte[] bytes;
                if (monitors is not null) {
                    (MonitorState? state, bytes) = monitors.Capture(tuning, input);
                    advertised = state ?? advertised;
                    if (advertised is not null && exchange!.MonitorsAvailable) {
                        await send(Message.MonitorState, advertised.Encode(), linked.Token).ConfigureAwait(false);
                        advertised = null;
                    }
                }
                else bytes = tunedCapture is null ? capture((Quality)sessionQuality) : tunedCapture(tuning);
                await send(Message.Frame, bytes, linked.Token).ConfigureAwait(false);
                int pause = 1000 / tuning.TargetFramesPerSecond - (int)(Environment.TickCount64 - started);
                if (pause > 0) await Task.Delay(pause, linked.Token).ConfigureAwait(false);
            }
        }, linked.Token);
        Task first = await Task.WhenAny(reading, writing).ConfigureAwait(false);
        await linked.CancelAsync().ConfigureAwait(false);
        abort();        // транспорт должен завершиться даже при медленном записывающем
        try { await first.ConfigureAwait(false); }
        finally { try { await Task.WhenAll(reading, writing).ConfigureAwait(false); } catch (Exception) { } }
    }

    internal void EndSession() {
        try { Volatile.Read(ref session)?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel();
        listener.Stop();
        _ = DisposeAfterRunAsync();
    }

    private async Task DisposeAfterRunAsync() {
        try { await run.ConfigureAwait(false); }
        catch (Exception) { }
        finally { certificate.Dispose(); stop.Dispose(); }
    }
}
