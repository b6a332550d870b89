using System.Net;
using System.Net.Sockets;

namespace TeldeNor.Core;

// Where a host of the local network listens, and the hash of its certificate.
public sealed record Invitation(IPAddress Address, int Port, byte[] Fingerprint)
{
    public string Code(byte[] nonce) => Wire.ConfirmationCode(Fingerprint, nonce);

    public static bool IsLocal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
        byte[] bytes = address.GetAddressBytes();
        return bytes[0] == 10 || (bytes[0] == 172 && (bytes[1] & 0xF0) == 16)
            || (bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 169 && bytes[1] == 254);
    }
}
