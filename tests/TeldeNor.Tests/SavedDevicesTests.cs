using TeldeNor.Core;

namespace TeldeNor.Tests;

public sealed class SavedDevicesTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("teldenor-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void RemembersDetailsAndCoversAcrossRestarts()
    {
        var history = new DeviceHistory(directory);
        history.Remember("123 456 789");
        history.Remember("987654321");
        history.Remember("123456789");
        history.UpdateDetails("123456789", " Бухгалтерия ", "ООО Ромашка", "");
        history.SetCover("123456789", [1, 2, 3, 4], custom: true);
        history.SetCover("123456789", [9, 9, 9, 9], custom: false);

        var reloaded = new DeviceHistory(directory);
        Assert.Equal(["123456789", "987654321"], reloaded.Saved.Select(device => device.Id));
        SavedDevice first = reloaded.Saved[0];
        Assert.Equal(("Бухгалтерия", "ООО Ромашка", null, true),
            (first.Name, first.Company, first.Note, first.CustomCover));
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(reloaded.Cover("123456789")));
        Assert.Throws<FormatException>(() => reloaded.UpdateDetails("123456789", "", "", ""));
        Assert.Throws<FormatException>(() => reloaded.Remember("012345678"));
    }

    [Fact]
    public void CloudMergeKeepsNewestNameAndLatestConnection()
    {
        var history = new DeviceHistory(directory);
        history.Remember("123456789");
        history.Rename("123456789", "Склад");
        SavedDevice local = history.Saved[0];
        var older = local.NameChanged!.Value.AddDays(-1);
        var later = local.LastConnected.AddDays(2);

        Assert.True(history.MergeCloud([
            new CloudCard("123456789", "Старое имя", later, older),
            new CloudCard("555666777", "Офис", local.LastConnected.AddDays(1), null),
            new CloudCard("012345678", "Неверный ID", later, null)
        ]));
        Assert.Equal(["123456789", "555666777"], history.Saved.Select(device => device.Id));
        Assert.Equal(("Склад", later), (history.Saved[0].Name, history.Saved[0].LastConnected));

        Assert.True(history.MergeCloud([new CloudCard("555666777", "Главный офис", later.AddDays(-5), later)]));
        Assert.Equal("Главный офис", history.Saved.Single(device => device.Id == "555666777").Name);
        Assert.False(history.MergeCloud(history.CloudCards()));
    }

    [Fact]
    public void VaultKeepsPasswordsBehindPin()
    {
        string path = Path.Combine(directory, "vault.dat");
        using (var vault = new DevicePasswordVault(path, (bytes, _) => bytes))
        {
            Assert.False(vault.Enabled);
            vault.SetPin("4321");
            vault.Remember("123456789", "a-long-host-password");
            Assert.Throws<ArgumentException>(() => vault.Remember("987654321", "1234"));
        }

        using var reopened = new DevicePasswordVault(path, (bytes, _) => bytes);
        Assert.True(reopened.Enabled);
        Assert.Null(reopened.Get("123456789"));
        Assert.False(reopened.Unlock("1111"));
        Assert.False(reopened.Unlocked);
        Assert.True(reopened.Unlock("4321"));
        Assert.Equal("a-long-host-password", reopened.Get("123456789"));
        Assert.True(reopened.Verify("4321"));
        reopened.Forget("123456789");
        Assert.Null(reopened.Get("123456789"));
        reopened.Lock();
        Assert.True(reopened.Unlock("4321"));
        Assert.Null(reopened.Get("123456789"));
    }
}
