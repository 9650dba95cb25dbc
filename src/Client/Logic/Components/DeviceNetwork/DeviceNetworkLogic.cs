/*
 * Polls the device's network on a timer to report address changes and to suspend or resume
 * depending on whether the DNS suffix from the token provider's authorization data is present.
 * Initialize takes the first snapshot of usable adapter addresses and subscribes to OS
 * address-change notifications, which rearm the timer. Each ProcessAsync that finds the timer
 * expired compares a fresh snapshot with the stored one and raises OnIpAddressChange on a
 * difference. It then checks the suffix: present while not suspended raises OnSuspendAsync, and
 * absent while suspended raises OnResume. Initialize must run before ProcessAsync, because
 * _adapterIps is dereferenced there without a null check.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Keeps track of device network changes:
/// Whether the device is running in a "trusted" network.
/// </summary>
public class DeviceNetworkLogic(
    ITokenProvider tokenProvider,
    SiteStatusProvider siteStatusProvider,
    ISystemInformationProvider systemInformationProvider)
    : IDeviceNetworkLogic
{
    /// <summary>
    /// How often to check device network.
    /// </summary>
    private const int NetworkCheckFrequency = 30;

    /// <summary>
    /// Starts inactive, so the first ProcessAsync checks at once; later checks run every
    /// NetworkCheckFrequency seconds.
    /// </summary>
    private readonly RetryTimer _checkDeviceNetworkRetryTimer = new((TimePassed)NetworkCheckFrequency, RetryTimer.Behavior.Inactive);

    /// <summary>
    /// True only when this class suspended itself, which is how ProcessAsync tells its own
    /// suspension apart from one reported by siteStatusProvider.
    /// </summary>
    private bool _suspended;

    /// <summary>
    /// Composed of adapter description and IP.
    /// </summary>
    private HashSet<(string Name, string Ip)>? _adapterIps;

    /// <summary>
    /// Static, so it is shared by every instance: it holds the last warned error text so that
    /// identical repeats drop to Debug level.
    /// </summary>
    private static string? _loggedErrorMessage;
    private NetworkChangeSubscription? _networkChangeSubscription;

    public event Func<Task>? OnSuspendAsync;

    public event Resume? OnResume;

    public event IpAddressChange? OnIpAddressChange;

    public void Initialize()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info("Initial network: " + string.Join(", ", _adapterIps));
        // Disposed in Dispose; each address-change notification calls ResetTimer.
        _networkChangeSubscription = new(ResetTimer);
    }

    /// <summary>
    /// Catches every exception and returns an empty set instead, which ProcessAsync treats as no
    /// information rather than as a change.
    /// </summary>
    private HashSet<(string Name, string Ip)> GetValidAdapterIps()
    {
        try
        {
            var ips = new HashSet<(string, string)>();

            foreach (var networkInterface in systemInformationProvider.GetFilteredNetworkInterfaces())
            {
                Log.Debug($"Checking adapter {networkInterface.Name}.");
                // Pairs are keyed by the lowercased description, so a difference only in the
                // description's case is not reported as a change; Name is used only for logging.
                string nameLower = networkInterface.Description.ToLower();

                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                    continue;
                }

                foreach (var unicastAddress in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {unicastAddress.Address} for adapter {networkInterface.Name}.");
                    byte[] addrBytes = unicastAddress.Address.GetAddressBytes();
                    string ip = unicastAddress.Address.ToString();

                    if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Skips the unspecified 0.x range, loopback 127.x, link-local 169.254.x,
                        // limited broadcast and multicast.
                        if (ip.StartsWith("0.") || ip.StartsWith("127.") || ip.StartsWith("169.254.") || ip == "255.255.255.255" ||
                            (addrBytes[0] & 0b11110000) == 0b11100000) // Ignore Multicast.
                        {
                            continue;
                        }
                    }
                    else if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // Skips the all-zero address, loopback ::1, link-local fe80::/10 and text
                        // starting "2001::"; for fe80::1 the bytes are FE 80, and 0x80 & 0xC0
                        // gives 0x80, so it matches.
                        if (addrBytes.All(x => x == 0) || ip == "::1" ||
                            (addrBytes[0] == 0xFE && (addrBytes[1] & 0xC0) == 0x80) || ip.StartsWith("2001::"))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Only IPv4 and IPv6 addresses are kept.
                        continue;
                    }

                    ips.Add((nameLower, ip));
                }
            }
            return ips;
        }
        catch (Exception e)
        {
            Log.Warn($"GetValidAdapterIps exception: {e}");
        }
        return new HashSet<(string Name, string Ip)>();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // In case something else has suspended (not initiated by the network change check), avoid processing.
        if (siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        HashSet<(string Name, string Ip)> newAdapterIps = GetValidAdapterIps();
        // An empty snapshot never replaces the stored one, so a brief loss of every adapter
        // followed by the same addresses raises no change event.
        if (newAdapterIps.Any() && !_adapterIps!.SetEquals(newAdapterIps))
        {
            Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                         $"After: {string.Join(", ", newAdapterIps)}");
            _adapterIps = newAdapterIps;
            OnIpAddressChange?.Invoke();
        }

        // Restarted after each check whatever its outcome, so the next check waits
        // NetworkCheckFrequency seconds unless ResetTimer rearms it sooner.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

        string? trustedDnsSuffix = tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");

        // Suffix-match details are logged only while not suspended, so they are not repeated on
        // every check during a suspension.
        bool logWhatYouFind = !_suspended;
        if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind))
        {
            if (_suspended)
            {
                return;
            }

            Log.Info("Running on a trusted network. Suspending.");
            // The flag is set only after the awaited handlers finish; if the invocation throws,
            // the exception leaves ProcessAsync with _suspended still false, and the next check
            // tries to suspend again.
            await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);
            _suspended = true;
        }
        else if (_suspended)
        {
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    /// <summary>
    /// A failure counts as the suffix being absent, so an error while suspended leads to a resume.
    /// </summary>
    private bool IsDnsSuffixPresent(string? trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            return systemInformationProvider.GetFilteredDnsSuffixes().ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception e)
        {
            string newErrorMessage = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {e.Message}";
            // The first occurrence of a message is logged as a warning and identical repeats at
            // Debug; a different message warns again.
            if (newErrorMessage != _loggedErrorMessage)
            {
                _loggedErrorMessage = newErrorMessage;
                Log.Warn(newErrorMessage);
            }
            else
            {
                Log.Debug(newErrorMessage);
            }

            return false;
        }
    }

    /// <summary>
    /// Called from the NetworkAddressChanged subscription; it rearms the check timer with a
    /// three-second buffer so ProcessAsync rechecks after an address change instead of waiting for
    /// the regular period.
    /// </summary>
    private void ResetTimer()
    {
        _checkDeviceNetworkRetryTimer.Reset();
        _checkDeviceNetworkRetryTimer.AddTimeoutBuffer((TimePassed)3);
    }

    public void Dispose()
    {
        // Does nothing if Initialize never ran.
        _networkChangeSubscription?.Dispose();
    }
}
