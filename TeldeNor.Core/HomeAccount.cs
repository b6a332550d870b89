/*
 * Keeps this device linked to a Home account. At construction it restores a session that the
 * protect callback decrypts from disk. It pairs through a code the user approves in the browser,
 * refreshes tokens on demand, and switches the active DeviceHistory between the guest history and
 * a per-account one. Every public operation goes through RunAsync, which allows one operation at a
 * time, turns failures into Status text and raises Changed. Session and profile files live under
 * the profile's home folder and are replaced through a temporary file and a move.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace TeldeNor.Core;

/// <summary>One Home Cloud link over the guest history; relink selects the linked account's history.</summary>
public sealed class HomeAccount : IDisposable
{
    private readonly HomeClient client;
    private readonly string platform, deviceName, root, vault, firstAccountPath;
    /// <summary>
    /// Called with true to encrypt bytes before Save writes them, and with false to decrypt what
    /// the constructor reads back from the vault.
    /// </summary>
    private readonly Func<byte[], bool, byte[]> protect;
    private readonly DeviceHistory guest;
    /// <summary>
    /// The history currently shown. It is the guest history while unlinked and a per-account
    /// history after linking; ClearSession puts the guest history back.
    /// </summary>
    private DeviceHistory history;
    private Session session;
    /// <summary>
    /// Non-null only while RunAsync is running an action, which makes Busy true and turns away
    /// other operations. CancelPairing and Dispose cancel it.
    /// </summary>
    private CancellationTokenSource operation;
    private bool disposed;

    public event Action<bool> Changed;
    public bool Linked => session != null;
    public bool Busy => operation != null;
    public bool Pairing { get; private set; }
    public HomeAuthorization Pending { get; private set; }
    public DeviceHistory History => history;
    /// <summary>
    /// The name comes from the account profile when linked and from the local guest name otherwise;
    /// the device name is always the local one.
    /// </summary>
    public SenderIdentity Identity => new(Linked ? accountSender.SenderName : sender.GuestName, sender.DeviceName);
    public string SuggestedName => Linked ? accountSender.SuggestedName : "";
    public string Status { get; private set; } = "";
    private SenderPreferences sender = new("", "");
    private HomeSenderProfile accountSender = new("", "");
    public string SenderStatus { get; private set; } = "";

    public HomeAccount(string profileDirectory, DeviceHistory guest, string platform,
        string deviceName, Func<byte[], bool, byte[]> protect, HomeClient client = null)
    {
        this.client = client ?? new(null);
        this.guest = history = guest;
        this.platform = platform;
        this.protect = protect;
        root = Path.Combine(profileDirectory, "home");
        vault = Path.Combine(root, "session.dat");
        firstAccountPath = Path.Combine(root, "first-account");
        // The limit applies before the prefix is added, so a 150-character name keeps its first
        // 110 characters.
        this.deviceName = "TeldeNor · " + (deviceName.Length > 110 ? deviceName[..110] : deviceName);
        sender = ReadProfile("sender.json", sender);
        try
        {
            if (!File.Exists(vault)) return;
            // An oversized vault is treated like a damaged one: the catch below drops the session
            // and asks the user to relink.
            if (new FileInfo(vault).Length > 16000) throw new IOException();
            var data = protect(File.ReadAllBytes(vault), false);
            // The decrypted JSON is wiped even when deserialization throws.
            try { session = JsonSerializer.Deserialize<Session>(data); }
            finally { CryptographicOperations.ZeroMemory(data); }
            if (session == null) return;
            // An empty account or an expired refresh token takes the same reset path, but the
            // vault file is left in place.
            if (session.Account == Guid.Empty || session.Tokens.RefreshExpiresAt <= DateTimeOffset.UtcNow)
                throw new IOException();
            history = SelectHistory(session.Account);
            LoadAccountSender(session.Account);
            Status = "Аккаунт привязан";
        }
        catch (Exception) { session = null; Status = "Привяжите аккаунт заново."; }
    }

    public Task LinkAsync(Action<Uri> openBrowser) => RunAsync(async ct =>
    {
        if (Linked) return;
        Pairing = true;
        Notify("Запрашиваем код привязки…");
        Pending = await client.BeginAsync(platform, deviceName + " · " + InstallationSuffix(), ct);
        Notify("Подтвердите привязку на сайте.");
        openBrowser(Pending.Page);
        var tokens = await client.WaitAsync(Pending, ct);
        var profile = await client.ProfileAsync(tokens.AccessToken, ct);
        var next = new Session(profile.AccountId, tokens);
        var nextHistory = SelectHistory(profile.AccountId);
        // The history is selected and the session saved before any field changes. If either step
        // throws, this object stays unlinked and RunAsync reports a failed link.
        Save(next);
        session = next;
        history = nextHistory;
        LoadAccountSender(profile.AccountId);
        Pending = null; Pairing = false;
        Notify("Аккаунт привязан", true);
        // This runs in the same operation, so a sync failure is reported as a sync error while the
        // new link is kept.
        await SynchronizeAsync(ct);
    });

    public Task SyncAsync() => !Linked || Busy ? Task.CompletedTask : RunAsync(SynchronizeAsync);

    public Task SaveSenderAsync(string name, string device) => RunAsync(async ct =>
    {
        try
        {
            var next = new SenderIdentity(SenderIdentity.Field(name), SenderIdentity.Field(device));
            if (Linked && next.Name != accountSender.SenderName)
            {
                // The server is called only when a linked user changes the account name; the
                // profile it returns becomes the account sender.
                var profile = await AuthorizedAsync((token, tokenCt) => client.SenderProfileAsync(token, next.Name, tokenCt), ct);
                StoreAccountSender(profile);
            }
            // Linked senders own their account names; the local guest name is kept unchanged.
            var profiles = new SenderPreferences(Linked ? sender.GuestName : next.Name, next.Device);
            Write(Path.Combine(root, "sender.json"), JsonSerializer.SerializeToUtf8Bytes(profiles));
            sender = profiles;
            SenderStatus = Linked ? "Профиль сохранён" : "Профиль сохранён на этом устройстве";
        }
        catch (FormatException failure) { SenderStatus = failure.Message; }
        catch (HomeApiException failure) when (failure.Status == HttpStatusCode.NotFound)
        {
            SenderStatus = "Синхронизация имени пока недоступна в Home.";
        }
        catch (Exception) when (!ct.IsCancellationRequested) { SenderStatus = "Не удалось сохранить профиль. Повторите попытку."; }
    });

    public Task OpenCloudAsync(Action<Uri> openBrowser) => RunAsync(async ct =>
    {
        // Make sure the folder exists before opening the cloud page.
        await AuthorizedAsync(async (token, tokenCt) =>
        {
            await client.PrepareFolderAsync(token, tokenCt);
            return true;
        }, ct);
        openBrowser(HomeClient.CloudPage);
        Notify("Папка TeldeNor доступна в JalmeTor Cloud.");
    });

    public Task UnlinkAsync() => RunAsync(async ct =>
    {
        if (!Linked) return;
        // The local session is cleared only after the server revokes it. A 401 here still ends up
        // clearing it in RunAsync.
        await AuthorizedAsync(async (token, tokenCt) => { await client.RevokeAsync(token, tokenCt); return true; }, ct);
        ClearSession("Аккаунт отключён.");
    });

    /// <summary>
    /// This only cancels while pairing is in progress; RunAsync then reports the cancellation and
    /// resets Pending.
    /// </summary>
    public void CancelPairing() { if (Pairing) operation?.Cancel(); }

    private async Task SynchronizeAsync(CancellationToken ct)
    {
        Notify("Синхронизируем устройства…");
        var cards = history.CloudCards();
        var merged = await AuthorizedAsync((token, tokenCt) => client.SyncAsync(token, cards, tokenCt), ct);
        // The local cards are sent and the server's merged set is applied. The flag from
        // MergeCloud tells listeners whether device lists must be refreshed.
        var changed = history.MergeCloud(merged);
        try
        {
            // Missing profile endpoint must not hide the devices already synchronized.
            StoreAccountSender(await AuthorizedAsync(
                (token, tokenCt) => client.SenderProfileAsync(token, null, tokenCt), ct));
        }
        catch (HomeApiException failure) when (failure.Status == HttpStatusCode.NotFound) { }
        Notify("Устройства синхронизированы.", changed);
    }

    /// <summary>
    /// Example: if the access token expires in 20 seconds, the first call is skipped and the token
    /// is refreshed. If it expires in 5 minutes, the call runs, and a 401 falls through to a single
    /// refresh and retry. A second 401 propagates, and RunAsync clears the session.
    /// </summary>
    private async Task<T> AuthorizedAsync<T>(Func<string, CancellationToken, Task<T>> call, CancellationToken ct)
    {
        var current = session ?? throw new InvalidOperationException("Сначала привяжите аккаунт.");
        if (current.Tokens.RefreshExpiresAt <= DateTimeOffset.UtcNow)
            throw new HomeApiException(HttpStatusCode.Unauthorized, "bad_refresh_token");
        if (current.Tokens.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30))
        {
            try { return await call(current.Tokens.AccessToken, ct); }
            catch (HomeApiException failure) when (failure.Status == HttpStatusCode.Unauthorized) { }
        }
        var refreshed = await client.RefreshAsync(current.Tokens.RefreshToken, ct);
        // The refreshed session is saved before it replaces the in-memory one, keeping the same
        // account.
        var next = current with { Tokens = refreshed };
        Save(next);
        session = next;
        return await call(refreshed.AccessToken, ct);
    }

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // Calls made while busy or after Dispose return at once without running the action.
        if (operation != null || disposed) return;
        using var work = new CancellationTokenSource();
        operation = work;
        // Raised before the action runs so listeners can show Busy.
        Changed?.Invoke(false);
        try { await action(work.Token); }
        catch (OperationCanceledException) when (work.IsCancellationRequested) { if (!disposed) Notify("Привязка отменена."); }
        catch (HomeApiException failure) when (Linked && failure.Status == HttpStatusCode.Unauthorized)
        {
            // The server may have rejected a refresh while this process owns a valid session.
            try { ClearSession("Сессия Home истекла. Привяжите аккаунт заново."); }
            catch (IOException) { Notify("Не удалось очистить сохранённую привязку."); }
        }
        catch (HomeApiException failure)
        {
            // Known server codes map to setup hints; any other code gets a retry message.
            var message = failure.Code is "cloud_device_scopes_invalid" or "http_404"
                ? "На сервере Home ещё не включена привязка TeldeNor."
                : failure.Code is "cloud_storage_not_provisioned" or "cloud_storage_module_not_enabled"
                    ? "Подключите JalmeTor Cloud в аккаунте Home."
                    : failure.Code is "cloud_storage_read_only" or "cloud_storage_subscription_required"
                        ? "В JalmeTor Cloud сейчас доступен только просмотр."
                        : "Home не смог выполнить операцию. Попробуйте ещё раз.";
            Notify(message);
        }
        catch (TimeoutException) { Notify("Срок кода истёк. Запросите новый."); }
        catch (Exception) { Notify(Linked ? "Не удалось синхронизироваться с Home." : "Не удалось привязать аккаунт."); }
        finally
        {
            // Pairing state is reset whatever the outcome; operation is cleared before the using
            // block disposes the token source.
            Pairing = false; Pending = null; operation = null;
            if (!disposed) Changed?.Invoke(false);
        }
    }

    /// <summary>
    /// Each account has its own folder under home/devices. The first account ever linked gets a
    /// copy of the guest history, and only while its own history is empty. Example: linking account
    /// A copies the guest cards and covers. Linking account B later copies nothing because the
    /// claim file names A.
    /// </summary>
    private DeviceHistory SelectHistory(Guid account)
    {
        Directory.CreateDirectory(root);
        var next = new DeviceHistory(Path.Combine(root, "devices", account.ToString("N")));
        // Preserve a pre-link history exactly once, for the first linked account.
        if (!File.Exists(firstAccountPath))
        {
            // CreateNew throws if the claim file appeared in the meantime; the caller reports that
            // as a failure.
            using var claim = new FileStream(firstAccountPath, FileMode.CreateNew, FileAccess.Write);
            using var writer = new StreamWriter(claim);
            writer.Write(account.ToString("N"));
        }
        if (next.Saved.Count == 0 && File.ReadAllText(firstAccountPath) == account.ToString("N"))
        {
            next.MergeCloud(guest.CloudCards());
            foreach (var saved in guest.Saved)
            {
                var source = guest.Cover(saved.Id);
                // Covers larger than 524288 bytes are skipped rather than copied.
                if (File.Exists(source) && new FileInfo(source).Length <= 524288)
                    next.SetCover(saved.Id, File.ReadAllBytes(source), saved.CustomCover);
            }
        }
        return next;
    }

    /// <summary>
    /// Returns the first 8 hex characters of a stored GUID. A missing or unparsable file is
    /// replaced with a new GUID.
    /// </summary>
    private string InstallationSuffix()
    {
        // Locally generated, non-secret value lets multiple installations coexist in one account.
        var file = Path.Combine(root, "installation");
        Directory.CreateDirectory(root);
        if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file), out var existing))
            return existing.ToString("N")[..8];
        var created = Guid.NewGuid().ToString("N");
        Write(file, System.Text.Encoding.ASCII.GetBytes(created));
        return created[..8];
    }
    private void Save(Session session)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(session);
        // The plaintext JSON is wiped even when encryption or the write fails.
        try { Write(vault, protect(plaintext, true)); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }
    private void ClearSession(string message)
    {
        // The vault is removed before memory is reset, so a failed delete leaves the session in
        // place.
        File.Delete(vault);
        session = null; history = guest;
        accountSender = new("", "");
        SenderStatus = "";
        Notify(message, true);
    }
    private void LoadAccountSender(Guid account)
    {
        accountSender = ReadProfile(AccountSenderFile(account), new HomeSenderProfile("", ""));
        SenderStatus = "";
    }
    private void StoreAccountSender(HomeSenderProfile profile)
    {
        // Does nothing when unlinked or when the profile equals the current one by record
        // equality. The file is rewritten only when SenderName changes, and SuggestedName is kept
        // only in memory.
        if (session is not { } current || profile == accountSender) return;
        if (profile.SenderName != accountSender.SenderName)
            Write(Path.Combine(root, AccountSenderFile(current.Account)), JsonSerializer.SerializeToUtf8Bytes(
                profile with { SuggestedName = "" }));
        accountSender = profile;
    }
    private static string AccountSenderFile(Guid account) => "sender-" + account.ToString("N") + ".json";
    private T ReadProfile<T>(string fileName, T fallback) where T : class
    {
        try
        {
            var file = new FileInfo(Path.Combine(root, fileName));
            // A missing or oversized file, an IO or JSON error, or a null result all return the
            // fallback.
            return !file.Exists || file.Length > 4096
                ? fallback
                : JsonSerializer.Deserialize<T>(File.ReadAllBytes(file.FullName)) ?? fallback;
        }
        catch (IOException) { return fallback; }
        catch (JsonException) { return fallback; }
    }
    private static void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temporary file sits beside the target so the move can replace it. If the write or
        // move fails, the finally block deletes the leftover file.
        try { File.WriteAllBytes(temporary, data); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private void Notify(string message, bool updateDevices = false)
    {
        // After Dispose no status changes or Changed events are raised.
        if (disposed) return;
        Status = message;
        Changed?.Invoke(updateDevices);
    }
    public void Dispose()
    {
        // Setting the flag first keeps the cancelled operation from reporting back through Notify
        // or Changed.
        disposed = true;
        operation?.Cancel();
    }

    /// <summary>
    /// This is the JSON shape stored in the vault.
    /// </summary>
    private sealed record Session(Guid Account, HomeTokens Tokens);
    private sealed record SenderPreferences(string GuestName, string DeviceName);
}

/// <summary>
/// Returned by BeginAsync and passed back to WaitAsync; this class reads only Page, to open the
/// browser.
/// </summary>
public sealed record HomeAuthorization(
    Uri Page, string Code, string DeviceCode, string Verifier, int Interval, DateTimeOffset EndsAt);
