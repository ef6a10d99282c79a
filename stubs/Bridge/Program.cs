// Stand-in for the LAN bridge: `dotnet run --project stubs/Bridge -- [--port 9101] [--account-port 9100] [--pin 123456]`.
using System.Security.Cryptography;
using Bridge;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

int port = int.Parse(Arg("--port") ?? "9101");
int accountPort = int.Parse(Arg("--account-port") ?? "9100");
string pin = Arg("--pin") ?? RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

await using BridgeServer bridge = await BridgeServer.StartAsync(port, accountPort, pin, quiet: false);
Console.WriteLine($"Bridge on https port {bridge.Port}, account API on http port {bridge.AccountPort}");
Console.WriteLine($"PIN: {bridge.Pin}");
Console.WriteLine($"Fingerprint: {bridge.Fingerprint}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
