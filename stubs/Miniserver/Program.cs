// Starts the Miniserver stand-in (see Miniserver.cs), and with --cloud-dns the cloud DNS stand-in on port 80, until Ctrl+C.
using System.Runtime.InteropServices;

if (args.Length < 6)
{
    Console.Error.WriteLine("usage: Miniserver <serial> <user> <password> <LoxAPP3.json> <http port> <https port> [--cloud-dns]");
    return 1;
}

await using Miniserver miniserver = await Miniserver.StartAsync(args[0], args[1], args[2], args[3], int.Parse(args[4]), int.Parse(args[5]));
if (args.Contains("--cloud-dns"))
{
    await miniserver.StartCloudDnsAsync();
}
Console.WriteLine("Miniserver " + args[0] + " on 127.0.0.1, HTTP port " + miniserver.HttpPort + ", HTTPS port " + miniserver.HttpsPort + (args.Contains("--cloud-dns") ? ", cloud DNS on port 80" : ""));

TaskCompletionSource stop = new TaskCompletionSource();
using PosixSignalRegistration onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.TrySetResult(); });
using PosixSignalRegistration onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.TrySetResult(); });
await stop.Task;
return 0;
