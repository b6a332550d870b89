/*
 * Client helpers for a relay service: they check nine-digit device IDs and credentials, ask which
 * devices are online, register a device, open a WebSocket for a role and device, and read one
 * binary header frame from it. Every request URI passes through HttpUri, which enforces HTTPS
 * except for loopback HTTP. Presence and registration share one HttpClient.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;

namespace TeldeNor.Core;

public static class Relay
{
    public static readonly Uri Production = new("https://relay.example/teldenor/");

    public static string DeviceId(string value)
    {
        // Spaces are removed first, so an ID shown by FormatId, such as "123 456 789", reads back
        // as "123456789". A leading zero is rejected.
        var id = string.Concat(value.Where(character => character != ' '));
        if (id.Length != 9 || id[0] == '0' || !id.All(char.IsAsciiDigit))
            throw new FormatException("Введите девятизначный ID компьютера.");
        return id;
    }

    /// <summary>
    /// The insert at index 6 runs first so that index 3 still points into the unchanged prefix:
    /// "123456789" becomes "123456 789", then "123 456 789".
    /// </summary>
    public static string FormatId(string id) => id.Insert(6, " ").Insert(3, " ");
    public static bool IsCode(string value) => value.Length == 4 && value.All(char.IsAsciiDigit);

    public const int MaximumPasswordLength = 128;

    public static void ValidateCredential(string value)
    {
        // A value passes if it is a four-digit code or is 16 to 128 characters long. For example,
        // "12345" is neither and throws, and "1234" passes as a code.
        if (!IsCode(value) && (value.Length < 16 || value.Length > MaximumPasswordLength))
            throw new FormatException("Введите четыре цифры или пароль от 16 символов.");
    }

    public static async Task<IReadOnlySet<string>> PresenceAsync(Uri endpoint, IReadOnlyList<string> ids, CancellationToken ct)
    {
        // Only the first 24 IDs are sent. A null JSON body becomes an empty set, and lookups use
        // ordinal comparison.
        using var response = await Http.PostAsJsonAsync(HttpUri(endpoint, "status"), ids.Take(24).ToArray(), ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<string[]>(ct).ConfigureAwait(false) ?? [])
            .ToHashSet(StringComparer.Ordinal);
    }

    public static async Task<string> RegisterAsync(Uri endpoint, string key, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, HttpUri(endpoint, "devices"));
        request.Headers.Add("X-TeldeNor-Device-Key", key);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new IOException("Сервер JalmeTor не выдал ID.");
        var registration = await response.Content.ReadFromJsonAsync<Registration>(ct).ConfigureAwait(false);
        // The returned ID is checked with DeviceId. A missing ID becomes an empty string, which
        // throws FormatException.
        return DeviceId(registration?.Id ?? "");
    }

    public static async Task<ClientWebSocket> ConnectAsync(
        Uri endpoint,
        string role,
        string id,
        string? key,
        string? fingerprint,
        CancellationToken ct,
        string? sender = null,
        bool acceptSender = false)
    {
        // DeviceId validates the ID before it is put into the path, so the last segment is always
        // nine digits.
        var http = HttpUri(endpoint, role + "/" + DeviceId(id));
        // The scheme is mapped https→wss and http→ws, and the port of the HTTP URI is kept.
        var websocketUri = new UriBuilder(http)
        {
            Scheme = http.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Port = http.Port
        }.Uri;
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        if (key is not null) socket.Options.SetRequestHeader("X-TeldeNor-Device-Key", key);
        if (fingerprint is not null) socket.Options.SetRequestHeader("X-TeldeNor-Fingerprint", fingerprint);
        var senderLabel = SenderIdentity.OptionalLabel(sender);
        if (senderLabel is not null)
            socket.Options.SetRequestHeader("X-TeldeNor-Sender",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(senderLabel)));
        if (acceptSender) socket.Options.SetRequestHeader("X-TeldeNor-Accept-Sender", "1");
        try
        {
            await socket.ConnectAsync(websocketUri, ct).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            // A socket that failed to connect is disposed before the exception is rethrown, so the
            // caller owns a socket only when the call returns.
            socket.Dispose();
            throw;
        }
    }

    public static async Task<byte[]> ReadHeaderAsync(ClientWebSocket socket, CancellationToken ct, int maximumBytes = 33)
    {
        var buffer = new byte[maximumBytes];
        var result = await socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
        // A frame larger than the buffer arrives with EndOfMessage false and is rejected. Empty
        // frames and text frames are rejected too.
        if (!result.EndOfMessage || result.Count == 0 || result.MessageType != WebSocketMessageType.Binary)
            throw new IOException("Некорректный ответ реле JalmeTor.");
        return buffer[..result.Count];
    }

    internal static Uri HttpUri(Uri endpoint, string path)
    {
        // The trailing '/' matters because new Uri(endpoint, path) replaces the last segment
        // otherwise. For example, ".../teldenor/" plus "status" gives ".../teldenor/status".
        if (!endpoint.IsAbsoluteUri || endpoint.UserInfo.Length != 0 || endpoint.Query.Length != 0 ||
            endpoint.Fragment.Length != 0 || !endpoint.AbsolutePath.EndsWith('/') ||
            (endpoint.Scheme != Uri.UriSchemeHttps &&
             !(endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback)))
            throw new ArgumentException("Реле требует HTTPS. HTTP доступен для локального стенда.", nameof(endpoint));
        return new Uri(endpoint, path);
    }

    /// <summary>
    /// Redirects are not followed, and the 12-second timeout applies to PresenceAsync and
    /// RegisterAsync.
    /// </summary>
    internal static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };
    private sealed record Registration(string Id);
}
