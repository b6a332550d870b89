using System.Buffers.Binary;
using System.Net;
using TeldeNor.Core;

namespace TeldeNor.Tests;

public sealed class MessagesTests
{
    [Fact]
    public void MonitorListsRoundTripAndRefuseDamage()
    {
        var state = new MonitorState(7, 2, [new(1, 1920, 1080, true), new(2, 1280, 1024, false)]);
        byte[] bytes = state.Encode();
        MonitorState decoded = MonitorState.Decode(bytes)!;
        Assert.Equal((7, (byte)2), (decoded.Revision, decoded.Selected));
        Assert.Equal(state.Displays, decoded.Displays);

        byte[] Changed(Action<byte[]> change) { byte[] copy = [.. bytes]; change(copy); return copy; }
        Assert.Null(MonitorState.Decode(Changed(copy => BinaryPrimitives.WriteInt32BigEndian(copy, 0))));
        Assert.Null(MonitorState.Decode(Changed(copy => copy[4] = 3)));
        Assert.Null(MonitorState.Decode(Changed(copy => copy[12] = 1)));
        Assert.Null(MonitorState.Decode(Changed(copy => copy[7] = 2)));
        Assert.Null(MonitorState.Decode(Changed(copy => copy[9] = copy[8] = 0)));
        Assert.Null(MonitorState.Decode(bytes[..^1]));
    }

    [Fact]
    public void SenderLabelsJoinNameAndDeviceAndRefuseControls()
    {
        Assert.Equal("Анна · Ноутбук", new SenderIdentity("Анна", "Ноутбук").Label);
        Assert.Equal("Ноутбук", new SenderIdentity("", "Ноутбук").Label);
        Assert.Equal("Анна", SenderIdentity.Field("  Анна "));
        Assert.Null(SenderIdentity.OptionalLabel("две\nстроки"));
        Assert.Null(SenderIdentity.OptionalLabel(new string('а', SenderIdentity.LabelLimit + 1)));
        Assert.Null(SenderIdentity.OptionalLabel("   "));
        Assert.Throws<FormatException>(() => SenderIdentity.Field(new string('а', SenderIdentity.FieldLimit + 1)));
        Assert.Equal("123 456 789", Relay.FormatId(Relay.DeviceId("123 456789")));
    }

    [Fact]
    public void ContactSearchFindsDevicesAndIncomingChats()
    {
        SavedDevice office = new("123456789", "Офис", DateTimeOffset.Now, Company: "Ромашка");
        SavedDevice home = new("987654321", "Дом", DateTimeOffset.Now);
        ChatRow closed = new(new("c1", "123456789", true, true, new(1, false, 100, "старое")), false, false);
        ChatRow open = new(new("c2", "123456789", true, false, new(1, false, 50, "новое")), false, true);
        ChatRow incoming = new(new("c3", "555000111", false, false, new(1, false, 300, "привет"), "Гость · Ноутбук"), true, true);
        ChatRow[] chats = [closed, open, incoming];

        var all = ChatDirectory.Find([office, home], chats, " ").ToArray();
        Assert.Equal(["Гость · Ноутбук", "Офис", "Дом"], all.Select(contact => contact.Name));
        Assert.Same(open, all[1].Conversation);
        Assert.True(all[1].Unread);
        Assert.Equal(["Офис"], ChatDirectory.Find([office, home], chats, "ромаш").Select(contact => contact.Name));
        Assert.Equal(["Дом"], ChatDirectory.Find([office, home], chats, "987 654").Select(contact => contact.Name));
        Assert.Empty(ChatDirectory.Find([office, home], chats, "нет такого"));
    }

    [Fact]
    public void AndroidReleaseCheckRefusesForeignOrDamagedDescriptions()
    {
        AndroidRelease good = new(1, AndroidReleaseFeed.Id, "2.4.0", 240, 26,
            "https://home.jalmetor.example/downloads/teldenor/android/NRDesk-2.4.0.apk", 1024, new string('a', 64), "");
        Assert.Equal("/downloads/teldenor/android/NRDesk-2.4.0.apk", AndroidReleaseFeed.Validate(good).AbsolutePath);
        AndroidRelease[] bad = [
            good with { SchemaVersion = 2 }, good with { PackageId = "com.other" }, good with { VersionName = "new" },
            good with { MinimumAndroidApi = 21 }, good with { SizeBytes = 0 }, good with { Sha256 = new string('z', 64) },
            good with { Url = "http://home.jalmetor.example/downloads/teldenor/android/NRDesk-2.4.0.apk" },
            good with { Url = "https://elsewhere.example/downloads/teldenor/android/NRDesk-2.4.0.apk" },
            good with { Url = "https://home.jalmetor.example/downloads/teldenor/android/other.apk" },
            good with { Url = "https://home.jalmetor.example/downloads/teldenor/android/NRDesk-2.4.0.apk?x=1" }
        ];
        foreach (AndroidRelease release in bad)
            Assert.Throws<IOException>(() => AndroidReleaseFeed.Validate(release));
    }

    [Fact]
    public async Task PacketsRoundTripAndOversizedOrCutOnesAreRefused()
    {
        var stream = new MemoryStream();
        await Wire.WriteAsync(stream, Message.Key, [0x41, 1], default);
        stream.Position = 0;
        Packet packet = await Wire.ReadAsync(stream, 2, default);
        Assert.Equal(Message.Key, packet.Type);
        Assert.Equal([0x41, 1], packet.Data);
        stream.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => Wire.ReadAsync(stream, 1, default).AsTask());
        await Assert.ThrowsAsync<EndOfStreamException>(() => Wire.ReadAsync(new MemoryStream(stream.ToArray()[..6]), 2, default).AsTask());
        Assert.Equal(Wire.ConfirmationCode([1, 2], [3]), new Invitation(IPAddress.Loopback, 1, [1, 2]).Code([3]));
        Assert.NotEqual(Wire.ConfirmationCode([1, 2], [3]), Wire.ConfirmationCode([1, 2], [4]));
    }

    [Fact]
    public void InvitationsAcceptOnlyLocalNetworkAddresses()
    {
        Assert.All(new[] { "127.0.0.1", "10.1.2.3", "172.20.0.5", "192.168.0.7", "169.254.1.1", "fe80::1", "::ffff:192.168.0.7" },
            address => Assert.True(Invitation.IsLocal(IPAddress.Parse(address)), address));
        Assert.All(new[] { "8.8.8.8", "172.32.0.1", "2001:db8::1", "::ffff:8.8.8.8" },
            address => Assert.False(Invitation.IsLocal(IPAddress.Parse(address)), address));
    }
}
