using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using TeldeNor.Core;

namespace TeldeNor.Tests;

[Collection("stand-in")]
public sealed class RelayTests(StandInFixture standIn)
{
    private readonly CancellationToken ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task RegistersDevicesReportsPresenceAndPairsHostWithViewer()
    {
        Uri relay = standIn.Server.Relay;
        string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        string id = await Relay.RegisterAsync(relay, key, ct);
        Assert.Equal(id, await Relay.RegisterAsync(relay, key, ct));
        string other = await Relay.RegisterAsync(relay, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), ct);
        Assert.NotEqual(id, other);
        Assert.Empty(await Relay.PresenceAsync(relay, [id, other], ct));

        byte[] fingerprint = RandomNumberGenerator.GetBytes(32);
        await Assert.ThrowsAsync<WebSocketException>(() =>
            Relay.ConnectAsync(relay, "host", id, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), Convert.ToHexString(fingerprint), ct));
        using var host = await Relay.ConnectAsync(relay, "host", id, key, Convert.ToHexString(fingerprint), ct, acceptSender: true);
        for (int i = 0; i < 100 && (await Relay.PresenceAsync(relay, [id, other], ct)).Count == 0; i++) await Task.Delay(20, ct);
        Assert.Equal([id], await Relay.PresenceAsync(relay, [id, other], ct));

        using var viewer = await Relay.ConnectAsync(relay, "viewer", id, null, null, ct, sender: "Анна · Ноутбук");
        Assert.Equal([0, .. fingerprint], await Relay.ReadHeaderAsync(viewer, ct));
        Assert.Equal([0, .. Encoding.UTF8.GetBytes("Анна · Ноутбук")], await Relay.ReadHeaderAsync(host, ct, 81));

        using var second = await Relay.ConnectAsync(relay, "viewer", id, null, null, ct);
        Assert.Equal([2], await Relay.ReadHeaderAsync(second, ct));
        using var absent = await Relay.ConnectAsync(relay, "viewer", other, null, null, ct);
        Assert.Equal([1], await Relay.ReadHeaderAsync(absent, ct));

        await using var hostStream = new RelayStream(host);
        await using (var viewerStream = new RelayStream(viewer))
        {
            await viewerStream.WriteAsync("ping"u8.ToArray(), ct);
            byte[] received = new byte[4];
            await hostStream.ReadExactlyAsync(received, ct);
            Assert.Equal("ping"u8.ToArray(), received);
        }
        Assert.Equal(0, await hostStream.ReadAsync(new byte[4], ct));
    }
}
