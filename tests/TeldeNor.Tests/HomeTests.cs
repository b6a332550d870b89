using System.Net.Http.Json;
using JalmeTor.StandIn;
using TeldeNor.Core;

namespace TeldeNor.Tests;

[Collection("stand-in")]
public sealed class HomeTests(StandInFixture standIn) : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("teldenor-home-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    private HomeAccount Account(string profile, string device, string name, StandIn? server = null)
    {
        var guest = new DeviceHistory(Path.Combine(directory, profile, "devices"));
        guest.Remember(device);
        guest.Rename(device, name);
        return new HomeAccount(Path.Combine(directory, profile), guest, "windows", profile, (bytes, _) => bytes,
            new HomeClient(standIn.Browser(server)));
    }

    // What a person does in the browser: opens the page and confirms with their account.
    private void Confirm(Uri page, string account, StandIn? server = null)
    {
        using HttpClient browser = standIn.Browser(server);
        string code = page.Query.Split('=')[1];
        Assert.Contains(code, browser.GetStringAsync(page).Result);
        using var response = browser.PostAsync(new Uri(page, "/cloud/devices/activate"), new FormUrlEncodedContent(
            new Dictionary<string, string> { ["user_code"] = code, ["account"] = account })).Result;
        response.EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task TwoInstallationsShareDevicesSenderAndCloud()
    {
        using HomeAccount first = Account("first", "111222333", "Склад"), second = Account("second", "444555666", "Офис");
        await first.LinkAsync(page => Confirm(page, "Анна"));
        await second.LinkAsync(page => Confirm(page, "анна"));
        Assert.True(first.Linked && second.Linked, first.Status + " / " + second.Status);
        Assert.Equal(["111222333", "444555666"], second.History.Saved.Select(device => device.Id).Order());

        await first.SyncAsync();
        Assert.Equal("Устройства синхронизированы.", first.Status);
        Assert.Equal(["Офис", "Склад"], first.History.Saved.Select(device => device.Name).Order());
        Assert.Equal("Анна", first.SuggestedName);

        await first.SaveSenderAsync("Анна К.", "Ноутбук");
        Assert.Equal(("Профиль сохранён", "Анна К. · Ноутбук"), (first.SenderStatus, first.Identity.Label));
        await second.SyncAsync();
        Assert.Equal("Анна К.", second.Identity.Name);

        Uri? opened = null;
        await first.OpenCloudAsync(page => opened = page);
        Assert.Equal(HomeClient.CloudPage, opened);

        await first.UnlinkAsync();
        Assert.False(first.Linked);
        Assert.Equal("Аккаунт отключён.", first.Status);
        Assert.Equal(["111222333"], first.History.Saved.Select(device => device.Id));
    }

    [Fact]
    public async Task ExpiringAccessTokenIsRefreshedAndBadCodesAreRefused()
    {
        await using var shortLived = await StandIn.StartAsync(0, standIn.Data, TimeSpan.FromSeconds(5));
        using HomeAccount account = Account("short", "777888999", "Дача", shortLived);
        await account.LinkAsync(page => Confirm(page, "Борис", shortLived));
        Assert.True(account.Linked, account.Status);
        string session = Path.Combine(directory, "short", "home", "session.dat");
        string before = File.ReadAllText(session);

        await account.SyncAsync();

        Assert.Equal("Устройства синхронизированы.", account.Status);
        Assert.NotEqual(before, File.ReadAllText(session));
        using HttpClient browser = standIn.Browser(shortLived);
        var refused = await browser.PostAsync(new Uri("https://home.jalmetor.example/cloud/devices/activate"),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["user_code"] = "XXXX-XXXX", ["account"] = "Борис" }));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, refused.StatusCode);
        var client = new HomeClient(browser);
        var error = await Assert.ThrowsAsync<HomeApiException>(() => client.RefreshAsync("not-a-refresh-token-at-all", default));
        Assert.Equal((System.Net.HttpStatusCode.Unauthorized, "bad_refresh_token"), (error.Status, error.Code));
    }
}
