/*
 * Sends login, token-update and unreachable-sites requests to the gateway over a StreamJsonRpc
 * connection and reports each outcome through a request handler instead of a returned task. Each
 * request stamps the API version onto its contract and is invoked with a timeout token. A
 * continuation then turns the finished task into an AsyncRequestResult: success, an IOException on
 * cancellation, or an exception mapped from the server's error code. The token ids recorded by the
 * login and update calls are shared state read when those exceptions are built, so a failure
 * reports the ids sent most recently. Disconnects, whether from the RPC library or from Dispose,
 * set Connection to Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClient : IControlChannelClient, IDisposable
    {
        private readonly JsonRpc _rpc;

        /// <summary>
        /// Numeric codes carried in the gateway's error responses; ConvertFromErrorCode casts the
        /// raw integer to this enum, so these values must match what the gateway sends.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession = 0,
            ServerError = 1,
            InvalidMessage = 2,
            ClaimsTokenInvalid = 3,
            EntitlementTokenInvalid = 4,
            ClaimsTokenExpired = 5,
            EntitlementTokenExpired = 6,
            EntitlementTokenRevoked = 7,
            ClaimsTokenRevoked = 8,
            UntrustedClaimsTokenInvalid = 9
        }

        /// <summary>
        /// Ids of the tokens sent last; ConvertFromErrorCode passes them into the token exceptions
        /// it creates.
        /// </summary>
        private string _claimsTokenId;
        private string _entitlementTokenId;
        private readonly int _apiVersion;
        private readonly string _debugName;

        public ControlChannelClient(JsonRpc rpc, int apiVersion,
            string debugName)
        {
            // Connection starts as Connected, and only HandleDisconnect changes it.
            Connection = Connection.Connected;
            _apiVersion = apiVersion;
            _debugName = debugName;

            _rpc = rpc;
            _rpc.Disconnected += HandleDisconnect;
        }

        public Connection Connection { get; private set; }

        public void Dispose()
        {
            // Unsubscribing first means disposing the rpc does not route into HandleDisconnect.
            // The direct call below then marks the channel disconnected with null arguments, which
            // skips the lost-connection log message.
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();

            HandleDisconnect(null, null);
        }

        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken,
            DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));

            // The ids are stored before the request is sent, so an error from this login reports
            // these tokens.
            _claimsTokenId = claimsToken.Info.TokenId;
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

            var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };

            // Returns at once; the continuation in BeginRequest delivers the result to this
            // handler later.
            return BeginRequest<bool>("login", contract);
        }

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken,
            DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));

            // Any token may be null here. A null token leaves its stored id unchanged and sends a
            // null field. For example, updating only the entitlement token keeps the earlier
            // claims-token id for error reports.
            if (claimsToken != null)
            {
                _claimsTokenId = claimsToken.Info.TokenId;
            }

            if (entitlementToken != null)
            {
                _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            }

            var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = deviceClaimsToken != null ? TokenParser.CreateDeviceClaimsToken(deviceClaimsToken) : null,
                EntitlementToken = entitlementToken?.Raw
            };

            return BeginRequest<bool>("update-tokens", contract);
        }

        public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));

            var contract = new UnreachableSitesContract {Sites = siteNames};

            // The handler is not returned, so the caller never sees this request's result.
            BeginRequest<bool>("unreachable-sites", contract);
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
            Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        private ControlChannelRequestHandler BeginRequest<T>(
            string method,
            IGatewayContract data)
        {
            // Writes the version onto the caller's contract object itself before it is serialized.
            data.Version = _apiVersion;

            var handler = new ControlChannelRequestHandler(_debugName);

            // The timeout source lives until the call completes, so the timeout can cancel it.
            var cancellationTokenSource = CommunicationHelper.GetTimeoutTokenSource();
            // The call is not awaited. Because the continuation takes CancellationToken.None and
            // the default scheduler, it runs on the thread pool in every case, including when the
            // timeout cancels the call.
            _rpc.InvokeWithParameterObjectAsync<T>(method, data, cancellationTokenSource.Token)
                .ContinueWith(task =>
                {
                    // Disposed only here, after the call has finished in any state.
                    cancellationTokenSource.Dispose();
                    Log.Debug(_debugName.CreateCallerLog($"Request '{method}' completed."));

                    if (task.IsFaulted)
                    {
                        // Unwraps the AggregateException to its first inner exception. If there is
                        // none, the aggregate itself goes through, ConvertFromErrorCode maps it to
                        // null, and the result is a failure without an exception.
                        var exception = task.Exception.InnerException ?? task.Exception;

                        handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false,
                            ConvertFromErrorCode(exception)), method);
                    }
                    else if (task.IsCanceled)
                    {
                        // A timeout surfaces as cancellation and is reported as a bare
                        // IOException, the same type a lost connection produces.
                        handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false,
                            new IOException()), method);
                    }
                    else
                    {
                        // Any value the server returns is ignored; only completion counts as
                        // success.
                        handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(true, null), method);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            return handler;
        }

        private Exception ConvertFromErrorCode(Exception e)
        {
            // Both RPC exception kinds carry a numeric code that is cast to the enum. For example,
            // a RemoteInvocationException with ErrorCode 5 becomes ClaimsTokenExpired and then a
            // NewClaimsTokenRequiredException carrying _claimsTokenId. A lost connection becomes
            // an IOException, and any other exception becomes null.
            return e switch
            {
                RpcException exception => ConvertFromErrorCode(
                    (ControlChannelErrorCodes)exception.RpcError.Code,
                    exception),
                RemoteInvocationException exception => ConvertFromErrorCode(
                    (ControlChannelErrorCodes)exception.ErrorCode,
                    exception),
                ConnectionLostException => new IOException(),
                _ => null
            };
        }

        private Exception ConvertFromErrorCode(
            ControlChannelErrorCodes code,
            Exception e)
        {
            // Codes grouped under one case produce the same exception. InvalidMessage has no case,
            // so it falls to default, as does any code outside the enum, such as a standard
            // JSON-RPC code.
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                    return new InvalidDeviceClaimsException(code.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(_debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);
                default:
                    return new OperationFailedException(_debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
            }
        }

        /// <summary>
        /// Both arguments are null when this is called from Dispose.
        /// </summary>
        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));

            if (args != null)
            {
                var message = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";

                // Stream errors are logged only at debug level; every other reason is logged as a
                // warning.
                if (args.Reason == DisconnectedReason.StreamError)
                {
                    Log.Debug(message);
                }
                else
                {
                    Log.Warn(message);
                }
            }

            Connection = Connection.Disconnected;
        }
    }
}
