// Stand-in for the JalmeTor relay and JalmeTor Home servers, which can't be had here.
// Usage: dotnet run --project stubs/JalmeTorStandIn -- [--port 5080] [--data DIR] [--access-seconds 900]
using JalmeTor.StandIn;

int port = 5080, accessSeconds = 900;
string data = "standin-data";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--access-seconds": accessSeconds = int.Parse(args[i + 1]); break;
    }
}
await using var standIn = await StandIn.StartAsync(port, data, TimeSpan.FromSeconds(accessSeconds));
Console.WriteLine($"Relay: {standIn.Relay}  (TELDENOR_RELAY_URL)");
Console.WriteLine($"Home: HTTPS proxy {standIn.Address}, certificate to trust {Path.GetFullPath(standIn.CertificatePath)}");
Console.WriteLine($"Android APK files: {Path.GetFullPath(Path.Combine(data, "android"))}");
await standIn.WaitForShutdownAsync();
