// Stand-in for the operating system's device information: machine id, host name, network adapters and DNS suffixes.
using System.Net.NetworkInformation;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;

namespace Platform;

/// <summary>
/// The DNS suffixes are the "search" and "domain" entries of a resolver configuration file.
/// </summary>
public class SystemInformation(string resolverConfiguration = "/etc/resolv.conf") : ISystemInformationProvider
{
    private const string MachineIdFile = "/etc/machine-id";

    public DeviceInfo DeviceInfo { get; private set; } = new(
        File.Exists(MachineIdFile) ? File.ReadAllText(MachineIdFile).Trim() : Environment.MachineName,
        Environment.MachineName);

    public void SetWebInformation(string locale, string os, string deviceId, object browser) =>
        DeviceInfo = DeviceInfo with { DeviceId = deviceId };

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    public IEnumerable<string> GetFilteredDnsSuffixes() => File.Exists(resolverConfiguration)
        ? File.ReadLines(resolverConfiguration)
            .Select(line => line.Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            .Where(words => words is ["search" or "domain", ..])
            .SelectMany(words => words.Skip(1))
        : [];
}
