// Stand-in for the operating system's device information: the machine id and host name.
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;

namespace Platform;

public class SystemInformation : ISystemInformationProvider
{
    private const string MachineIdFile = "/etc/machine-id";

    public DeviceInfo DeviceInfo { get; } = new(
        File.Exists(MachineIdFile) ? File.ReadAllText(MachineIdFile).Trim() : Environment.MachineName,
        Environment.MachineName);
}
