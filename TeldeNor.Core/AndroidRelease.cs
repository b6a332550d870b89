/*
 * Fetches a small JSON release description for the Android app, checks every field against fixed
 * limits, and downloads the APK it names while verifying size and SHA-256. CheckAsync reads and
 * deserializes the description and passes it through Validate. DownloadAsync and IsValidAsync also
 * run Validate first and rely on it to return the download Uri. All requests share one HttpClient
 * with an infinite timeout; each call sets its own deadlines through linked cancellation sources.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace TeldeNor.Core;
/// <summary>
/// SizeBytes and Sha256 are the expected length and lowercase-or-uppercase hex SHA-256 of the APK;
/// Url must point at a file under the feed's download path.
/// </summary>
public sealed record AndroidRelease(int SchemaVersion, string PackageId, string VersionName, long VersionCode, int MinimumAndroidApi, string Url, long SizeBytes, string Sha256, string Notes);

public static class AndroidReleaseFeed {
    public const string Id = "ru.jalmetor.teldenor";
    public static readonly Uri LatestUri = new("https://home.jalmetor.example/downloads/teldenor/android/latest.json");
    private const string Host = "home.jalmetor.example";
    private const string PathPrefix = "/downloads/teldenor/android/";
    /// <summary>
    /// Redirects and cookies are off, so only the exact host and path accepted by Validate are ever
    /// contacted.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
    public static async Task<AndroidRelease> CheckAsync(CancellationToken ct) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 20-second limit covers the whole description request, headers and body together.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, LatestUri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        // One byte more than the 16 KiB limit: if all 16,385 bytes fill, the document is larger
        // than 16,384 bytes and is rejected.
        var bytes = new byte[16_385];
        var read = await input.ReadAtLeastAsync(bytes.AsMemory(), bytes.Length, false, deadline.Token).ConfigureAwait(false);
        if (read >= bytes.Length) { throw new IOException("Описание обновления слишком большое."); }
        // Web defaults make property names camelCase and case-insensitive; a literal null document
        // yields null, which Validate rejects.
        var release = JsonSerializer.Deserialize<AndroidRelease>(bytes.AsSpan(0, read), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Validate(release!); return release!;
    }
    public static Uri Validate(AndroidRelease release) {
        // Size is capped at 256 MiB and VersionCode must fit in an int. The file name after the
        // prefix may hold only letters, digits, dots and hyphens, so it cannot reach a
        // subdirectory.
        if (release is null || release.SchemaVersion != 1 || release.PackageId != Id || !Version.TryParse(release.VersionName, out _) || release.VersionCode is <= 0 or > int.MaxValue || release.MinimumAndroidApi is < 26 or > 100 || release.SizeBytes is <= 0 or > 256L * 1_048_576 || release.Sha256 is not { Length: 64 } || !release.Sha256.All(Uri.IsHexDigit) || release.Notes is not { Length: <= 4096 } || !Uri.TryCreate(release.Url, UriKind.Absolute, out var url) || url.Scheme != "https" || !url.IsDefaultPort || url.Host != Host || url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0 || !url.AbsolutePath.StartsWith(PathPrefix, StringComparison.Ordinal) || !Regex.IsMatch(url.AbsolutePath[PathPrefix.Length..], @"\ANRDesk-[A-Za-z0-9.-]+\.apk\z", RegexOptions.CultureInvariant)) {
            throw new IOException("Сервер вернул неподходящее обновление.");
        }
        return url;
    }
    public static async Task DownloadAsync(AndroidRelease release, string path, IProgress<int> progress, CancellationToken ct) {
        var url = Validate(release);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A file already matching size and hash is reused without any network traffic.
        if (await IsValidAsync(release, path, ct).ConfigureAwait(false)) { progress.Report(100); return; }
        // A unique temporary name keeps concurrent downloads from sharing a partial file, and path
        // is replaced only after verification.
        var tmp = $"{path}.{Guid.NewGuid():N}.part";
        try {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This deadline covers only connecting and receiving headers; a missing Content-Length
            // is allowed and checked later by counting.
            deadline.CancelAfter(TimeSpan.FromSeconds(20));
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is { } declared && declared != release.SizeBytes) { throw new IOException("Размер APK не совпадает с описанием."); }
            // Lifted before the body is read, so a large APK is not cut off at 20 seconds.
            deadline.CancelAfter(Timeout.InfiniteTimeSpan);
            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65_536];
            long total = 0;
            var last = -1;
            // The output stream is disposed when the loop ends, so the file is closed before
            // File.Move.
            await using (var output = File.Create(tmp)) while (true) {
                // Each read gets its own 30-second stall limit, then the limit is lifted again so
                // writing is not timed.
                deadline.CancelAfter(TimeSpan.FromSeconds(30));
                var count = await input.ReadAsync(buffer, deadline.Token).ConfigureAwait(false);
                deadline.CancelAfter(Timeout.InfiniteTimeSpan);
                if (count == 0) { break; }
                total += count;
                // Stops as soon as the server sends more than declared instead of hashing the
                // excess.
                if (total > release.SizeBytes) { throw new IOException("Получен лишний объём данных."); }
                hash.AppendData(buffer, 0, count);
                await output.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                // For example, 333 of 1,000 bytes gives 33; progress is reported only when this
                // integer changes.
                var percent = (int)(total * 100 / release.SizeBytes);
                if (last != percent) { progress.Report(percent); last = percent; }
            }
            ct.ThrowIfCancellationRequested();
            // Both checks are needed: a short body with a matching prefix would otherwise pass the
            // count loop.
            if (total != release.SizeBytes || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(release.Sha256))) { throw new IOException("APK не прошёл проверку целостности."); }
            // On success the temporary file no longer exists, so the finally block deletes it only
            // after a failure or cancellation.
            File.Move(tmp, path, overwrite: true);
        } finally { if (File.Exists(tmp)) { File.Delete(tmp); } }
    }
    public static async Task<bool> IsValidAsync(AndroidRelease release, string path, CancellationToken ct) {
        Validate(release);
        // Comparing length first avoids hashing a file that cannot match.
        if (!File.Exists(path) || new FileInfo(path).Length != release.SizeBytes) { return false; }
        await using var file = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(file, ct).ConfigureAwait(false);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(release.Sha256));
    }
}
