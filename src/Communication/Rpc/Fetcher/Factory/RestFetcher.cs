/*
 * Sends HTTP/1.1 requests over one cached SslSocket and parses the responses by hand. Fetch and
 * UploadAsync both go through Exchange, which builds the request and holds _lock for the whole
 * send and receive, so two threads never interleave on the socket. SendAndReceive gets the socket
 * from GetSocket, which opens one when none is cached, reads the header block, then reads the body
 * by chunked encoding or by Content-Length. ResetConnection drops the socket on Dispose, on a
 * Connection: close answer, on a malformed response and before the one retry of a failed reused
 * connection.
 */
using System.Text;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// HTTP/1.1 over one kept-alive <see cref="SslSocket"/>, with JSON bodies. A request that fails on a
/// connection that was already used is sent once more on a new connection, since the server may
/// have closed the idle one.
/// </summary>
public class RestFetcher(Uri baseUrl, string? caCertificate, Func<string?> overrideSrcIp, int timeout, int apiVersion)
    : IRestFetcher
{
    /// <summary>
    /// Marks the end of the header block; its index in the received bytes is the header length, and
    /// the body starts four bytes after it.
    /// </summary>
    private const string HeaderEnd = "\r\n\r\n";
    /// <summary>
    /// Guards _socket and every exchange on it; Monitor locks are reentrant, so ResetConnection and
    /// GetSocket can run while Exchange already holds the lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Null before the first request or Connect and again after each reset; the next request then
    /// opens a new connection.
    /// </summary>
    private SslSocket? _socket;

    public void Connect()
    {
        lock (_lock)
        {
            GetSocket();
        }
    }

    public void ResetConnection()
    {
        lock (_lock)
        {
            _socket?.Dispose();
            _socket = null;
        }
    }

    public void Dispose() => ResetConnection();

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new()
    {
        // The location must contain a colon: "GET:/users?id=1" splits at index 3 into "GET" and
        // "/users?id=1"; with no colon IndexOf gives -1 and the slice throws
        // ArgumentOutOfRangeException.
        var separator = location.IndexOf(':');
        var body = data == null ? null : Encoding.UTF8.GetBytes(data.ToJson());
        var response = Exchange(location[..separator], location[(separator + 1)..], "application/json", body, header, extraTimeout);
        // An empty or blank 2xx body, as from a 204, yields a default-constructed TOut, which is
        // why TOut needs new().
        return string.IsNullOrWhiteSpace(response) ? new TOut() : response.ToObject<TOut>();
    }

    /// <summary>
    /// The whole file is read into memory and posted raw; uri goes straight into the request line
    /// as the path, and the answer body is discarded.
    /// </summary>
    public Task UploadAsync(string uri, string filePath, AuthorizationHeader header)
        => Task.Run(() => Exchange("POST", uri, "application/octet-stream", File.ReadAllBytes(filePath), header, 0));

    private SslSocket GetSocket()
    {
        if (_socket == null)
        {
            var socket = new SslSocket(baseUrl, caCertificate, null, overrideSrcIp(), timeout, "controller");
            // _socket is set only after Connect succeeds, so a failed connect leaves it null and
            // the next call tries again; overrideSrcIp is asked anew for each new connection.
            socket.Connect();
            _socket = socket;
        }

        return _socket;
    }

    private string Exchange(string method, string path, string contentType, byte[]? body, AuthorizationHeader? header, int extraTimeout)
    {
        var head = new StringBuilder()
            .Append($"{method} {path} HTTP/1.1\r\nHost: {baseUrl.Authority}\r\n")
            .Append($"Accept: application/json\r\nApi-Version: {apiVersion}\r\n");
        if (header != null)
        {
            head.Append($"Authorization: {header.Authorization}\r\n");
        }

        head.Append($"Content-Type: {contentType}\r\nContent-Length: {body?.Length ?? 0}{HeaderEnd}");
        // The ASCII header and the unchanged body share one buffer, so a single Send writes both.
        var request = Encoding.ASCII.GetBytes(head.ToString()).Concat(body ?? []).ToArray();
        Log.Debug($"{method} {path}");

        int status;
        string response;
        lock (_lock)
        {
            // Taken before the send: a connection that GetSocket opens during this call is not
            // retried, since its failure cannot come from an idle connection the server closed.
            var reused = _socket != null;
            try
            {
                (status, response) = SendAndReceive(request.ToArray(), extraTimeout);
            }
            catch (IOException) when (reused)
            {
                // Drops the old socket so that GetSocket in the retry opens a fresh one; a second
                // failure propagates to the caller.
                ResetConnection();
                (status, response) = SendAndReceive(request, extraTimeout);
            }
        }

        // Every status outside 200 to 299, 1xx and 3xx included, throws; a 404, for example,
        // becomes HttpNotFoundException carrying the response body.
        if (status is < 200 or > 299)
        {
            throw HttpException.Create(status, response);
        }

        return response;
    }

    private (int Status, string Body) SendAndReceive(byte[] request, int extraTimeout)
    {
        var socket = GetSocket();
        try
        {
            socket.Send(request);
            var received = new List<byte>();
            int headerLength;
            while ((headerLength = IndexOf(received, HeaderEnd)) < 0)
            {
                received.AddRange(socket.Read(extraTimeout));
            }

            var lines = Encoding.ASCII.GetString(received.GetRange(0, headerLength).ToArray()).Split("\r\n");
            // The status is the second word of the status line: "HTTP/1.1 404 Not Found" gives
            // 404.
            var status = int.Parse(lines[0].Split(' ')[1]);
            // Header names are lower-cased so lookups ignore case, and Split(':', 2) keeps any
            // colons inside a value.
            var headers = lines.Skip(1).Select(line => line.Split(':', 2))
                .ToDictionary(pair => pair[0].Trim().ToLowerInvariant(), pair => pair[1].Trim());
            received.RemoveRange(0, headerLength + HeaderEnd.Length);

            // Chunked encoding is checked first; a response with neither header has an empty body.
            var body = headers.TryGetValue("transfer-encoding", out var encoding) && encoding.Contains("chunked")
                ? ReadChunked(socket, received, extraTimeout)
                : ReadLength(socket, received, headers.TryGetValue("content-length", out var length) ? int.Parse(length) : 0, extraTimeout);

            // The server closes after this answer, so the socket is dropped now and the next
            // request reconnects.
            if (headers.TryGetValue("connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase))
            {
                ResetConnection();
            }

            return (status, Encoding.UTF8.GetString(body));
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
        {
            // After a parse error the position in the stream is unknown, so the connection is
            // dropped and the error surfaces as an IOException like other transport failures.
            ResetConnection();
            throw new IOException($"Malformed HTTP response from '{baseUrl.Authority}'.", e);
        }
    }

    private static byte[] ReadLength(SslSocket socket, List<byte> received, int length, int extraTimeout)
    {
        // received already holds the bytes read past the header; Read is called until at least
        // length bytes are there, and only the first length bytes are returned.
        while (received.Count < length)
        {
            received.AddRange(socket.Read(extraTimeout));
        }

        return received.GetRange(0, length).ToArray();
    }

    private static byte[] ReadChunked(SslSocket socket, List<byte> received, int extraTimeout)
    {
        var body = new List<byte>();
        while (true)
        {
            int lineEnd;
            while ((lineEnd = IndexOf(received, "\r\n")) < 0)
            {
                received.AddRange(socket.Read(extraTimeout));
            }

            // The size line is hex, with optional extensions after a semicolon: "1a;x=y" gives 26,
            // and then 28 bytes, the data and its CRLF, are read.
            var size = Convert.ToInt32(Encoding.ASCII.GetString(received.GetRange(0, lineEnd).ToArray()).Split(';')[0], 16);
            received.RemoveRange(0, lineEnd + 2);
            // The chunk, its line end, and after the last chunk the final empty line.
            var chunk = ReadLength(socket, received, size + 2, extraTimeout);
            received.RemoveRange(0, size + 2);
            if (size == 0)
            {
                return body.ToArray();
            }

            body.AddRange(chunk.Take(size));
        }
    }

    private static int IndexOf(List<byte> data, string marker)
    {
        var bytes = Encoding.ASCII.GetBytes(marker);
        // Tries every start index in turn: the marker "\r\n" in the bytes 'H', 'i', '\r', '\n' is
        // found at index 2.
        for (var i = 0; i + bytes.Length <= data.Count; i++)
        {
            if (!bytes.Where((b, j) => data[i + j] != b).Any())
            {
                return i;
            }
        }

        return -1;
    }
}
