using System.Security.Cryptography;
using TeldeNor.Core;

namespace TeldeNor.Tests;

[Collection("stand-in")]
public sealed class SupportChatTests(StandInFixture standIn)
{
    private async Task<(SupportChat Chat, string Id)> Device()
    {
        string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        string id = await Relay.RegisterAsync(standIn.Server.Relay, key, default);
        var chat = new SupportChat(standIn.Server.Relay);
        chat.SetHost(id, key);
        await chat.RefreshAsync();
        return (chat, id);
    }

    [Fact]
    public async Task DevicesChatWhileAThirdSeesNothing()
    {
        var (viewer, _) = await Device();
        var (host, hostId) = await Device();
        var (stranger, _) = await Device();
        List<ChatRow> hostNews = [], viewerNews = [];
        host.MessageReceived += hostNews.Add;
        viewer.MessageReceived += viewerNews.Add;

        await viewer.StartAsync(hostId, "Здравствуйте", "Анна · Ноутбук");
        Assert.Empty(viewerNews);
        await host.RefreshAsync();
        ChatRow incoming = Assert.Single(host.Rows);
        Assert.True(incoming is { Incoming: true, Unread: true, Summary.IncomingName: "Анна · Ноутбук" });
        Assert.Equal([incoming], hostNews);

        host.Viewing = true;
        await host.OpenAsync(incoming.Summary.Id);
        Assert.False(host.Rows.Single().Unread);
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.SendAsync("до принятия", null));
        await host.AcceptAsync();
        await host.SendAsync("Слушаю", null);
        await host.RefreshAsync();
        Assert.Single(hostNews);

        await viewer.RefreshAsync();
        Assert.True(viewer.Rows.Single() is { Incoming: false, Unread: true, Summary.Last.Text: "Слушаю" });
        Assert.Equal("Слушаю", Assert.Single(viewerNews).Summary.Last!.Text);

        await stranger.RefreshAsync();
        Assert.Empty(stranger.Rows);
        await Assert.ThrowsAsync<IOException>(() => stranger.OpenAsync(incoming.Summary.Id));

        await viewer.OpenAsync(incoming.Summary.Id);
        await viewer.CloseAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.SendAsync("после закрытия", null));
        Assert.True(viewer.Conversation is { Closed: true, Messages.Count: 2 });
    }
}
