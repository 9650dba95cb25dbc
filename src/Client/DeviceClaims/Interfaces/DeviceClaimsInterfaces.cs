using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }

    /// <summary>
    /// The device a web UI runs on, as its browser reports it.
    /// </summary>
    void SetWebInformation(string locale, string os, string deviceId, object browser);

    IEnumerable<System.Net.NetworkInformation.NetworkInterface> GetFilteredNetworkInterfaces();

    /// <summary>
    /// The DNS suffixes of the networks the device is in.
    /// </summary>
    IEnumerable<string> GetFilteredDnsSuffixes();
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
