// Stand-in for JalmeTor Home: device authorization with a confirm page, tokens, the TeldeNor
// sender profile, device cards and cloud folder, and the Android release feed of the APK files it serves.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalmeTor.StandIn;

internal sealed partial class HomeStandIn(string apkDirectory, TimeSpan accessLifetime)
{
    private const string Origin = "https://" + StandIn.HomeHost + "/";
    private const string Cloud = "/api/v1/cloud-storage/", App = Cloud + "teldenor/";
    private static readonly JsonSerializerOptions Snake = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30), CodeLifetime = TimeSpan.FromMinutes(10);
    private readonly Lock gate = new();
    private readonly Dictionary<string, Authorization> authorizations = [];
    private readonly Dictionary<string, Account> accounts = new(StringComparer.CurrentCultureIgnoreCase);
    private readonly Dictionary<string, Session> byAccess = [], byRefresh = [];

    private sealed class Authorization(string deviceCode, string userCode, string challenge, DateTimeOffset expires)
    {
        public string DeviceCode { get; } = deviceCode;
        public string UserCode { get; } = userCode;
        public string Challenge { get; } = challenge;
        public DateTimeOffset Expires { get; } = expires;
        public Account? Confirmed { get; set; }
    }
    private sealed class Account(string name)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; } = name;
        public string SenderName { get; set; } = "";
        public List<Card> Cards { get; set; } = [];
        public bool Folder { get; set; }
    }
    private sealed record Session(Account Account, string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, DateTimeOffset RefreshExpiresAt);
    private sealed record Card(string Id, string Name, DateTimeOffset LastConnectedAt, DateTimeOffset? NameChangedAt);
    private sealed record Begin(string? ClientId, string? DeviceName, string? Platform, string[]? Scopes, string? CodeChallenge, string? CodeChallengeMethod);
    private sealed record Poll(string? DeviceCode, string? CodeVerifier);
    private sealed record Refresh(string? RefreshToken);
    private sealed record Sender(string? SenderName);
    private sealed record Connections(Card[]? Cards);

    public void Map(WebApplication app)
    {
        app.MapPost(Cloud + "device-authorizations", (Delegate)BeginAsync);
        app.MapPost(Cloud + "device-authorizations/token", (Delegate)TokenAsync);
        app.MapGet("/cloud/devices/activate", (string? user_code) => Results.Content(ConfirmPage(user_code ?? "", ""), "text/html; charset=utf-8"));
        app.MapPost("/cloud/devices/activate", (Delegate)ConfirmAsync);
        app.MapPost("/api/v1/auth/refresh", (Delegate)RefreshAsync);
        app.MapPost("/api/v1/auth/logout", (HttpContext context) => Authorized(context, session =>
        {
            lock (gate) { byAccess.Remove(session.AccessToken); byRefresh.Remove(session.RefreshToken); }
            return Json(new { });
        }));
        app.MapGet(App + "me", (HttpContext context) => Authorized(context, session => Json(new { AccountId = session.Account.Id })));
        app.MapGet(App + "profile", (HttpContext context) => Authorized(context, session => Profile(session.Account)));
        app.MapPut(App + "profile", async (HttpContext context) =>
        {
            var body = await Read<Sender>(context);
            return Authorized(context, session =>
            {
                string name = (body?.SenderName ?? "").Trim();
                if (name.Length > 38 || name.Any(char.IsControl)) return Error(HttpStatusCode.UnprocessableEntity, "sender_name_invalid");
                lock (gate) session.Account.SenderName = name;
                return Profile(session.Account);
            });
        });
        app.MapPost(App + "connections", async (HttpContext context) =>
        {
            var body = await Read<Connections>(context);
            return Authorized(context, session => body?.Cards is null ? Error(HttpStatusCode.UnprocessableEntity, "cards_required")
                : Json(new { Cards = Merge(session.Account, body.Cards) }));
        });
        app.MapPost(App + "folder", (HttpContext context) => Authorized(context, session =>
        {
            lock (gate) session.Account.Folder = true;
            return Json(new { Folder = "TeldeNor" });
        }));
        app.MapGet("/downloads/teldenor/android/latest.json", LatestRelease);
        app.MapGet("/downloads/teldenor/android/{file}", (string file) =>
            ApkName().IsMatch(file) && File.Exists(Path.Combine(apkDirectory, file))
                ? Results.File(Path.GetFullPath(Path.Combine(apkDirectory, file)), "application/vnd.android.package-archive")
                : Results.NotFound());
    }

    private async Task<IResult> BeginAsync(HttpContext context)
    {
        var body = await Read<Begin>(context);
        if (body is not { Platform: "windows" or "android", DeviceName.Length: > 0, CodeChallengeMethod: "S256", CodeChallenge.Length: 43 }
            || body.ClientId != "jalmetor.teldenor." + body.Platform)
            return Error(HttpStatusCode.BadRequest, "invalid_request");
        if (body.Scopes is not ["teldenor.sync"]) return Error(HttpStatusCode.BadRequest, "cloud_device_scopes_invalid");
        const string letters = "BCDFGHJKLMNPQRSTVWXZ";
        string userCode = RandomNumberGenerator.GetString(letters, 4) + "-" + RandomNumberGenerator.GetString(letters, 4);
        var authorization = new Authorization(Token(), userCode, body.CodeChallenge, DateTimeOffset.UtcNow + CodeLifetime);
        lock (gate) authorizations[authorization.DeviceCode] = authorization;
        return Json(new
        {
            authorization.DeviceCode, authorization.UserCode,
            VerificationUriComplete = Origin + "cloud/devices/activate?user_code=" + userCode,
            ExpiresIn = (int)CodeLifetime.TotalSeconds, Interval = 3
        });
    }

    private async Task<IResult> TokenAsync(HttpContext context)
    {
        var body = await Read<Poll>(context);
        lock (gate)
        {
            if (body?.DeviceCode is null || !authorizations.TryGetValue(body.DeviceCode, out var authorization))
                return Error(HttpStatusCode.BadRequest, "invalid_grant");
            if (authorization.Expires <= DateTimeOffset.UtcNow)
            {
                authorizations.Remove(authorization.DeviceCode);
                return Error(HttpStatusCode.BadRequest, "expired_token");
            }
            if (authorization.Confirmed is not { } account) return Error(HttpStatusCode.BadRequest, "authorization_pending");
            if (body.CodeVerifier is null || Web64(SHA256.HashData(Encoding.ASCII.GetBytes(body.CodeVerifier))) != authorization.Challenge)
                return Error(HttpStatusCode.BadRequest, "invalid_grant");
            authorizations.Remove(authorization.DeviceCode);
            return Tokens(account);
        }
    }

    private async Task<IResult> ConfirmAsync(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        string code = form["user_code"].ToString().Trim().ToUpperInvariant(), name = form["account"].ToString().Trim();
        if (name.Length is < 1 or > 38 || name.Any(char.IsControl))
            return Results.Content(ConfirmPage(code, "Укажите имя аккаунта до 38 символов."), "text/html; charset=utf-8", statusCode: 422);
        lock (gate)
        {
            var authorization = authorizations.Values.FirstOrDefault(item => item.UserCode == code && item.Expires > DateTimeOffset.UtcNow);
            if (authorization is null)
                return Results.Content(ConfirmPage(code, "Код не найден или истёк."), "text/html; charset=utf-8", statusCode: 404);
            if (!accounts.TryGetValue(name, out var account)) accounts[name] = account = new Account(name);
            authorization.Confirmed = account;
        }
        return Results.Content("<!doctype html><meta charset=utf-8><p>Устройство привязано. Вернитесь в TeldeNor.</p>", "text/html; charset=utf-8");
    }

    private static string ConfirmPage(string code, string error) =>
        "<!doctype html><meta charset=utf-8><title>JalmeTor Home</title><h1>Привязка TeldeNor</h1>" +
        (error.Length > 0 ? "<p>" + WebUtility.HtmlEncode(error) + "</p>" : "") +
        "<form method=post action=\"/cloud/devices/activate\"><label>Код <input name=user_code value=\"" +
        WebUtility.HtmlEncode(code) + "\"></label> <label>Аккаунт <input name=account></label> <button>Подтвердить</button></form>";

    private async Task<IResult> RefreshAsync(HttpContext context)
    {
        var body = await Read<Refresh>(context);
        lock (gate)
        {
            if (body?.RefreshToken is null || !byRefresh.Remove(body.RefreshToken, out var session) || session.RefreshExpiresAt <= DateTimeOffset.UtcNow)
                return Error(HttpStatusCode.Unauthorized, "bad_refresh_token");
            byAccess.Remove(session.AccessToken);
            return Tokens(session.Account);
        }
    }

    private IResult Tokens(Account account)
    {
        var now = DateTimeOffset.UtcNow;
        var session = new Session(account, Token(), Token(), now + accessLifetime, now + RefreshLifetime);
        byAccess[session.AccessToken] = session;
        byRefresh[session.RefreshToken] = session;
        return Json(new { session.AccessToken, session.RefreshToken, session.ExpiresAt, session.RefreshExpiresAt, Scopes = new[] { "teldenor.sync" } });
    }

    private IResult Authorized(HttpContext context, Func<Session, IResult> action)
    {
        string header = context.Request.Headers.Authorization.ToString();
        Session? session;
        lock (gate)
            session = header.StartsWith("Bearer ", StringComparison.Ordinal) && byAccess.TryGetValue(header[7..], out var found)
                && found.ExpiresAt > DateTimeOffset.UtcNow ? found : null;
        return session is null ? Error(HttpStatusCode.Unauthorized, "invalid_token") : action(session);
    }

    private IResult Profile(Account account)
    {
        lock (gate) return Json(new { account.SenderName, SuggestedName = account.Name });
    }

    // Newest name and latest connection win; the 24 most recent cards stay.
    private Card[] Merge(Account account, Card[] cards)
    {
        lock (gate)
        {
            var merged = account.Cards.ToDictionary(card => card.Id);
            foreach (var card in cards)
            {
                if (card is not { Id.Length: 9, Name.Length: > 0 and <= 60 } || card.Id[0] == '0' || !card.Id.All(char.IsAsciiDigit)) continue;
                if (!merged.TryGetValue(card.Id, out var old)) { merged[card.Id] = card; continue; }
                bool newerName = card.NameChangedAt > old.NameChangedAt || (card.NameChangedAt is not null && old.NameChangedAt is null);
                merged[card.Id] = new(card.Id, newerName ? card.Name : old.Name,
                    card.LastConnectedAt > old.LastConnectedAt ? card.LastConnectedAt : old.LastConnectedAt,
                    newerName ? card.NameChangedAt : old.NameChangedAt);
            }
            account.Cards = merged.Values.OrderByDescending(card => card.LastConnectedAt).Take(24).ToList();
            return account.Cards.ToArray();
        }
    }

    private IResult LatestRelease()
    {
        var newest = (Directory.Exists(apkDirectory) ? Directory.GetFiles(apkDirectory) : [])
            .Select(path => (Path: path, Match: ApkName().Match(Path.GetFileName(path))))
            .Where(item => item.Match.Success && Version.TryParse(item.Match.Groups[1].Value, out _))
            .OrderByDescending(item => Version.Parse(item.Match.Groups[1].Value)).FirstOrDefault();
        if (newest.Path is null) return Results.NotFound();
        var version = Version.Parse(newest.Match.Groups[1].Value);
        using var file = File.OpenRead(newest.Path);
        return Results.Json(new
        {
            SchemaVersion = 1, PackageId = "ru.jalmetor.teldenor", VersionName = version.ToString(),
            VersionCode = version.Major * 10_000 + version.Minor * 100 + Math.Max(0, version.Build),
            MinimumAndroidApi = 26, Url = Origin + "downloads/teldenor/android/" + Path.GetFileName(newest.Path),
            SizeBytes = file.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(file)), Notes = ""
        });
    }

    [GeneratedRegex(@"\ANRDesk-([0-9]+(?:\.[0-9]+){1,3})\.apk\z")]
    private static partial Regex ApkName();

    private static async Task<T?> Read<T>(HttpContext context)
    {
        try { return await context.Request.ReadFromJsonAsync<T>(Snake); }
        catch (Exception error) when (error is JsonException or InvalidOperationException) { return default; }
    }

    private static IResult Json(object value) => Results.Json(value, Snake);
    private static IResult Error(HttpStatusCode status, string code) => Results.Json(new { Detail = code }, Snake, statusCode: (int)status);
    private static string Token() => Web64(RandomNumberGenerator.GetBytes(32));
    private static string Web64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
