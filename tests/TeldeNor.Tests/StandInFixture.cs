using System.Net;
using System.Security.Cryptography.X509Certificates;
using JalmeTor.StandIn;

namespace TeldeNor.Tests;

// Starts the relay and Home stand-in on a free loopback port, trusts its certificate for the
// run, and points the process's proxy at it for Home's fixed origin.
public sealed class StandInFixture : IAsyncLifetime
{
    public string Data { get; } = Directory.CreateTempSubdirectory("teldenor-standin-").FullName;
    public StandIn Server { get; private set; } = null!;
    private X509Certificate2? trusted;

    public async Task InitializeAsync()
    {
        Server = await StandIn.StartAsync(0, Data, TimeSpan.FromMinutes(15));
        trusted = X509CertificateLoader.LoadCertificate(Server.Certificate.RawData);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(trusted);
        }
        HttpClient.DefaultProxy = new WebProxy(Server.Address, BypassOnLocal: true);
    }

    public HttpClient Browser(StandIn? server = null) =>
        new(new HttpClientHandler { Proxy = new WebProxy((server ?? Server).Address), UseProxy = true });

    public async Task DisposeAsync()
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(trusted!);
        }
        await Server.DisposeAsync();
        Directory.Delete(Data, true);
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
