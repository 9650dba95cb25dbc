/*
 * Wraps the JSON-RPC link to the VPN driver: outgoing calls go through SendNotification or the two
 * SendRequest helpers, and most public Handle methods turn driver reports into events. The
 * constructor passes this instance to the RPC service and hooks the link's disconnect to
 * HandleDisconnect, so both transport failures and remote drops end in a Disconnected status and
 * removal of any multi-user mapping. Multi-user mode is probed once at construction. The mapping
 * is added after a deploy that did not throw, and removed on undeploy, disconnect or close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Base.Exceptions;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Utility;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
	public partial class VpnDriverCommunication : IVpnDriver, IVpnDriverControlChannelCommunication
	{
		public delegate void PauseOrResumeDelegate(bool pause);

		public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

		private readonly VpnRpc _rpc;
		/// <summary>
		/// True only when shim_mum_enable returned OK; NO_DLL leaves it false silently, and any
		/// other result leaves it false with a warning.
		/// </summary>
		private readonly bool _isMultiClient;

		public event ErrorDelegate OnError;
		public event SiteStatusChangedDelegate OnSiteStatusChanged;
		public event CommunicationStatusChangedDelegate OnStatusChanged;
		public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;
		public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;
		public event PauseOrResumeDelegate OnPauseOrResumeReceived;
		public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

		public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
		{
			var service = new VpnDriverRpcService(this);
			_rpc = new VpnRpc(service, vpnDriverCommunicationFactory);
			_rpc.OnDisconnected += HandleDisconnect;
			JoinDriverInterfaces();

			SslWrapper.ShimMumResult res = SslWrapper.shim_mum_enable();
			if (res == SslWrapper.ShimMumResult.OK) {
				_isMultiClient = true;
				Log.Info("Multi-user mode enabled");
			} else if (res != SslWrapper.ShimMumResult.NO_DLL) {
				Log.Warn($"Multi-user install found, but filter failed to load, error={res}");
			}
		}

		public void HandlePauseResume(bool pause)
		{
			string pauseResume = pause ? "Pause" : "Resume";
			Log.Info($"'{pauseResume}' received from the driver.");
			OnPauseOrResumeReceived?.Invoke(pause);
		}

		public void HandleNetworkIdleStatus(uint secondsIdle)
		{
			Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
			OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
		}

		/// <summary>
		/// Status is reported Connected before the hello is sent; if the hello fails,
		/// SendNotification has already reported Disconnected, and HandleHello only logs the error.
		/// </summary>
		public void Connect()
		{
			_rpc.Connect();
			SetStatus(VpnDriverCommunicationStatus.Connected);
			HandleHello();
		}

		private void MumRemoveMapping()
		{
			if (_isMultiClient) {
				Log.Info("Removing multi-user mapping");
				SslWrapper.shim_mum_remove_mapping();
			}
		}

		private void MumAddMapping(string? ip)
		{
			if (_isMultiClient && ip != null) {
				Log.Info($"Adding multi-user mapping for {ip}");
				SslWrapper.shim_mum_add_mapping(ip);
			}
		}


		public void Close()
		{
			HandleDisconnect();
			_rpc.Close();
			MumRemoveMapping();
		}

		/// <summary>
		/// The mapping uses the first site's allocated IPv4 and is added only if the deploy request
		/// did not throw, so Sites must hold at least one entry.
		/// </summary>
		public void Deploy(SiteConfig siteConfig)
		{
			Log.Trace("deploy");
			SendRequest("deploy", siteConfig);
			MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
		}

		public void UnDeploy()
		{
			Log.Trace("undeploy");
			// Sent as a notification, so no reply is awaited before the mapping is removed.
			SendNotification("undeploy", null);
			MumRemoveMapping();
		}

		public void Disconnect(DisconnectedGateway disconnectedGateway)
		{
			Log.Trace("disconnect");
			SendNotification("disconnect", disconnectedGateway);
		}

		public void SetLogLevel(LogLevel logLevel)
		{
			Log.Trace("setloglevel");
			// A remote error makes the generic SendRequest raise OnError and return default(int),
			// which is 0, so no exception follows; only a nonzero reply throws here.
			int exitCode = SendRequest<int>("setloglevel", logLevel.ToString());
			if (exitCode != 0) {
				throw new OperationFailedException("Couldn't set loglevel");
			}
		}

		public void LogExtraInfo()
		{
			Log.Trace("log-extra-info");

			try {
				// Waits at most 1000 ms, and any failure is only logged, including a transport
				// error that has already closed the link.
				SendRequest("log-extra-info", null, 1000);
			} catch (Exception) {
				Log.Warn("Failed to request logging of extra information.");
			}
		}

		private void HandleDisconnect()
		{
			SetStatus(VpnDriverCommunicationStatus.Disconnected);
			MumRemoveMapping();
		}

		private void SetStatus(VpnDriverCommunicationStatus status)
		{
			NotifyOnStatusChanged(status);
		}

		private void SendNotification(string method, object? parameter)
		{
			try {
				_rpc.Notification(method, parameter);
			} catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException) {
				HandleDisconnect();
				throw new IOException(e.Message);
			}
		}

		private void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
		{
			try {
				_rpc.Request(method, parameters, timeoutMilliseconds);
			} catch (AggregateException ae) when (ae.InnerException is RemoteInvocationException remoteInvocationException) {
				HandleError((VpnErrorCode)remoteInvocationException.ErrorCode, remoteInvocationException.Message);
				throw new RpcException(new RpcError {
					Code = remoteInvocationException.ErrorCode,
					Message = remoteInvocationException.Message,
				});
			} catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException) {
				// Unlike the notification path, a failed request also closes the RPC link.
				_rpc.Close();
				HandleDisconnect();
				throw new IOException(e.Message);
			}
		}

		private T SendRequest<T>(string method, params dynamic[] parameters)
		{
			try {
				return _rpc.Request<T>(method, parameters);
			} catch (RemoteInvocationException remoteInvocationException) {
				HandleError((VpnErrorCode)remoteInvocationException.ErrorCode, remoteInvocationException.Message);
				return default;
			} catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException) {
				HandleDisconnect();
				throw new IOException(e.Message);
			}
		}

		public void HandleOnLogDelegate(string logMessage)
		{
			Log.Debug($"Log:{logMessage}");
		}

		public void HandleError(VpnErrorCode vpnErrorCode, string message)
		{
			OnError?.Invoke(vpnErrorCode, message);
		}

		public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string? ip4, string? ip6)
		{
			// The check keeps the sites from being serialized to JSON when debug logging is off.
			if (Log.IsDebugEnabled) {
				Log.Debug($"OnStatus: '{sites.ToJson()}'");
			}

			NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
		}

		public void SendToMessage(VpnDriverControlChannelMessageContract contract)
		{
			if (Log.IsTraceEnabled) {
				Log.Trace($"'{contract.ToJson()}'");
			}
			// The caller's contract is changed in place, with whatever Id it carried replaced by a
			// fixed value.
			contract.Id = "staticid";
			SendNotification("send-to", contract);
		}

		public void HandleOnSendToMessage(string id, string siteId, object message)
		{
			if (Log.IsDebugEnabled) {
				Log.Debug($"'{id}', '{siteId}', '{message.ToJson()}'");
			}

			// The message id is only logged; subscribers get the site id and payload.
			OnSendToMessageReceived?.Invoke(siteId, message);
		}

		public void HandleOnSendToError(string id, string siteId)
		{
			Log.Debug($"'{id}', '{siteId}'");
			OnSendToErrorReceived?.Invoke(siteId);
		}

		public void HandleHello()
		{
			try {
				SendNotification("hello", null);
			} catch (IOException e) {
				Log.Warn($"Unable to send notification '{e.Message}'");
			}
		}

		private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
		{
			OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
		}

		private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
		{
			OnStatusChanged?.Invoke(status);
		}
	}
}
