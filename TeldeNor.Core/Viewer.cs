/*
 * Connects to a remote host as a viewer, either directly over TCP or through a relay WebSocket,
 * and accepts the host's TLS certificate only if its SHA-256 hash matches the expected
 * fingerprint. It sends a hello made of a random nonce and an optional credential, then waits for
 * an access decision. Once accepted, a receive loop delivers frames, exchange packets and monitor
 * lists, while a send loop drains a bounded command queue. Both loops write through one shared
 * semaphore. Input methods fill that queue; Dispose cancels the session and completes the queue.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;

namespace TeldeNor.Core;

public sealed class Viewer : IDisposable {
  private readonly CancellationToken lifetime;
  private readonly CancellationTokenSource stop = new();
  /// <summary>
  /// When the queue is full or already completed, Enqueue disposes the whole viewer instead of
  /// waiting.
  /// </summary>
  private readonly Channel<Packet> commands = Channel.CreateBounded<Packet>(capacity: 128);
  private readonly Lock monitorGate = new();
  /// <summary>
  /// running is set by the first Run call and never cleared, so each instance can run only one
  /// session. monitorChanging is true from a monitor advertisement or selection request until the
  /// next frame applies the new state.
  /// </summary>
  private int running, disposed;
  private bool monitorChanging;
  private MonitorState? monitors;
  public Access Access { get; private set; }
  public SessionExchange? Exchange { get; private set; }
  public MonitorState? Monitors => Volatile.Read(ref monitors);
  public event Action<MonitorState>? MonitorsChanged;
  public Viewer() => lifetime = stop.Token;

  public async Task RunAsync(Invitation invite, Action<string> confirm, Action<Access> ready,
                             Func<byte[], Task> frame) {
    if (Interlocked.Exchange(ref running, 1) != 0) throw new InvalidOperationException("Этот клиент уже использован.");
    using TcpClient tcp = new() { NoDelay = true };
    using var setup = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
    // The 8 seconds cover connecting and the TLS handshake. RunTransportAsync later replaces this
    // timer with a 50-second one.
    setup.CancelAfter(TimeSpan.FromSeconds(8));
    await tcp.ConnectAsync(invite.Address, invite.Port, setup.Token).ConfigureAwait(false);
    await RunTransportAsync(tcp.GetStream(), invite.Fingerprint, credential: null, confirm, ready, frame,
                            setup).ConfigureAwait(false);
  }

  public async Task RunRelayAsync(Uri endpoint, string id, string credential, Action<string> confirm,
                                  Action<Access> ready, Func<byte[], Task> frame, string? sender = null) {
    if (Interlocked.Exchange(ref running, 1) != 0) throw new InvalidOperationException("Этот клиент уже использован.");
    Relay.ValidateCredential(credential);
    using var setup = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
    setup.CancelAfter(TimeSpan.FromSeconds(15));
    using var ws = await Relay.ConnectAsync(endpoint, "viewer", id, key: null, fingerprint: null,
                                            setup.Token, sender).ConfigureAwait(false);
    // The header is a status byte followed by the 32-byte fingerprint that the TLS certificate
    // must match.
    byte[] header = await Relay.ReadHeaderAsync(ws, setup.Token, 33).ConfigureAwait(false);
    // Any nonzero status, or a header of the wrong length, aborts the connection; the message is
    // chosen by the status byte.
    if (header.Length != 33 || header[0] != 0)
      throw new InvalidOperationException(header[0] switch {
        1 => "Компьютер с этим ID сейчас не в сети.", 2 => "На этом компьютере уже есть запрос или сеанс.",
        3 => "Сейчас слишком много запросов. Повторите позже.", _ => "Получен неизвестный ответ сервера JalmeTor."
      });
    await using var transport = new RelayStream(ws);
    await RunTransportAsync(transport, header[1..], credential, confirm, ready, frame,
                            setup).ConfigureAwait(false);
  }

  private async Task RunTransportAsync(Stream stream, byte[] fingerprint, string? credential,
                                       Action<string> confirm, Action<Access> ready,
                                       Func<byte[], Task> frame, CancellationTokenSource setup) {
    bool mismatch = false;
    SslStream? tls = null; Task? receiver = null, sender = null;
    try {
      // leaveInnerStreamOpen keeps the TCP or relay stream alive after tls is disposed; the
      // callers' using statements own that stream.
      tls = new SslStream(stream, leaveInnerStreamOpen: true, (_, cert, _, _) => {
        // The callback ignores policy errors and decides only by fingerprint. The mismatch flag
        // lets the catch below turn a failed comparison into InvitationMismatchException while
        // other authentication failures propagate unchanged.
        mismatch = cert is null || !CryptographicOperations.FixedTimeEquals(
          SHA256.HashData(cert.GetRawCertData()), fingerprint);
        return !mismatch;
      });
      try {
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions {
          TargetHost = "teldenor.local",
          EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
        }, setup.Token).ConfigureAwait(false);
      } catch (AuthenticationException) when (mismatch) { throw new InvitationMismatchException(); }
      byte[] nonce = RandomNumberGenerator.GetBytes(16);
      // Layout: 16 nonce bytes, then the credential's UTF-8 bytes if one is given.
      byte[] hello = credential is null ? nonce : [.. nonce, .. Encoding.UTF8.GetBytes(credential)];
      try {
        await Wire.WriteAsync(tls, Message.Hello, hello, setup.Token).ConfigureAwait(false);
      } finally { if (credential is not null) CryptographicOperations.ZeroMemory(hello); }
      // The code is shown for direct connections and for credentials that Relay.IsCode accepts.
      // Any other credential shows no code.
      if (credential is null)
        confirm(Wire.ConfirmationCode(fingerprint, nonce));
      else if (Relay.IsCode(credential))
        confirm(Wire.ConfirmationCode(fingerprint, nonce));
      // CancelAfter restarts the setup timer, giving 50 seconds from this point for the host's
      // decision.
      setup.CancelAfter(TimeSpan.FromSeconds(50));
      Packet decision = await Wire.ReadAsync(tls, maximumLength: 4, setup.Token).ConfigureAwait(false);
      // Up to 4 bytes are read, but the decision counts as accepted only if it is exactly one byte
      // equal to View or Control.
      bool accepted = decision.Type == Message.Decision && decision.Data.Length == 1 &&
                      decision.Data[0] is (byte)Access.View or (byte)Access.Control;
      if (!accepted) throw new InvalidOperationException(credential is null
        ? "Принимающий компьютер отклонил запрос."
        : "Доступ отклонён. Проверьте код или пароль на принимающем компьютере.");
      Access = (Access)decision.Data[0];
      // The session token is linked to lifetime only, not to setup, so the setup timeout cannot
      // end a running session.
      using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
      using SemaphoreSlim writer = new(1);
      using var exchange = new SessionExchange(async (bytes, token) => {
        await writer.WaitAsync(token).ConfigureAwait(false);
        try { await Wire.WriteAsync(tls, Message.Exchange, bytes, linked.Token).ConfigureAwait(false); }
        finally { writer.Release(); }
      }, linked.Token, allowTransfers: Access == Access.Control, allowMonitors: true);
      Exchange = exchange;
      ready(Access);
      await exchange.ProbeAsync().ConfigureAwait(false);
      receiver = ReceiveAsync(tls, frame, exchange, linked.Token);
      sender = SendAsync(async (type, bytes, token) => {
        await writer.WaitAsync(token).ConfigureAwait(false);
        try { await Wire.WriteAsync(tls, type, bytes, linked.Token).ConfigureAwait(false); }
        finally { writer.Release(); }
      }, linked.Token);
      // Whichever loop ends first, through an error, cancellation or the queue being completed by
      // Dispose, ends the session, and the other loop is cancelled.
      var done = await Task.WhenAny(receiver, sender).ConfigureAwait(false);
      await linked.CancelAsync().ConfigureAwait(false);
      Exception? failure = null;
      // Only the first loop's failure is rethrown, with its stack preserved. Exceptions from the
      // other loop, usually cancellation, are swallowed. A normally finished send loop makes the
      // method return normally.
      try { await done.ConfigureAwait(false); }
      catch (Exception error) { failure = error; }
      try { await Task.WhenAll(receiver, sender).ConfigureAwait(false); }
      catch (Exception) { }
      if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    } finally {
      if (tls is not null) await tls.DisposeAsync();
    }
  }

  private async Task ReceiveAsync(Stream stream, Func<byte[], Task> frame,
                                  SessionExchange exchange, CancellationToken ct) {
    MonitorState? advertised = null;
    for (;;) {
      // Packets may be up to 16 MiB.
      Packet packet = await Wire.ReadAsync(stream, 16 * 1024 * 1024, ct).ConfigureAwait(false);
      if (packet.Type == Message.Exchange) {
        await exchange.ReceiveAsync(packet.Data).ConfigureAwait(false);
        continue;
      }
      // A new monitor list is held until the next non-empty frame is delivered, so Monitors and
      // MonitorsChanged change together with the picture. Meanwhile monitorChanging blocks input
      // and monitor selection. If the exchange reports monitors unavailable, the packet falls
      // through to the unknown-message error.
      if (packet.Type == Message.MonitorState && exchange.MonitorsAvailable) {
        advertised = MonitorState.Decode(packet.Data)
          ?? throw new InvalidDataException("Повреждён список мониторов.");
        lock (monitorGate) monitorChanging = true;
        continue;
      }
      if (packet.Type != Message.Frame || packet.Data.Length == 0) throw new InvalidDataException("Неизвестное сообщение принимающего компьютера.");
      await frame(packet.Data).ConfigureAwait(false);
      if (advertised is null) continue;
      MonitorState state = advertised;
      lock (monitorGate) {
        Volatile.Write(ref monitors, state);
        monitorChanging = false;
      }
      advertised = null;
      // Raised outside the lock on the receive loop, after the frame callback has finished.
      MonitorsChanged?.Invoke(state);
    }
  }

  private async Task SendAsync(Func<Message, byte[], CancellationToken, ValueTask> send, CancellationToken ct) {
    // Ends when Dispose completes the writer or when ct is cancelled.
    await foreach (Packet packet in commands.Reader.ReadAllAsync(ct).ConfigureAwait(false))
      await send(packet.Type, packet.Data, ct).ConfigureAwait(false);
  }

  private void Queue(Message message, byte[] bytes) {
    if (Volatile.Read(ref disposed) != 0) return;
    // Quality and tuning bypass the access and monitor checks. All other input requires Control
    // access and is silently dropped while a monitor change is pending.
    if (message is Message.Quality or Message.VideoTuning) { Enqueue(message, bytes); return; }
    if (Access != Access.Control) return;
    lock (monitorGate) {
      if (monitorChanging) return;
      if (monitors is { } state) {
        // Routed layout: the 4-byte big-endian revision, the original type byte, then the payload.
        // For example, a 4-byte Pointer payload becomes a 9-byte MonitorInput.
        byte[] routed = new byte[5 + bytes.Length];
        BinaryPrimitives.WriteInt32BigEndian(routed, state.Revision);
        routed[4] = (byte)message;
        bytes.CopyTo(routed, 5);
        Enqueue(Message.MonitorInput, routed);
      }
      else Enqueue(message, bytes);
    }
  }

  private bool Enqueue(Message type, byte[] bytes) {
    if (!commands.Writer.TryWrite(new Packet(type, bytes))) { Dispose(); return false; }
    return true;
  }

  /// <summary>
  /// Returns false if the viewer is disposed, a change is pending, no list is known, the id is
  /// already selected or the id is not listed. On success, input is held until the host advertises
  /// a new state and a frame applies it.
  /// </summary>
  public bool SelectMonitor(byte id) {
    lock (monitorGate) {
      if (Volatile.Read(ref disposed) != 0 || monitorChanging || monitors is not { } state ||
          id == state.Selected || !state.Displays.Any(display => display.Id == id)) return false;
      monitorChanging = true;
      byte[] payload = new byte[5];
      BinaryPrimitives.WriteInt32BigEndian(payload, state.Revision);
      payload[4] = id;
      return Enqueue(Message.SelectMonitor, payload);
    }
  }
  public void Pointer(double x, double y) {
    byte[] payload = new byte[4];
    // Coordinates are clamped to 0..1 and scaled to 0..65535. For example, x = 0.5 gives 32767.5,
    // which Math.Round rounds to the even value 32768.
    BinaryPrimitives.WriteUInt16BigEndian(payload, (ushort)Math.Round(Math.Clamp(x, 0, 1) * ushort.MaxValue));
    BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2), (ushort)Math.Round(Math.Clamp(y, 0, 1) * ushort.MaxValue));
    Queue(Message.Pointer, payload);
  }
  public void Button(byte button, bool down) => Queue(Message.Button, [button, down ? (byte)1 : (byte)0]);
  public void Key(byte key, bool down) => Queue(Message.Key, [key, down ? (byte)1 : (byte)0]);
  public void Scroll(short delta) {
    byte[] payload = new byte[2];
    BinaryPrimitives.WriteInt16BigEndian(payload, delta);
    Queue(Message.Scroll, payload);
  }
  public void Text(string value) {
    byte[] bytes = Encoding.UTF8.GetBytes(value);
    // Empty text, or text over 8192 UTF-8 bytes, is dropped without error.
    if (bytes.Length is > 0 and <= 8192) Queue(Message.Text, bytes);
  }
  public void SetQuality(Quality quality) => Queue(Message.Quality, [(byte)quality]);
  public void SetVideoTuning(VideoTuning tuning) {
    if (tuning.Level is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(tuning));
    // The legacy quality is queued first, followed by the tuning packet with the level and
    // lossless flag.
    SetQuality(tuning.Legacy);
    Queue(Message.VideoTuning, [(byte)tuning.Level, tuning.Lossless ? (byte)1 : (byte)0]);
  }
  public void Release() => Queue(Message.Release, []);
  public void Dispose() {
    // Idempotent. Cancelling stop ends both loops through the linked tokens, and completing the
    // writer makes any later Enqueue fail quietly.
    if (Interlocked.Exchange(ref disposed, 1) != 0) return;
    stop.Cancel();
    commands.Writer.TryComplete();
    stop.Dispose();
  }
}
