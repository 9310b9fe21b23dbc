using Peers;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Peers -- <config.json>");
    return 2;
}

using var host = PeerHost.Start(PeersConfig.Load(args[0]), "peers-ca.p12");
foreach (var (name, port) in host.Gateways.Ports)
{
    Console.WriteLine($"gateway {name} on 127.0.0.1:{port}");
}
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
Console.WriteLine($"controller at {host.Controller.Url} (CA SHA-256 {Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(host.Ca.Certificate.RawData))})");
Console.WriteLine("peers running; Ctrl+C stops them");
await stop.Task;
return 0;
