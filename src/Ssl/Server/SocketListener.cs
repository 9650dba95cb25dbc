/*
 * Accepts incoming TCP connections on a socket built by a subclass and hands each one, wrapped in
 * a SocketCommunication, to OnConnectionOpen subscribers. Start builds the listener first and then
 * runs an accept loop on a pool task that lives while _running is true. If the listener fails
 * during an accept, the loop logs the error and rebuilds the listener; when _quitOnConnectionLost
 * is set, the loop ends after the first accepted connection. Dispose clears _running and disposes
 * the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Ssl.Server;

public abstract class SocketListener : ICommunicationServer
{
    private readonly string _name;
    /// <summary>
    /// When true, accepting stops after the first connection is handed out.
    /// </summary>
    private readonly bool _quitOnConnectionLost;
    private Socket? _listenerSocket;
    private bool _running;

    protected SocketListener(string name, bool quitOnConnectionLost = true)
    {
        _name = name;
        _quitOnConnectionLost = quitOnConnectionLost;
    }

    public event ConnectionOpenDelegate? OnConnectionOpen;

    public virtual void Dispose()
    {
        Log.Debug(_name.CreateCallerLog("Disposing"));
        _running = false;
        _listenerSocket?.Dispose();
    }

    public void Start()
    {
        // The listener must exist before the loop starts, because the loop dereferences
        // _listenerSocket without a null check.
        StartNewListener();
        StartAcceptTask();
    }

    private void StartAcceptTask()
    {
        _running = true;
        Task.Run(async () =>
        {
            while (_running)
            {
                try
                {
                    var socket = await _listenerSocket!.AcceptAsync();
                    if (socket != null)
                    {
                        NotifyOnConnectionOpen(new SocketCommunication(socket, _name));
                        if (_quitOnConnectionLost)
                        {
                            _running = false;
                            break;
                        }
                    }
                }
                catch (SocketException e)
                {
                    // After Dispose has cleared _running, the failing accept is expected, and
                    // continue lets the while condition end the loop instead of rebuilding the
                    // listener.
                    if (!_running)
                        continue;
                    Log.Warn(_name.CreateCallerLog($"Listener stopped working unexpectedly: '{e.Message}'."));
                    StartNewListener();
                }
            }
        });
    }

    private void StartNewListener()
    {
        try
        {
            Log.Debug(_name.CreateCallerLog("Prepare listening."));
            _listenerSocket = CreateListenerSocket();
            // A backlog of int.MaxValue asks for the largest queue of pending connections; the
            // operating system caps it at its own limit.
            _listenerSocket.Listen(int.MaxValue);
            Log.Info(_name.CreateCallerLog($"Started listening on '{_listenerSocket.LocalEndPoint}'."));
        }
        catch (SocketException e)
        {
            Log.Fatal(_name.CreateCallerLog($"Couldn't start listening due to '{e.Message}'."));
            // Socket errors reach callers as IOException; any other exception is logged and
            // rethrown unchanged.
            throw new IOException("Couldn't start listening socket.");
        }
        catch (Exception e)
        {
            Log.Fatal(_name.CreateCallerLog($"Error during listener start: '{e.Message}'."));
            throw;
        }
    }

    private void NotifyOnConnectionOpen(ICommunication socket)
        => OnConnectionOpen?.Invoke(socket);

    protected abstract Socket CreateListenerSocket();
}
