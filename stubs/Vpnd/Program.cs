// Stand-in for the privileged VPN driver and the gateways behind it: entry point.
using Vpnd;

using var driver = VpnDriverStandIn.Start(args);
Console.WriteLine($"VPN driver listening on 127.0.0.1:{driver.Port}");
await Task.Delay(Timeout.Infinite);
