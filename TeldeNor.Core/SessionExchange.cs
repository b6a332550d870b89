/*
 * Runs a message channel over a caller-supplied send delegate, where each message is a byte array
 * whose first byte is a Kind and incoming arrays are passed to ReceiveAsync. A Probe/Ready
 * handshake turns the channel on, and each side then sends one feature byte that gates chat, guest
 * labels, audio, file requests, monitors and clipboard images. A file moves as a JSON Offer, then
 * Accept or Reject, then Chunk messages tagged with the transfer Guid, then a Finish carrying a
 * SHA-256 digest, answered by Saved or Reject. At most one outgoing and one incoming transfer
 * exist at a time; both live in fields guarded by the state lock, and Dispose ends both.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace TeldeNor.Core;

/// <summary>
/// The send delegate receives whole framed messages. Lifetime is the token for any send that has no
/// per-transfer token. The three flags fix for the object's life what this side allows and accepts.
/// </summary>
public sealed class SessionExchange(
    Func<byte[], CancellationToken, ValueTask> send,
    CancellationToken lifetime,
    bool allowTransfers = true,
    bool allowMonitors = false,
    bool receiveClipboardImages = false) : IDisposable
{
    /// <summary>
    /// Checked only on incoming offers; an offer above it is dropped without any reply.
    /// </summary>
    public const long MaximumFileSize = 100 * 1024 * 1024;
    /// <summary>
    /// Incoming clipboard-image offers above this size, or below 24 bytes, are answered with
    /// Reject.
    /// </summary>
    public const int MaximumClipboardImageBytes = 12 * 1024 * 1024;
    public const int MaximumClipboardImagePixels = 16_777_216;
    /// <summary>
    /// Sets the read buffer size for outgoing files and the data limit of an incoming Chunk. With 1
    /// kind byte and a 16-byte Guid, a chunk message is at most 8017 bytes.
    /// </summary>
    private const int ChunkSize = 8000;
    /// <summary>
    /// Guards incoming and outgoing, which change both from caller methods and from the receive
    /// path.
    /// </summary>
    private readonly Lock state = new();
    private Func<byte[], CancellationToken, ValueTask> send = send;
    private CancellationToken lifetime = lifetime;
    private readonly bool allowTransfers = allowTransfers;
    private readonly bool allowMonitors = allowMonitors;
    private readonly bool receiveClipboardImages = receiveClipboardImages;
    /// <summary>
    /// Holds the single incoming transfer from an accepted offer until Finish, Cancel, rejection or
    /// Dispose; it is null when there is none.
    /// </summary>
    private Incoming? incoming;
    /// <summary>
    /// Claimed with CompareExchange in SendFileAsync, so a second concurrent send throws; it is
    /// cleared only if it still holds the same transfer.
    /// </summary>
    private Outgoing? outgoing;
    /// <summary>
    /// Stays 0 until the first Probe or Ready, then EnableAsync sets it to 1 once.
    /// </summary>
    private int supported;
    private int disposed;

    /// <summary>
    /// True after the handshake, before Dispose and while lifetime is live; every capability
    /// property combines this with a remote feature bit.
    /// </summary>
    private bool Connected => Volatile.Read(ref supported) == 1 &&
        Volatile.Read(ref disposed) == 0 && !lifetime.IsCancellationRequested;

    /// <summary>
    /// Gates file transfers and clipboard text, and is the test CheckAvailable applies.
    /// </summary>
    public bool Available => allowTransfers && Connected;

    // Where files received for the clipboard go, and the S3Drive folder shared with TeldeNor.
    public string ReceivedFileDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TeldeNor", "Входящие из буфера");
    public string S3DriveDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "S3Drive", "TeldeNor", "Общие файлы");

    /// <summary>
    /// Raised once, at the first Probe or Ready, and only when transfers are allowed.
    /// </summary>
    public event Action? Ready;
    /// <summary>
    /// Must have a subscriber when an offer arrives, or the offer is rejected; the handler answers
    /// through RespondToFileAsync with the offer's Id.
    /// </summary>
    public event Action<OfferedFile>? FileOffered;

    /// <summary>
    /// Receives the final destination path after the digest matched and the part file was moved
    /// into place.
    /// </summary>
    public event Action<string>? FileSaved;

    /// <summary>
    /// Raised by Percent only when the integer percentage changes.
    /// </summary>
    public event Action<string>? Progress;
    public event Action<string>? ClipboardOffered;
    public event Action? ClipboardRequested;

    /// <summary>
    /// Skips CheckAvailable because the handshake has not happened yet; the peer answers Ready, and
    /// both sides then enable.
    /// </summary>
    public ValueTask ProbeAsync() => send([(byte)Kind.Probe], lifetime);

    public ValueTask RequestClipboardAsync() => SendAsync(Kind.TextRequest, []);

    public ValueTask SendClipboardAsync(string text)
    {
        byte[] payload = Encoding.UTF8.GetBytes(text);
        // Limits the UTF-8 payload to 1–8191 bytes, so the whole message stays within the
        // receiver's 8192-byte limit. For example, 4100 two-byte Cyrillic characters give 8200
        // bytes and throw.
        if (payload.Length is < 1 or > 8 * 1024 - 1)
        {
            throw new FormatException("В буфере должен быть текст размером до 8 КБ.");
        }
        return SendAsync(Kind.Text, payload);
    }

    /// <summary>
    /// Offers the file, waits for acceptance, streams chunks while hashing them, sends the digest
    /// and waits for the receiver's Saved. TransferChanged reports each phase.
    /// </summary>
    public async Task SendFileAsync(
        string name,
        Stream input,
        long length,
        CancellationToken cancellationToken = default,
        bool toClipboard = false,
        bool clipboardImage = false)
    {
        CheckAvailable();
        var offer = new OfferedFile(Guid.NewGuid(), name, length, toClipboard, clipboardImage);
        Outgoing transfer = new(offer.Id);
        // The linked token ends waits and reads when the caller cancels, the peer sends Cancel
        // (transfer.Cancel) or the session lifetime ends.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            [cancellationToken, transfer.Cancel.Token, lifetime]);
        // A second transfer throws here; the using above disposes the linked source as it leaves.
        if (Interlocked.CompareExchange(ref this.outgoing, transfer, null) is not null)
            throw new InvalidOperationException("Другая передача файла ещё не завершена.");
        // False marks the transfer as outgoing in the snapshot.
        SessionTransfer current = new(offer, false, DateTimeOffset.UtcNow, TransferPhase.Opening, 0);
        long sent = 0;
        try
        {
            TransferChanged?.Invoke(current);
            await SendAsync(Kind.Offer, JsonSerializer.SerializeToUtf8Bytes(offer)).ConfigureAwait(false);
            // Completes with false on a Reject or on Dispose, and throws
            // OperationCanceledException if the linked token fires first.
            bool accepted = await transfer.Accepted.Task.WaitAsync(linked.Token).ConfigureAwait(false);
            if (!accepted)
            {
                TransferChanged?.Invoke(current with { Phase = TransferPhase.Rejected });
                return;
            }
            TransferChanged?.Invoke(current with { Phase = TransferPhase.Active });
            byte[] buffer = new byte[ChunkSize];
            // Previous starts at -1, so the first chunk always reports a percentage. The digest
            // covers exactly the bytes sent.
            int previous = -1; using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            while (true)
            {
                int read = await input.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
                if (read == 0) break;
                digest.AppendData(buffer, 0, read);
                // Each chunk is the transfer Guid followed by up to 8000 data bytes.
                await SendAsync(Kind.Chunk, PacketFor(offer.Id, buffer.AsSpan(0, read)), linked.Token).ConfigureAwait(false); sent += read;
                TransferChanged?.Invoke(current with { Phase = TransferPhase.Active, Bytes = sent });
                Percent(toClipboard ? "Файл буфера" : "Файл", sent, length, ref previous);
            }
            // A stream that ends before or after the declared length fails the transfer, because
            // the receiver checks the declared length.
            if (sent != length) throw new InvalidDataException("Файл изменился во время передачи.");
            // Finish carries no Guid: the kind byte plus the 32 hash bytes make 33, the length the
            // receiver requires. It calls send directly and skips CheckAvailable.
            await send([(byte)Kind.Finish, .. digest.GetCurrentHash()], linked.Token).ConfigureAwait(false);
            // True only from a Saved message. False comes from a Reject (digest or length
            // mismatch, overflow, or move failure) or from Dispose.
            if (!await transfer.Saved.Task.WaitAsync(linked.Token).ConfigureAwait(false))
                throw new InvalidDataException("Проверка целостности на получателе не пройдена.");
            TransferChanged?.Invoke(current with { Phase = TransferPhase.Saved, Bytes = sent });
            Progress?.Invoke(toClipboard
                ? clipboardImage ? "Картинка передана получателю." : $"«{offer.Name}» передан получателю."
                : $"«{offer.Name}» сохранён получателем.");
        }
        catch (OperationCanceledException)
        {
            // Reports the cancellation and, if the channel still works, tells the peer using
            // lifetime rather than the cancelled linked token. It then rethrows.
            TransferChanged?.Invoke(current with { Phase = TransferPhase.Cancelled, Bytes = sent });
            if (Available)
                await SendAsync(Kind.Cancel, PacketFor(offer.Id)).ConfigureAwait(false);
            throw;
        }
        catch (Exception failure)
        {
            // End of stream, directly or as the inner exception, and inner socket or IO errors
            // count as ConnectionLost. Anything else, including the integrity failure, counts as
            // Failed.
            TransferChanged?.Invoke(current with
            {
                Phase = failure is EndOfStreamException ||
                    failure.InnerException is EndOfStreamException or SocketException or IOException
                    ? TransferPhase.ConnectionLost
                    : TransferPhase.Failed,
                Bytes = sent
            });
            throw;
        }
        finally { Interlocked.CompareExchange(ref this.outgoing, null, transfer); transfer.Dispose(); }
    }

    /// <summary>
    /// A null destination rejects the offer. Otherwise the file is written to a part file beside
    /// the destination.
    /// </summary>
    public async Task RespondToFileAsync(Guid id, string? destination, bool placeOnClipboard = false)
    {
        CheckAvailable();
        lock (state)
        {
            // Ignores an unknown id and an offer already accepted, in which case nothing is sent.
            if (incoming is not { } received || received.Offer.Id != id || received.Stream is not null) return;
            if (destination is null)
            {
                incoming = null; received.Dispose();
                TransferChanged?.Invoke(received.Snapshot(TransferPhase.Rejected));
            }
            else
            {
                // For example, "D:\a.txt" gives "D:\a.txt.<32 hex digits>.teldenor-part".
                // CreateNew throws if that path exists; the exception leaves before any reply, and
                // the offer stays waiting.
                string part = destination + "." + id.ToString("N") + ".teldenor-part";
                var stream = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                received.Start(part, destination, stream); received.PlaceOnClipboard = placeOnClipboard;
                TransferChanged?.Invoke(received.Snapshot(TransferPhase.Active));
            }
        }
        // Sent after the lock is released.
        await SendAsync(destination is null ? Kind.Reject : Kind.Accept,
            PacketFor(id)).ConfigureAwait(false);
    }

    /// <summary>
    /// Ignores empty arrays. Kinds from Features up, including unknown higher values, are consumed
    /// by ProcessExtension, so the switch sees only the lower kinds.
    /// </summary>
    public async ValueTask ReceiveAsync(byte[] bytes)
    {
        if (bytes.Length == 0) return;
        var kind = (Kind)bytes[0];
        if (kind >= Kind.Features && ProcessExtension(kind, bytes))
        {
            return;
        }
        switch (kind)
        {
            case Kind.Probe:
                // Probe enables this side and answers Ready; Ready only enables. EnableAsync sends
                // Features once on either path.
                await EnableAsync().ConfigureAwait(false);
                await send([(byte)Kind.Ready], lifetime).ConfigureAwait(false);
                break;
            case Kind.Ready: await EnableAsync().ConfigureAwait(false); break;
            case Kind.Text:
                // Accepts at most 8192 bytes including the kind byte, the same bound the sender
                // enforces.
                if (Available && bytes.Length is > 1 and <= 8 * 1024
                    && Encoding.UTF8.GetString(bytes, 1, bytes.Length - 1) is { } text
                    && text.Length > 0)
                    ClipboardOffered?.Invoke(text);
                break;
            case Kind.TextRequest:
                if (Available) ClipboardRequested?.Invoke();
                break;
            case Kind.Offer:
                await ReceiveOfferAsync(bytes.AsMemory(1)).ConfigureAwait(false);
                break;
            case Kind.Accept:
            case Kind.Reject:
            {
                // 17 bytes are the kind byte plus the Guid; anything else is ignored.
                if (bytes.Length != 17) break;
                Guid id = new(bytes[1..]);
                lock (state)
                    if (outgoing?.Id == id)
                    {
                        // TrySetResult makes a repeated Accept or Reject harmless. A Reject also
                        // resolves Saved, so the wait at any stage ends.
                        outgoing.Accepted.TrySetResult(kind == Kind.Accept);
                        if (kind == Kind.Reject) outgoing.Saved.TrySetResult(false);
                    }
                break;
            }
            case Kind.Chunk:
            {
                // Accepts from 17 bytes (an empty chunk) up to 8017.
                if (bytes.Length is < 17 or > ChunkSize + 17) break;
                Guid id = new(bytes.AsSpan(1, 16));
                SessionTransfer? changed = null; bool failed = false;
                lock (state)
                {
                    // Drops chunks when nothing is accepted yet or when the Guid belongs to
                    // another transfer.
                    if (incoming?.Stream is not { } stream || id != incoming.Offer.Id) break;
                    byte[] data = bytes[17..];
                    // This equals Written + data.Length > Length, written without addition. With
                    // Length 10000, Written 8000 and 8000 new bytes, 8000 > 2000, so the chunk is
                    // refused and a Reject goes back.
                    if (incoming.Written > incoming.Offer.Length - data.Length) failed = true;
                    else
                    {
                        stream.Write(data); incoming.Digest.AppendData(data);
                        incoming.Written += data.Length;
                        // Progress and snapshots are skipped for offers marked Automatic.
                        if (!incoming.Offer.Automatic)
                        {
                            Percent("Файл", incoming.Written, incoming.Offer.Length, ref incoming.PreviousPercent);
                            changed = incoming.Snapshot(TransferPhase.Active);
                        }
                    }
                }
                if (failed) await SendAsync(Kind.Reject, PacketFor(id)).ConfigureAwait(false);
                if (changed is not null) TransferChanged?.Invoke(changed);
                break;
            }
            case Kind.Finish:
            {
                // The kind byte plus a 32-byte SHA-256 digest.
                if (bytes.Length != 33) break;
                OfferedFile offer; string? saved = null; bool rejected;
                SessionTransfer finished;
                lock (state)
                {
                    // Applies to whichever incoming transfer has an open stream; Finish carries no
                    // Guid.
                    if (incoming?.Stream is not { } stream) break;
                    // The receiver's clipboard choice is merged into the offer's own flag.
                    offer = incoming.Offer with { Clipboard = incoming.Offer.Clipboard || incoming.PlaceOnClipboard };
                    byte[] expected = incoming.Digest.GetCurrentHash();
                    rejected = incoming.Written != offer.Length
                        || !expected.AsSpan().SequenceEqual(bytes.AsSpan(1));
                    if (!rejected)
                    {
                        // Flushes to disk before the part file is moved over the destination.
                        stream.Flush(flushToDisk: true);
                        // An IO or access failure during the move turns into a rejection; the
                        // Dispose below then deletes the part file.
                        try { saved = incoming.Complete(); }
                        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { rejected = true; }
                    }
                    // Snapshot, dispose and clearing happen inside the lock, so a new offer can be
                    // accepted once the lock is released.
                    finished = incoming.Snapshot(rejected ? TransferPhase.Failed : TransferPhase.Saved);
                    incoming.Dispose();
                    incoming = null;
                }
                // Events are raised outside the lock.
                TransferChanged?.Invoke(finished);
                if (saved is not null)
                {
                    FileSaved?.Invoke(saved);
                    try
                    {
                        // Rechecks the moved file's size; a mismatch or an IO error is only
                        // reported through ClipboardFileSaved.
                        FileInfo file = new(saved);
                        if (file.Length != offer.Length)
                            throw new InvalidDataException("Получен файл неверного размера.");
                    }
                    catch (Exception failure) when (
                        failure is IOException or UnauthorizedAccessException or InvalidDataException)
                    {
                        ClipboardFileSaved?.Invoke(offer.ClipboardImage
                            ? $"Получена некорректная картинка: {failure.Message}"
                            : $"Получен некорректный файл буфера: {failure.Message}");
                    }
                    bool imageSet = false;
                    if (offer.ClipboardImage)
                    {
                        try
                        {
                            // Without a handler, or when it throws one of the listed exceptions,
                            // the image counts as not placed on the clipboard.
                            imageSet = ClipboardImageReceived is not null
                                && await ClipboardImageReceived(saved, offer.Id)
                                    .ConfigureAwait(false);
                        }
                        catch (Exception failure) when (failure is IOException
                            or UnauthorizedAccessException
                            or FormatException
                            or InvalidOperationException
                            or OperationCanceledException)
                        {
                            imageSet = false;
                        }
                    }
                    // Only a manual, non-image file marked for the clipboard is reported as added
                    // to it.
                    bool placeFileOnClipboard = offer is { Clipboard: true, ClipboardImage: false, Automatic: false };
                    // Images always get a result message. Other files get one only when placed on
                    // the clipboard or when nothing subscribes to ClipboardFileRequested.
                    if (offer.ClipboardImage)
                        ClipboardFileSaved?.Invoke(imageSet
                            ? "Картинка получена и добавлена в буфер."
                            : "Картинка получена, но не добавлена в буфер.");
                    else if (placeFileOnClipboard ||
                        ClipboardFileRequested is null)
                        ClipboardFileSaved?.Invoke(placeFileOnClipboard
                            ? $"Файл «{saved}» получен и добавлен в буфер."
                            : $"Файл буфера получен и сохранён: {saved}");
                }
                // The reply goes out only after all local handling, and the sender's wait on Saved
                // resolves from it.
                await SendAsync(rejected ? Kind.Reject : Kind.Saved, PacketFor(offer.Id)).ConfigureAwait(false);
                break;
            }
            case Kind.Saved:
                if (bytes.Length == 17)
                    lock (state) if (outgoing?.Id == new Guid(bytes[1..])) outgoing.Saved.TrySetResult(true);
                break;
            case Kind.Cancel:
            {
                if (bytes.Length != 17) break;
                SessionTransfer? cancelledTransfer = null; Guid cancelled = new(bytes[1..]);
                lock (state)
                {
                    // Cancelling the outgoing token makes SendFileAsync throw, report and answer.
                    // An incoming transfer is dropped and its part file deleted.
                    if (outgoing?.Id == cancelled) outgoing.Cancel.Cancel();
                    else if (incoming?.Offer.Id == cancelled)
                    {
                        Incoming received = incoming;
                        cancelledTransfer = received.Snapshot(TransferPhase.Cancelled);
                        incoming = null; received.Dispose();
                    }
                }
                if (cancelledTransfer is not null) TransferChanged?.Invoke(cancelledTransfer);
                break;
            }
        }
    }

    /// <summary>
    /// Bad JSON, an empty Id, an out-of-range Length or an unsafe name is dropped with no reply, so
    /// the sender keeps waiting until its token ends.
    /// </summary>
    private async Task ReceiveOfferAsync(ReadOnlyMemory<byte> data)
    {
        OfferedFile? offer;
        try { offer = JsonSerializer.Deserialize<OfferedFile>(data.Span); }
        catch (JsonException) { return; }
        if (offer is null || offer.Id == Guid.Empty || offer.Length is < 0 or > MaximumFileSize
            || !SafeName(offer.Name))
            return;
        // An image offer needs this side to accept images, the clipboard flag set and a size from
        // 24 bytes to the image limit; otherwise it is rejected.
        if (offer.ClipboardImage && (!receiveClipboardImages || !offer.Clipboard
            || offer.Length is < 24 or > MaximumClipboardImageBytes))
        {
            await send([(byte)Kind.Reject, .. PacketFor(offer.Id)], lifetime).ConfigureAwait(false);
            return;
        }
        // The handler is read once before the lock, so the check and the call below use the same
        // delegate.
        Action<OfferedFile>? offered = FileOffered;
        bool accepted;
        lock (state)
        {
            // Only one incoming transfer at a time; an offer arriving while another is pending or
            // active is rejected.
            accepted = allowTransfers && incoming is null && offered is not null;
            if (accepted)
            {
                incoming = new Incoming(offer);
                TransferChanged?.Invoke(incoming.Snapshot(TransferPhase.Waiting));
            }
        }
        if (accepted)
        {
            // Called outside the lock so the handler may call RespondToFileAsync.
            offered!(offer);
        }
        else
        {
            await send([(byte)Kind.Reject, .. PacketFor(offer.Id)], lifetime).ConfigureAwait(false);
        }
    }

    private async ValueTask EnableAsync()
    {
        // Only the first caller continues, so Ready and Features happen once per session.
        if (Interlocked.Exchange(ref supported, 1) != 0) return;
        if (allowTransfers) Ready?.Invoke();
        // FeatureFlags is evaluated now, so ClipboardImageReceived must be set before the
        // handshake for the image bit to be advertised.
        await send([(byte)Kind.Features, FeatureFlags], lifetime).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefixes the kind byte and uses the given token or else lifetime; throws while Available is
    /// false.
    /// </summary>
    private ValueTask SendAsync(Kind kind, byte[] data,
        CancellationToken? ct = null)
    {
        CheckAvailable();
        return send([(byte)kind, .. data], ct ?? lifetime);
    }

    private void CheckAvailable()
    {
        if (!Available)
        {
            throw new InvalidOperationException("Обмен доступен в сеансе управления с обновлённым TeldeNor.");
        }
    }

    /// <summary>
    /// Requires 1–150 characters, no trailing space or dot, and no control or &lt;&gt;:"/\|?*
    /// characters. The part before the first dot must not be a Windows device name. For example,
    /// "con.txt" and "LPT¹.log" fail, while "COM0.txt" passes because 0 is not among the allowed
    /// digits.
    /// </summary>
    private static bool SafeName(string name) =>
        name is { Length: > 0 and <= 150 }
        && name[^1] is not (' ' or '.')
        && !name.Any(character => char.IsControl(character) || "<>:\"/\\|?*".Contains(character))
        && name.Split('.')[0].TrimEnd().ToUpperInvariant() is not
            "CON" and not "PRN" and not "AUX" and not "NUL" and not "CONIN$" and not "CONOUT$"
        && !(name.Split('.')[0].TrimEnd().ToUpperInvariant() is { Length: 4 } core
            && (core.StartsWith("COM", StringComparison.Ordinal)
                || core.StartsWith("LPT", StringComparison.Ordinal))
            && "123456789¹²³".Contains(core[3]));

    /// <summary>
    /// Lays out the 16 Guid bytes in the order new Guid(bytes) reads them back on the other side,
    /// followed by any data.
    /// </summary>
    private static byte[] PacketFor(Guid id, ReadOnlySpan<byte> data = default)
    {
        byte[] result = new byte[16 + data.Length];
        id.TryWriteBytes(result);
        data.CopyTo(result.AsSpan(16));
        return result;
    }

    /// <summary>
    /// For example, 8000 of 30000 bytes gives 26. Math.Max keeps an empty file from dividing by
    /// zero.
    /// </summary>
    private bool Percent(string kind, long processed, long total, ref int previous)
    {
        int value = (int)(processed * 100 / Math.Max(1, total));
        if (value == previous) return false;
        previous = value;
        Progress?.Invoke($"{kind} · {value}%");
        return true;
    }

    public void Dispose()
    {
        // Runs once. The incoming part file is deleted, and every outgoing wait resolves false or
        // is cancelled.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lock (state)
        {
            if (incoming is { } received) { received.Dispose(); TransferChanged?.Invoke(received.Snapshot(TransferPhase.Cancelled)); }
            incoming = null; outgoing?.Cancel.Cancel(); outgoing?.Accepted.TrySetResult(false);
            outgoing?.Saved.TrySetResult(false); outgoing = null;
        }
    }

    /// <summary>
    /// Chat and audio are always advertised. File requests require transfers, and the image bit
    /// also requires a ClipboardImageReceived handler.
    /// </summary>
    private byte FeatureFlags => (byte)(ChatFlag | AudioFlag
        | (allowTransfers ? FileRequestFlag : 0)
        | (allowMonitors ? MonitorFlag : 0)
        | (allowTransfers && receiveClipboardImages
            && ClipboardImageReceived is not null ? ImageClipboardFlag : 0));
    private const byte ChatFlag = 1, FileRequestFlag = 2;
    private const byte AudioFlag = 4, MonitorFlag = 8, ImageClipboardFlag = 16;
    /// <summary>
    /// Features keeps the first non-zero byte the peer sends, and a zero byte leaves it open.
    /// WantAudio is this side's opt-in to receive audio.
    /// </summary>
    private int features, wantAudio;
    private string? remoteSender;

    public bool ChatAvailable => Connected && (Volatile.Read(ref features) & ChatFlag) != 0;
    public bool FileRequestAvailable => Available && (Volatile.Read(ref features) & FileRequestFlag) != 0;
    public bool AudioAvailable => Connected && (Volatile.Read(ref features) & AudioFlag) != 0;
    public bool MonitorsAvailable => allowMonitors && Connected && (Volatile.Read(ref features) & MonitorFlag) != 0;
    public string? RemoteSender => Volatile.Read(ref remoteSender);
    public bool CanSendClipboardImage => Available && (Volatile.Read(ref features) & ImageClipboardFlag) != 0;
    public event Action? CapabilitiesReceived;
    public event Action? ClipboardFileRequested;
    public event Action<string>? ClipboardFileSaved;
    public event Action<string>? ChatReceived;
    public event Action<string>? GuestReceived;
    public event Action<SessionTransfer>? TransferChanged;
    public event Action<bool>? AudioRequested;
    public event Action<byte[], int, int>? AudioReceived;
    public event Action? ClipboardImageResetRequested;
    public Func<string, Guid, Task<bool>>? ClipboardImageReceived { get; set; }

    /// <summary>
    /// Does nothing unless the peer advertised clipboard-image support.
    /// </summary>
    public ValueTask ResetClipboardImageAsync() => CanSendClipboardImage
        ? SendAsync(Kind.ClearImageClipboard, [])
        : ValueTask.CompletedTask;

    /// <summary>
    /// Asks the other application to upload its native clipboard file to us.
    /// </summary>
    public ValueTask RequestClipboardFileAsync()
    {
        if (!FileRequestAvailable)
            throw new InvalidOperationException("Для запроса файла обновите обе стороны.");
        return SendAsync(Kind.FileRequest, []);
    }

    /// <summary>
    /// The 500-character limit applies to the trimmed text; the receiver accepts up to 2000 payload
    /// bytes and 500 characters.
    /// </summary>
    public ValueTask SendChatAsync(string text)
        => SendTextAsync(Kind.Chat, text, 500);

    public ValueTask SendGuestAsync(string name)
        => SendTextAsync(Kind.Guest, name, SenderIdentity.LabelLimit);

    /// <summary>
    /// Trims, counts UTF-16 characters and sends raw, without CheckAvailable, so chat works even
    /// when transfers are disallowed.
    /// </summary>
    private ValueTask SendTextAsync(Kind kind, string value, int limit)
    {
        if (!ChatAvailable) throw new InvalidOperationException("Для связи в сеансе обновите обе стороны.");
        string text = value.Trim();
        if (text.Length is < 1 || text.Length > limit)
            throw new FormatException("Недопустимая длина текста.");
        byte[] payload = Encoding.UTF8.GetBytes(text);
        byte[] data = new byte[1 + payload.Length];
        data[0] = (byte)kind; payload.CopyTo(data, 1);
        return send(data, lifetime);
    }

    public ValueTask RequestAudioAsync(bool enabled)
    {
        if (!AudioAvailable) throw new InvalidOperationException("Для передачи звука обновите обе стороны.");
        // Recorded before sending; incoming Audio is dropped while this is 0.
        Volatile.Write(ref wantAudio, enabled ? 1 : 0);
        return send([(byte)Kind.AudioRequest, (byte)(enabled ? 1 : 0)], lifetime);
    }

    public ValueTask SendAudioAsync(byte[] samples, int rate, int channels)
    {
        // Invalid input is dropped silently. The samples must be whole 16-bit frames, so stereo
        // needs a multiple of 4 bytes, and at most 8000 bytes give an 8006-byte message.
        if (!AudioAvailable || rate is < 8000 or > 192000 ||
            channels is < 1 or > 2 || samples.Length is < 2 or > 8000 ||
            (samples.Length % (channels * 2)) != 0) return ValueTask.CompletedTask;
        // Layout: kind, channel count, 4-byte little-endian rate, then the samples.
        byte[] data = new byte[samples.Length + 6]; data[0] = (byte)Kind.Audio;
        data[1] = (byte)channels; BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(2, 4), rate);
        samples.CopyTo(data, 6);
        return send(data, lifetime);
    }

    private bool ProcessExtension(Kind kind, byte[] bytes)
    {
        // Returns true for every kind from Features up, including unknown ones, so they never
        // reach the main switch.
        if (kind < Kind.Features) return false;
        switch (kind)
        {
            case Kind.Features:
                // Only the first non-zero byte counts; CapabilitiesReceived fires once.
                if (bytes.Length == 2 && Interlocked.CompareExchange(ref features, bytes[1], 0) == 0 && bytes[1] != 0) CapabilitiesReceived?.Invoke();
                break;
            case Kind.FileRequest:
                if (bytes.Length == 1 && FileRequestAvailable) ClipboardFileRequested?.Invoke();
                break;
            case Kind.Chat:
            case Kind.Guest:
                // 2001 bytes are the kind byte plus 2000 UTF-8 bytes.
                if (ChatAvailable && bytes.Length is > 1 and <= 2001
                    && Encoding.UTF8.GetString(bytes, 1, bytes.Length - 1).Trim() is { } text)
                {
                    if (kind == Kind.Chat && text.Length is > 0 and <= 500) ChatReceived?.Invoke(text);
                    else if (kind == Kind.Guest && SenderIdentity.OptionalLabel(text) is { } guest)
                    {
                        Volatile.Write(ref remoteSender, guest); GuestReceived?.Invoke(guest);
                    }
                }
                break;
            case Kind.AudioRequest:
                if (AudioAvailable && bytes is { Length: 2 } && bytes[1] <= 1) AudioRequested?.Invoke(bytes[1] == 1);
                break;
            case Kind.Audio:
                // Eight bytes are the 6-byte header plus one 16-bit sample.
                if (AudioAvailable && Volatile.Read(ref wantAudio) == 1 &&
                    bytes.Length is >= 8 and <= 8006)
                {
                    byte channels = bytes[1];
                    int rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(2, 4));
                    if (channels is 1 or 2 && rate is >= 8000 and <= 192000 &&
                        ((bytes.Length - 6) % (channels * 2)) == 0)
                        AudioReceived?.Invoke(bytes[6..], rate, channels);
                }
                break;
            case Kind.ClearImageClipboard:
                if (Available && receiveClipboardImages && bytes.Length == 1)
                    ClipboardImageResetRequested?.Invoke();
                break;
        }
        return true;
    }

    /// <summary>
    /// An outgoing transfer is only cancelled here; SendFileAsync then reports and notifies the
    /// peer. An incoming one is dropped and Cancel is sent. An unknown id does nothing.
    /// </summary>
    public async Task CancelTransferAsync(Guid id)
    {
        CheckAvailable();
        SessionTransfer? cancelled = null;
        lock (state)
        {
            if (outgoing?.Id == id) outgoing.Cancel.Cancel();
            else if (incoming is { } received && received.Offer.Id == id)
            {
                cancelled = received.Snapshot(TransferPhase.Cancelled); incoming = null; received.Dispose();
            }
        }
        if (cancelled is null) return;
        TransferChanged?.Invoke(cancelled);
        await SendAsync(Kind.Cancel, PacketFor(id)).ConfigureAwait(false);
    }

    /// <summary>
    /// The values count up from Probe = 1, and ReceiveAsync routes by comparing against Features,
    /// so reordering changes the wire bytes and the routing.
    /// </summary>
    private enum Kind : byte
    {
        Probe = 1, Ready, Offer, Accept, Reject, Chunk, Finish, Saved, Cancel,
        Text, TextRequest, Features, FileRequest, Chat, Guest,
        AudioRequest, Audio, ClearImageClipboard
    }
    /// <summary>
    /// Waiting has no stream; Start opens the part file; then Complete or Dispose ends it.
    /// </summary>
    private sealed class Incoming(OfferedFile offer) : IDisposable
    {
        public OfferedFile Offer { get; } = offer;
        public bool PlaceOnClipboard { get; set; }
        private readonly DateTimeOffset started = DateTimeOffset.UtcNow;
        public SessionTransfer Snapshot(TransferPhase phase)
            => new(Offer, true, started, phase, Written);
        /// <summary>
        /// Written and PreviousPercent are fields so that ReceiveAsync can update them and pass one
        /// by ref.
        /// </summary>
        public FileStream? Stream { get; private set; } public IncrementalHash Digest { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); public long Written; public int PreviousPercent = -1;
        private string? temporary, destination;
        public void Start(string temp, string path, FileStream stream)
        { temporary = temp; destination = path; Stream = stream; }
        public string Complete()
        { Stream!.Dispose(); Stream = null; File.Move(temporary!, destination!, true); temporary = null; return destination!; }
        /// <summary>
        /// Errors while deleting the part file are swallowed.
        /// </summary>
        public void Dispose() { Stream?.Dispose(); Digest.Dispose(); try { if (temporary is not null) File.Delete(temporary); } catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Cancel fires on the peer's Cancel, on CancelTransferAsync or on Dispose.
    /// </summary>
    private sealed record Outgoing(Guid Id) : IDisposable
    {
        public CancellationTokenSource Cancel { get; } = new();
        /// <summary>
        /// Continuations run asynchronously, so TrySetResult inside the state lock does not resume
        /// SendFileAsync while the lock is held.
        /// </summary>
        public TaskCompletionSource<bool> Accepted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<bool> Saved { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Dispose() => Cancel.Dispose();
    }
}
