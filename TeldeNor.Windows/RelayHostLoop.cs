using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TeldeNor.Core;

namespace TeldeNor.Windows;

// The host loop: register, wait on the relay as host, serve one session, rotate the code, connect again.
internal sealed partial class RelayHost
{
    private static readonly TimeSpan Retry = TimeSpan.FromSeconds(5);
    private readonly Uri endpoint;
    private readonly RelayAccess policy;
    private readonly Func<string, string?, CancellationToken, Task<Access>> approval;
    private readonly Action<RelayHostState> status;
    private readonly Func<Quality, byte[]> capture;
    private readonly Func<ISessionInput> input;
    private readonly Action<SessionExchange>? onExchange;
    private readonly Func<MonitorSession> monitorSession;

    private async Task RunAsync(CancellationToken ct)
    {
        using X509Certificate2 certificate = LanHost.CreateCertificate();
        byte[] fingerprint = certificate.GetCertHash(HashAlgorithmName.SHA256);
        string? id = null;
        while (true)
        {
            try
            {
                id ??= await Relay.RegisterAsync(endpoint, policy.Key, ct).ConfigureAwait(false);
                using ClientWebSocket socket = await Relay.ConnectAsync(endpoint, "host", id, policy.Key,
                    Convert.ToHexString(fingerprint), ct, acceptSender: true).ConfigureAwait(false);
                status(new(id, true, Access.None));
                byte[] header = await Relay.ReadHeaderAsync(socket, ct, 1 + 4 * SenderIdentity.LabelLimit).ConfigureAwait(false);
                if (header[0] != 0) throw new IOException("Некорректный ответ реле JalmeTor.");
                string? sender = SenderIdentity.OptionalLabel(Encoding.UTF8.GetString(header.AsSpan(1)));
                if (await ServeAsync(socket, id, sender, certificate, fingerprint, ct).ConfigureAwait(false))
                    policy.Rotate();
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                status(new(id!, false, Access.None));
                await Task.Delay(Retry, ct).ConfigureAwait(false);
            }
        }
    }

    // Serves one viewer; true when access was granted.
    private async Task<bool> ServeAsync(ClientWebSocket socket, string id, string? sender,
        X509Certificate2 certificate, byte[] fingerprint, CancellationToken ct)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Volatile.Write(ref active, session);
        AccessPath path = AccessPath.Denied;
        string? code = null;
        bool granted = false;
        try
        {
            await using var transport = new RelayStream(socket);
            await LanHost.ServeSessionAsync(transport, certificate, socket.Abort, async (hello, token) =>
            {
                path = policy.Verify(Encoding.UTF8.GetString(hello.AsSpan(16)));
                if (path != AccessPath.Attended) return path == AccessPath.Unattended ? Access.Control : Access.None;
                code = Wire.ConfirmationCode(fingerprint, hello[..16]);
                return await approval(code, sender, token).ConfigureAwait(false);
            }, access =>
            {
                granted = true;
                Volatile.Write(ref accepted, 1);
                status(new(id, true, access, code, path, DateTimeOffset.UtcNow, sender));
            }, capture, input, session.Token, null, created =>
            {
                Volatile.Write(ref exchange, created);
                onExchange?.Invoke(created);
            }, monitorSession()).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { } // the viewer left or the session was ended
        finally
        {
            Volatile.Write(ref active, null);
            Volatile.Write(ref exchange, null);
            Volatile.Write(ref accepted, 0);
            if (granted) status(new(id, false, Access.None));
        }
        return granted;
    }
}
