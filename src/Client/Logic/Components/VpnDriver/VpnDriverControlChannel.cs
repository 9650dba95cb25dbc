/*
 * Gives one site its own text message stream over the shared driver connection. Incoming
 * control-channel messages for other site ids are dropped, and matching ones are serialized to
 * JSON and queued until ReadMessageAsync takes them. Outgoing text is buffered until a newline
 * arrives, then parsed as JSON and sent with this site's id. A lost connection, a send-to error
 * for this site, or Dispose cancels pending and later reads, which surface as IOException.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Base.Stream.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver
{
	public class VpnDriverControlChannel : ITextMessageCommunication
	{
		private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
		private readonly string _siteId;

		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
		/// <summary>
		/// Unbounded, so the event handler never blocks; after Dispose completes the writer,
		/// TryWrite just returns false.
		/// </summary>
		private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
	
		// For the sender (write) side
		private string _sendBuffer = "";
		private readonly object _writeLock = new object();

		public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
		{
			_siteId = siteId;
			_vpnDriverCommunication = vpnDriverCommunication;
			vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
			vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
			vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
		}

		private void FilterIncomingMessage(string siteId, object message)
		{
			if (siteId != _siteId) {
				return;
			}
			
			string text = message.ToJson();
			try {
				// Enqueue it for the local read side
				// ignore failed write
				_incomingMessages.Writer.TryWrite(text);
			}
			catch (InvalidOperationException){}
		}

		private void ConnectionChanged(bool connected)
		{
			if (!connected) {
				_cancellationTokenSource.Cancel();
			}
		}

		private void Disconnect(string siteId)
		{
			if (siteId != _siteId) {
				return;
			}
			_cancellationTokenSource.Cancel();
		}

		public async Task<string> ReadMessageAsync()
		{
			try {
				return  await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
			} catch (OperationCanceledException) {
				throw new IOException($"'{_siteId}': vpnd connection is lost.");
			} catch (ChannelClosedException) {
				throw new IOException($"'{_siteId}': connection already closed.");
			}
		}


		public void SendMessage(string message)
		{
			lock (_writeLock) {
				_sendBuffer += message;
				// Without a newline the text stays buffered; for example, "{\"a\":" followed by
				// "1}\n" is sent as one message on the second call.
				int index = _sendBuffer.IndexOf('\n');
				if (index == -1) {
					return;
				}

				var msg = _sendBuffer;
				_sendBuffer = "";

				// The whole buffer is parsed as one document and has already been cleared, so text
				// that is not valid JSON throws here and is lost.
				var parsedMessage = JsonDocument.Parse(msg);
				var contract = new VpnDriverControlChannelMessageContract {
					SiteId = _siteId,
					Message = parsedMessage
				};
				_vpnDriverCommunication.SendControlChannelMessage(contract);
			}
		}
	
		/// <summary>
		/// Runs the synchronous send on the thread pool; the lock keeps concurrent sends from
		/// interleaving their buffer updates.
		/// </summary>
		public Task SendMessageAsync(string message)
		{
			return Task
				.Run(() => SendMessage(message));
		}

		/// <summary>
		/// When the ITextMessageCommunication is disposed, the channel closes.
		/// </summary>
		public void Dispose()
		{
			try {
				_cancellationTokenSource.Cancel();
				_incomingMessages.Writer.Complete();
			} catch (ThreadAbortException){}
		}
	}
}
