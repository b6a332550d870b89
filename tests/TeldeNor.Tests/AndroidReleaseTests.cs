using System.Security.Cryptography;
using TeldeNor.Core;

namespace TeldeNor.Tests;

[Collection("stand-in")]
public sealed class AndroidReleaseTests(StandInFixture standIn)
{
    private sealed class Reports : IProgress<int>
    {
        public List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task FeedDescribesTheServedApkAndDownloadsAreChecked()
    {
        byte[] apk = RandomNumberGenerator.GetBytes(300_000);
        Directory.CreateDirectory(Path.Combine(standIn.Data, "android"));
        File.WriteAllBytes(Path.Combine(standIn.Data, "android", "NRDesk-2.4.9.apk"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(standIn.Data, "android", "NRDesk-2.10.0.apk"), apk);

        AndroidRelease release = await AndroidReleaseFeed.CheckAsync(default);
        Assert.Equal(("2.10.0", 300_000L, Convert.ToHexStringLower(SHA256.HashData(apk))),
            (release.VersionName, release.SizeBytes, release.Sha256));

        string target = Path.Combine(standIn.Data, "download", "teldenor.apk");
        var progress = new Reports();
        await AndroidReleaseFeed.DownloadAsync(release, target, progress, default);
        Assert.Equal(apk, File.ReadAllBytes(target));
        Assert.Equal(100, progress.Values[^1]);
        Assert.True(await AndroidReleaseFeed.IsValidAsync(release, target, default));

        string forged = Path.Combine(standIn.Data, "download", "forged.apk");
        await Assert.ThrowsAsync<IOException>(() => AndroidReleaseFeed.DownloadAsync(
            release with { Sha256 = new string('0', 64) }, forged, new Reports(), default));
        await Assert.ThrowsAsync<IOException>(() => AndroidReleaseFeed.DownloadAsync(
            release with { SizeBytes = 299_999 }, forged, new Reports(), default));
        Assert.False(File.Exists(forged));
    }
}
