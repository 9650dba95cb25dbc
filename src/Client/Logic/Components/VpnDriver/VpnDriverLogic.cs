/*
 * Drives the VPN driver from a polling loop: Process is called with the current time, and a retry
 * timer decides whether a cycle runs. A cycle connects when prerequisites are met, pushes the log
 * level, and then either closes the connection or syncs the site configuration, depending on
 * prerequisites. It also applies site updates queued by driver events and reports disconnected
 * gateways. Driver events are handled apart from the processing thread, so the queued site
 * snapshot is shared under a lock on the site status provider. Status is reset to Working at each
 * Process call and becomes Idle only after a cycle succeeds with the driver in sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Base.Types;
using Shared.Extensions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
	public class VpnDriverLogic
	{
		public delegate void VpnDriverSettingsChangedDelegate(bool connected, string? ipV4, string? ipV6);
		public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
		
		public event VpnDriverSettingsChangedDelegate? OnVpnStatusUpdated;
		public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
		
		public LogicStatus Status { get; private set; }

		/// <summary>
		/// Mirrors the last connection event that was not ignored for suspension; site updates are
		/// dropped while it is false.
		/// </summary>
		private bool _connected;
		private string? _ipV4;
		private string? _ipV6;

		private readonly IVpnDriver _vpnDriver;
		private readonly RetryTimer _vpnDriverReconnectRetryTimer;
		private readonly ISiteStatusProvider _siteStatusProvider;
		private readonly ICertificateProvider _certificateProvider;
		private readonly string _debugName;
		/// <summary>
		/// Set after a fresh connect or a log level change, and cleared only once SetLogLevel
		/// succeeds, so a failed attempt is retried on the next cycle.
		/// </summary>
		private bool _trySetLogLevel;
		/// <summary>
		/// Set in each cycle where prerequisites hold, so losing them closes the connection once
		/// rather than on every cycle.
		/// </summary>
		private bool _canUnDeploy;
		/// <summary>
		/// Latest site snapshot from the driver, read and written only under the lock on
		/// _siteStatusProvider; null means nothing is pending.
		/// </summary>
		private Sites.Types.Sites? _updatedSites;

		public VpnDriverLogic(IVpnDriver vpnDriver
			, RetryTimer reconnectRetryTimer
			, ISiteStatusProvider siteStatusProvider
			, ICertificateProvider certificateProvider)
		{
			Status = LogicStatus.Working;
			_debugName = vpnDriver.DriverName;
			_vpnDriver = vpnDriver;
			_vpnDriverReconnectRetryTimer = reconnectRetryTimer;
			// Inactive, so the first Process works at once; each successful cycle sets it inactive
			// again, so only a failed cycle waits for the timeout.
			_vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
			_siteStatusProvider = siteStatusProvider;
			_certificateProvider = certificateProvider;
			_vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
			_vpnDriver.OnError += HandleError;
			_vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
			_vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
			_siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
			Log.OnLogLevelChanged += HandleLogLevelChanged;
		}

		public void Dispose()
		{
			_vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
			_vpnDriver.OnError -= HandleError;
			_vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
			_vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
			_siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
			Log.OnLogLevelChanged -= HandleLogLevelChanged;
			Log.Info(LogExtensions.CreateCallerLog(_debugName, "Closing connection."));
			_vpnDriver.Close();
		}

		public void Process(Time currentTime)
		{
			Status = LogicStatus.Working;
			// Status was already set to Working above, so a skipped cycle still reports Working.
			if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime)) {
				return;
			}

			try {
				_vpnDriverReconnectRetryTimer.RestartTimer(currentTime);

				// ProcessInternal returns true on every path that does not throw, so only an
				// exception skips resetting the timer behavior below.
				if (ProcessInternal()) {
					_vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
					if (!_vpnDriver.OutOfSync) {
						Status = LogicStatus.Idle;
					}
				}
			} catch (IOException e) {
				// IO and RPC errors are logged and swallowed so the loop retries, while format and
				// not-implemented errors escape as ApiVersionIncompatibleException.
				Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Connection failed. Reason '{e.Message}'."));
			} catch (RpcException e) {
				Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Unexpected RPC error received. Error '{e.RpcError}'."));
			} catch (FormatException e) {
				throw new ApiVersionIncompatibleException(e.Message, e);
			} catch (NotImplementedException e) {
				throw new ApiVersionIncompatibleException(e.Message, e);
			}
		}

		public void LogExtraInfo()
		{
			_vpnDriver.LogExtraInfo();
		}

		private bool ProcessInternal()
		{
			if (!_vpnDriver.Connected) {
				if (!_siteStatusProvider.ArePrerequisitesFulfilled()) {
					// With no connection and prerequisites unmet, the cycle ends here without
					// applying queued sites or reporting disconnected gateways.
					return true;
				}

				Log.Info(LogExtensions.CreateCallerLog(_debugName, "Connecting."));
				_vpnDriver.Connect();
				_trySetLogLevel = true;
			}

			if (_trySetLogLevel) {
				var currentLogLevel = Log.Level;
				Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Setting log level to '{currentLogLevel}'."));
				_vpnDriver.SetLogLevel(currentLogLevel);
				_trySetLogLevel = false;
			}

			if (!_siteStatusProvider.ArePrerequisitesFulfilled()) {
				if (_canUnDeploy) {
					Log.Info(LogExtensions.CreateCallerLog(_debugName, "Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
					// Losing prerequisites while connected closes the whole driver connection
					// rather than sending an undeploy.
					_vpnDriver.Close();
					_canUnDeploy = false;
				}
			} else {
				_canUnDeploy = true;
				// Sync site config in case it has been updated. 
				if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null) {
					// Called on every cycle where prerequisites hold and the driver is connected,
					// not only after a config update.
					_vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
				}
			}

			lock (_siteStatusProvider) {
				if (_updatedSites != null) {
					Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Applying site updates from the driver."));
					_siteStatusProvider.Sites = _updatedSites;
					// Sites have been applied. Set _updatedSites to null
					// to prevent applying them again.
					_updatedSites = null;
				}
			}

			List<DisconnectedGateway> disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
			if (disconnectedSites.Count > 0) {
				_vpnDriver.GatewayDisconnected(disconnectedSites);
			}

			return true;
		}
		
		private void HandleError(VpnErrorCode code, string message)
		{
			if (_siteStatusProvider.Suspended) {
				Log.Debug("Ignoring driver error because this session is suspended");
				return;
			}
			Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Error: '{code}'. Message: {message}"));
			var isBadClientCertificate = code.IsBadClientCertificate();
			// A bad client certificate forces a VPN certificate renewal, unless a NextCaCert
			// renewal is already requested, in which case that request is left in place.
			if (isBadClientCertificate && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert) {
				Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Rejected the VPN certificate with '{message}'. Will renew it."));
				_certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
			}
		}

		private void HandleNetworkIdleStatus(uint secondsIdle)
		{
			if (_siteStatusProvider.Suspended) {
				Log.Debug("Ignoring idle timeout update because this session is suspended");
				return;
			}
			OnNetworkIdleStatus?.Invoke(secondsIdle);
		}
		
		private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
		{
			if (_siteStatusProvider.Suspended) {
				Log.Debug("Ignoring site update because this session is suspended");
				return;
			}

			if (!_connected) {
				Log.Debug("Ignoring site update because driver disconnect is ongoing");
				return;
			}

			string sitesLogString = string.Join(";", sites.Statuses);
			Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Statuses: '{sitesLogString}'"));
			// Only the latest snapshot is kept: with two updates between cycles, the first is
			// discarded and the second is applied. The IP addresses and the event below are
			// updated at once, outside the lock.
			lock (_siteStatusProvider) {
				if (_updatedSites != null) {
					Log.Debug("Got new sites updated. Ignoring queued.");
				}
				// We save the incoming site updates to be applied from the processing thread.
				// This means that sites can only be updated once after each process.
				_updatedSites = sites;
			}

			_ipV4 = ip4;
			_ipV6 = ip6;
			OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
		}

		private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
		{
			if (_siteStatusProvider.Suspended) {
				Log.Debug("Ignoring site config update because this session is suspended");
				return;
			}
			// Status needs to be set to Working in order to force a process cycle.
			Status = LogicStatus.Working;
		}

		private void VpnDriverOnConnectionChanged(bool connected)
		{
			// Suspended sessions leave _connected unchanged and clear nothing.
			if (_siteStatusProvider.Suspended) {
				Log.Debug("Ignoring driver connection update because this session is suspended");
				return;
			}

			if (!connected) {
				// Clearing the queue under the same lock keeps a snapshot queued before the
				// disconnect from being applied over the all-disconnected state.
				lock (_siteStatusProvider) {
					_updatedSites = null;
					// No longer connected to vpnd -> all sites must be disconnected.
					_siteStatusProvider.SetAllSitesDisconnected();
				}
			}

			_connected = connected;
			OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
		}

		private void HandleLogLevelChanged(LogLevel logLevel)
		{
			// Only flags the change; the level is sent on the next cycle that gets past the
			// connect step.
			_trySetLogLevel = true;
		}
	}
}
