// Stand-in for the JalmeTor relay and JalmeTor Home servers: one web app on a loopback port.
// Home's fixed origin is reached through this port as an HTTPS proxy (CONNECT
// home.jalmetor.example:443), tunnelled to an internal TLS listener with the stand-in's certificate.
using System.Buffers;
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace JalmeTor.StandIn;

public sealed class StandIn : IAsyncDisposable
{
    public const string HomeHost = "home.jalmetor.example";
    private readonly WebApplication app;
    private int tlsPort;

    private StandIn(WebApplication app, X509Certificate2 certificate, string certificatePath)
    {
        this.app = app;
        Certificate = certificate;
        CertificatePath = certificatePath;
    }

    public Uri Address { get; private set; } = null!;
    public Uri Relay => new(Address, "teldenor/");
    public X509Certificate2 Certificate { get; }
    public string CertificatePath { get; }

    public static async Task<StandIn> StartAsync(int port, string dataDirectory, TimeSpan accessLifetime)
    {
        Directory.CreateDirectory(dataDirectory);
        string certificatePath = Path.Combine(dataDirectory, "home.cer");
        X509Certificate2 certificate = LoadCertificate(Path.Combine(dataDirectory, "home.pfx"), certificatePath);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        StandIn? standIn = null;
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port, listen =>
                listen.Use(next => connection => standIn!.ProxyOrServeAsync(connection, next)));
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        app.UseWebSockets();
        new RelayStandIn().Map(app.MapGroup("/teldenor"));
        new HomeStandIn(Path.Combine(dataDirectory, "android"), accessLifetime).Map(app);
        standIn = new StandIn(app, certificate, certificatePath);
        await app.StartAsync().ConfigureAwait(false);
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.Select(address => new Uri(address)).ToArray();
        standIn.Address = new Uri(addresses.Single(address => address.Scheme == Uri.UriSchemeHttp).GetLeftPart(UriPartial.Authority) + "/");
        standIn.tlsPort = addresses.Single(address => address.Scheme == Uri.UriSchemeHttps).Port;
        return standIn;
    }

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync().ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
        Certificate.Dispose();
    }

    private static X509Certificate2 LoadCertificate(string pfxPath, string certificatePath)
    {
        if (!File.Exists(pfxPath))
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + HomeHost, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(HomeHost);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx));
            File.WriteAllText(certificatePath, created.ExportCertificatePem());
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
    }

    // A connection that opens with CONNECT is the Home proxy; any other is plain HTTP.
    private async Task ProxyOrServeAsync(ConnectionContext connection, ConnectionDelegate next)
    {
        PipeReader input = connection.Transport.Input;
        ReadResult read = await input.ReadAsync().ConfigureAwait(false);
        while (read.Buffer.Length < 8 && !read.IsCompleted)
        {
            input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
            read = await input.ReadAsync().ConfigureAwait(false);
        }
        if (!StartsWith(read.Buffer, "CONNECT "))
        {
            input.AdvanceTo(read.Buffer.Start);
            await next(connection).ConfigureAwait(false);
            return;
        }
        SequencePosition? end;
        while ((end = HeadEnd(read.Buffer)) is null && !read.IsCompleted)
        {
            input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
            read = await input.ReadAsync().ConfigureAwait(false);
        }
        if (end is null) return;
        string head = Encoding.ASCII.GetString(read.Buffer.Slice(0, end.Value).ToArray());
        input.AdvanceTo(end.Value);
        Stream client = connection.Transport.Output.AsStream();
        if (head.Split(' ')[1] != HomeHost + ":443")
        {
            await client.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray()).ConfigureAwait(false);
            return;
        }
        using var upstream = new TcpClient();
        await upstream.ConnectAsync(IPAddress.Loopback, tlsPort).ConfigureAwait(false);
        await client.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray()).ConfigureAwait(false);
        NetworkStream server = upstream.GetStream();
        await Task.WhenAny(input.AsStream().CopyToAsync(server), server.CopyToAsync(client)).ConfigureAwait(false);
    }

    private static bool StartsWith(ReadOnlySequence<byte> buffer, string prefix) =>
        buffer.Length >= prefix.Length && Encoding.ASCII.GetString(buffer.Slice(0, prefix.Length).ToArray()) == prefix;

    private static SequencePosition? HeadEnd(ReadOnlySequence<byte> buffer)
    {
        var reader = new SequenceReader<byte>(buffer);
        return reader.TryReadTo(out ReadOnlySequence<byte> _, "\r\n\r\n"u8) ? reader.Position : null;
    }
}
