// Runs the UDP relay stand-in: dotnet run --project stubs/UdpRelay -- 127.0.0.1 3490
using System.Net;
using RemoteDesktop.Stubs;

var bind = new IPEndPoint(IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1"), args.Length > 1 ? int.Parse(args[1]) : 3490);
using var relay = new UdpRelayServer(bind);
Console.WriteLine($"UDP relay on {relay.LocalEndPoint}");
await Task.Delay(Timeout.Infinite);
