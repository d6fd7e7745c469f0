// Stand-in for the monitoring service (see StandInServer.cs). Usage: <loopback address> <port>,
// e.g. `dotnet run --project stubs/MonitorService -- 127.0.0.1 5080`.
using System.Net;
using MonitorStandIn;

if (args.Length != 2 || !IPAddress.TryParse(args[0], out var address) || !IPAddress.IsLoopback(address)
    || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: MonitorService <loopback address> <port>");
    return 2;
}

var app = StandInServer.Build(address, port, Console.WriteLine);
await app.StartAsync();
Console.WriteLine($"monitoring stand-in listening on {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();
return 0;
