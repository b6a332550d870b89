using System.Net.WebSockets;
using System.Security.Cryptography;
using TeldeNor.Core;

namespace TeldeNor.Tests;

[Collection("stand-in")]
public sealed class RelayTests(StandInFixture standIn)
{
    private readonly CancellationToken ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task RegistersDevicesAndReportsConnectedHosts()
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

        using var absent = await Relay.ConnectAsync(relay, "viewer", other, null, null, ct);
        Assert.Equal([1], await Relay.ReadHeaderAsync(absent, ct));
    }
}
