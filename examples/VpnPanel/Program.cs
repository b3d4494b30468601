// The VPN add-on's licence gate and panel, as a program that uses the library drives them.
// Usage: dotnet run --project examples/VpnPanel -- <state file> <licence server URL>
using PelraNor.Monocle.Core;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: VpnPanel <state file> <licence server URL>");
    return 2;
}

var gate = new VpnEntitlementGate(args[0], new HttpVpnLicenceClient(args[1]));
var panel = new VpnPanelModel(gate);
Console.WriteLine($"Panel: {panel.State} - {panel.Remedy}");

Console.WriteLine($"Enrol device: {gate.EnrolDevice()}");
panel.Refresh();
Console.WriteLine($"Panel: {panel.State} - {panel.Remedy}");

var on = panel.SetTunnelOn(true);
Console.WriteLine($"Tunnel on: {on} (tunnel {(panel.TunnelOn ? "on" : "off")}; {panel.State} - {panel.Remedy})");

Console.WriteLine($"Deactivate: {gate.Deactivate().State}");
return 0;
