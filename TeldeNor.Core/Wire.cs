using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;

namespace TeldeNor.Core;

public enum Access : byte { None, View, Control }

public enum Quality : byte { Fast, Balanced, Sharp, Medium = Balanced, Ultra = Sharp }

// One value per packet; the viewer and the host name some of them differently.
public enum Message : byte
{
    Hello = 1, HandshakeStart = Hello, Decision = Hello,
    Exchange, Envelope = Exchange,
    Frame,
    MonitorState,
    Quality, VideoStats = Quality,
    VideoTuning, Tuning = VideoTuning,
    SelectMonitor, MonitorSelect = SelectMonitor,
    MonitorInput, MonitorApply = MonitorInput,
    Pointer, MouseMove = Pointer,
    Button, MouseButton = Button,
    Scroll, MouseWheel = Scroll,
    Key, Text, Release, MonitorReset = Release, Clipboard
}

public readonly record struct Packet(Message Type, byte[] Data);

// A packet on the session stream: type, big-endian length, data.
public static class Wire
{
    public static async ValueTask<Packet> ReadAsync(Stream stream, int maximumLength, CancellationToken ct)
    {
        byte[] header = new byte[5];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
        if (length < 0 || length > maximumLength) throw new InvalidDataException("Слишком большой пакет.");
        byte[] data = new byte[length];
        await stream.ReadExactlyAsync(data, ct).ConfigureAwait(false);
        return new((Message)header[0], data);
    }

    public static async ValueTask WriteAsync(Stream stream, Message type, byte[] data, CancellationToken ct)
    {
        byte[] packet = new byte[5 + data.Length];
        packet[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), data.Length);
        data.CopyTo(packet, 5);
        await stream.WriteAsync(packet, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    // Six digits both people compare: the host's certificate and the viewer's nonce.
    public static string ConfirmationCode(byte[] fingerprint, byte[] nonce)
    {
        byte[] hash = SHA256.HashData([.. fingerprint, .. nonce]);
        return (BinaryPrimitives.ReadUInt32BigEndian(hash) % 1_000_000).ToString("000 000", CultureInfo.InvariantCulture);
    }
}
