/*
 * Wraps one native TLS connection handle from SslWrapper as an ICommunication: Connect resolves
 * the target and opens the handle, and Send and Read move byte arrays through it. A handle value
 * of 0 means not connected, so Connect refuses a nonzero handle and Send and Read refuse zero. A
 * failed write or read disposes the handle before throwing. Dispose runs under a lock and zeroes
 * the handle, so repeated or concurrent calls disconnect only once.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Ssl.Exceptions;
using Shared.Utility.Url;
using Shared.Vpn;

namespace Shared.Ssl;

public class SslSocket : ICommunication, IDisposable
{
    private readonly int _timeout;
    private readonly Uri _url;
    private readonly string _validationCertificate;
    private readonly SpaConfig _spa;
    private readonly string? _overrideSrcIp;
    private readonly string _debugName;
    private uint _czHandle;
    private DateTime _connectionTime;
    private readonly object _disposeLock;

    public SslSocket(Uri url, string validationCertificate, SpaConfig spa, string overrideSrcIp = null, int? timeout = null, string debugName = "")
    {
        _url = url;
        _validationCertificate = validationCertificate;
        _spa = spa;
        _overrideSrcIp = overrideSrcIp;
        _debugName = debugName;
        // A null timeout becomes 10, and Read adds its extraTimeout to this value.
        _timeout = timeout ?? 10;
        _disposeLock = new object();
    }

    public void Connect(string? ipAddress = null)
    {
        if (_czHandle != 0)
        {
            Log.Debug(DebugInformation() + " : Connect: Connecting on a already used czHandle");
            throw new InvalidOperationException("There is already existing handle.");
        }

        string serverLayer3Name = "";
        string serverLayer3Ip = _url.Host;
        // An explicit ipAddress skips the lookup; a failed lookup throws DnsNotResolvedException.
        var ip = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
        if (ip == null)
        {
            throw new DnsNotResolvedException("Failed to resolve hostname.");
        }

        // IPv6 literals are bracketed so they compare equal to Uri.Host, which keeps the brackets;
        // for example, lookup result '::1' for host '[::1]' becomes '[::1]' and matches.
        if (ip.Contains(":"))
        {
            ip = "[" + ip + "]";
        }

        if (ip != _url.Host)
        {
            if (!_url.Host.Contains(":") && !IPAddress.TryParse(_url.Host, out _))
            {
                serverLayer3Name = _url.Host;
            }

            serverLayer3Ip = ip;
        }

        // Brackets are stripped for the native side, so '[::1]' is passed as '::1'.
        serverLayer3Ip = serverLayer3Ip.Replace("[", "").Replace("]", "");

        Log.Info($"Trying to connect '{serverLayer3Name}/{serverLayer3Ip}' with SPA key name '{_spa?.Name}'.");

        // SPA is requested in 'udp-tcp' mode only when a SpaConfig was given; otherwise the mode
        // is 'none' and the name and key are null.
        string mode = _spa == null ? "none" : "udp-tcp";

        _czHandle = SslWrapper.shim_connect(_url.Host, serverLayer3Name, serverLayer3Ip, _url.Port,
            _timeout, false, false, false, null,
            _validationCertificate, mode, _spa?.Name, _spa?.Key,
            _overrideSrcIp, null, null, out var vpnDriverError);
        // A zero handle from the native connect means failure, and the driver error code becomes
        // the thrown exception.
        if (_czHandle == 0)
        {
            Log.Info(DebugInformation() + " : Connection failed. " + vpnDriverError.ToLogString());

            throw vpnDriverError.VpnErrorCode.ToException();
        }

        Log.Debug(DebugInformation() + " : Connect: Connected " + _debugName);
        _connectionTime = DateTime.Now;
    }

    public void Send(byte[] data)
    {
        if (_czHandle == 0)
        {
            Log.Debug(DebugInformation() + " : Send: Tried to send on a closed socket");
            throw new SslConnectException("Socket is not connected.");
        }

        // The dump happens before the write because the array is cleared right after it.
        if(Log.IsDumpEnabled)
        {
            var dataString = BufferAsString(data);
            Log.Dump($"{DebugInformation()} : Send: octetCount {data.Length}, data: '{dataString}'");
        }
        var octetsWritten = SslWrapper.shim_write(_czHandle, data, data.Length, _timeout);
        // Clear data, since it is sensitive and no longer needed.
        Array.Clear(data, 0, data.Length);

        // Any short write counts as failure: the native error is logged, the handle is closed, and
        // a localized connection-failure message is thrown.
        if (octetsWritten != data.Length)
        {
            SslWrapper.shim_get_last_error(_czHandle, out var error);
            LogErrorMaybe($"{DebugInformation()}: Send failed. Bytes written '{octetsWritten}' is not equal to '{data.Length}'. {error.ToLogString()}");
            Dispose();
            throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
        }
    }

    private static bool IsPrintableString(string str)
        => !str.Any(c => char.IsControl(c) && c != '\n' && c != '\r');

    /// <summary>
    /// Shows the bytes as UTF-8 text when they hold no control characters other than newlines;
    /// otherwise it uses Base64, so a buffer with a tab or a NUL byte is shown as Base64.
    /// </summary>
    private static string BufferAsString(byte[] buffer)
    {
        var dataString = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
        if(IsPrintableString(dataString))
            return dataString;

        return Convert.ToBase64String(buffer);
    }

    public byte[] Read(int extraTimeout = 0)
    {
        if (_czHandle == 0)
        {
            Log.Debug(DebugInformation() + " : Read: Tried to read on a closed socket.");
            throw new SslConnectException("Socket is not connected.");
        }

        // One read returns at most 16384 bytes, and a zero or negative count is treated as
        // failure.
        var receivedBuffer = new byte[16384];
        var octetCount = SslWrapper.shim_read(_czHandle, receivedBuffer, receivedBuffer.Length, _timeout + extraTimeout);

        if (octetCount > 0)
        {
            var buffer = new byte[octetCount];
            Array.Copy(receivedBuffer, buffer, octetCount);
            // The result is trimmed to the octet count, and the scratch buffer is cleared before
            // returning.
            Array.Clear(receivedBuffer, 0, receivedBuffer.Length);

            if (Log.IsDumpEnabled)
            {
                var dataString = BufferAsString(buffer);
                Log.Dump($"{DebugInformation()} : Read: octetCount {octetCount}, data: '{dataString}'");
            }

            return buffer;
        }

        SslWrapper.shim_get_last_error(_czHandle, out var error);

        LogErrorMaybe(DebugInformation() + ": Read failed: '" + error.ToLogString() + "'");
        Dispose();
        throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
    }

    private string DebugInformation()
    {
        var thread = Thread.CurrentThread.ManagedThreadId;
        return $"{_debugName} {PrintAddress()} H{_czHandle} [[{thread}]]";
    }

    public void Dispose()
    {
        lock (_disposeLock)
        {
            if (_czHandle != 0)
            {
                Log.Debug(DebugInformation() + " : Dispose " + _debugName);
                SslWrapper.shim_disconnect(_czHandle);
                _czHandle = 0;
            }
        }
    }

    private string PrintAddress()
    {
        var message = "";
        if(_url != null)
        {
            message += " (" + _url.Host + ":" + _url.Port + ")";
        }
        return message;
    }

    /// <summary>
    /// Failures within 10 seconds of connecting are logged at Info, and later ones at Debug.
    /// </summary>
    private void LogErrorMaybe(string error)
    {
        // log debug if error happened more than 10s after the connection was made
        if(_connectionTime < DateTime.Now.Subtract(new TimeSpan(0, 0, 10)))
            Log.Debug(error);
        else
            Log.Info(error);
    }
}
