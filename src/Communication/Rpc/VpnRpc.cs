using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Communication.Rpc;

public class RpcError
{
    public int Code { get; set; }

    public string Message { get; set; } = "";

    public override string ToString() => $"{Code}: {Message}";
}

/// <summary>
/// The peer answered a request with an error.
/// </summary>
public class RpcException(RpcError error) : Exception(error.Message)
{
    public RpcError RpcError { get; } = error;
}

/// <summary>
/// The JSON-RPC link over the connection the factory opens; the service answers the peer's calls.
/// Each call blocks until the message is sent or answered.
/// </summary>
public class VpnRpc(object service, ITextCommunicationFactory factory)
{
    private JsonRpc? _rpc;

    /// <summary>
    /// Raised when the peer or the connection ends the link, not on <see cref="Close"/>.
    /// </summary>
    public event Action? OnDisconnected;

    /// <exception cref="IOException">The peer cannot be reached.</exception>
    public void Connect()
    {
        Close();
        var rpc = CommunicationHelper.CreateJsonRpc(factory.Open(), service);
        rpc.Disconnected += (_, _) =>
        {
            if (Interlocked.CompareExchange(ref _rpc, null, rpc) == rpc)
            {
                OnDisconnected?.Invoke();
            }
        };
        _rpc = rpc;
        rpc.StartListening();
    }

    public void Close() => Interlocked.Exchange(ref _rpc, null)?.Dispose();

    /// <summary>
    /// A failed send comes as an AggregateException.
    /// </summary>
    public void Notification(string method, object? parameter)
        => Rpc.NotifyWithParameterObjectAsync(method, parameter).Wait();

    /// <summary>
    /// The parameter object is the request's params. An error answer comes as a
    /// RemoteInvocationException inside an AggregateException, as do a failed send and the timeout.
    /// </summary>
    public void Request(string method, object? parameters, int? timeoutMilliseconds)
    {
        using var cancellation = timeoutMilliseconds is { } timeout
            ? new CancellationTokenSource(timeout)
            : CommunicationHelper.GetTimeoutTokenSource();
        Rpc.InvokeWithParameterObjectAsync(method, parameters, cancellation.Token).Wait();
    }

    /// <summary>
    /// The parameters are the request's positional params. An error answer comes as a
    /// RemoteInvocationException, a lost connection as an IOException.
    /// </summary>
    public T Request<T>(string method, params object?[] parameters)
    {
        using var cancellation = CommunicationHelper.GetTimeoutTokenSource();
        try
        {
            return Rpc.InvokeWithCancellationAsync<T>(method, parameters, cancellation.Token).GetAwaiter().GetResult();
        }
        catch (ConnectionLostException e)
        {
            throw new IOException(e.Message, e);
        }
    }

    private JsonRpc Rpc => _rpc ?? throw new IOException("Not connected.");
}
