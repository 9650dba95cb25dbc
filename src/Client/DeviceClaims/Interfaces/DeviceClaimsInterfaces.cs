using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }
}

/// <summary>
/// Collects the claims the device makes about itself.
/// </summary>
public interface IDeviceClaimsHandler
{
    DeviceClaimsToken DeviceClaimsToken { get; }

    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

    void CleanUp();
}
