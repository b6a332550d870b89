/*
 * Declares access path values and a disposable contract for applying session packets.
 */
namespace TeldeNor.Windows;

internal enum AccessPath
{
    Denied,
    Attended,
    Unattended
}

internal interface ISessionInput : System.IDisposable
{
    void Apply(TeldeNor.Core.Packet packet);
}
