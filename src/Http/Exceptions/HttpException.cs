/*
 * Turns an error status and its response body into an exception: Create picks a subtype by status,
 * and every type takes its Message from the body's JSON "message" string, falling back to "HTTP
 * <status>".
 */
using System.Text.Json;

namespace Shared.Http.Exceptions;

/// <summary>
/// A response with an error status. The message is the "message" of a JSON body where there is one.
/// </summary>
public class HttpException(int statusCode, string body) : Exception(MessageOf(statusCode, body))
{
    /// <summary>
    /// Lets callers tell apart statuses that Create maps only to the base type, such as 400, 403
    /// and 422.
    /// </summary>
    public int StatusCode { get; } = statusCode;

    public string Body { get; } = body;

    /// <summary>
    /// The exception type of a status.
    /// </summary>
    public static HttpException Create(int statusCode, string body) => statusCode switch
    {
        ResponseCode.HTTP_SEE_OTHER => new HttpSeeOtherException(statusCode, body),
        ResponseCode.HTTP_UNAUTHORIZED => new HttpUnauthorizedException(statusCode, body),
        ResponseCode.HTTP_PAYMENT_REQUIRED => new HttpLicenseException(statusCode, body),
        ResponseCode.HTTP_NOT_FOUND => new HttpNotFoundException(statusCode, body),
        ResponseCode.HTTP_METHOD_NOT_ALLOWED => new HttpNotAllowedException(statusCode, body),
        ResponseCode.HTTP_NOT_ACCEPTABLE => new HttpNotAcceptableException(statusCode, body),
        ResponseCode.HTTP_PRECONDITION_FAILED => new HttpPreconditionFailedException(statusCode, body),
        ResponseCode.HTTP_INTERNAL_SERVER_ERROR => new HttpInternalServerError(statusCode, body),
        _ => new HttpException(statusCode, body)
    };

    /// <summary>
    /// Static because it runs as an argument of the base constructor call, where no instance member
    /// can be used.
    /// </summary>
    private static string MessageOf(int statusCode, string body)
    {
        try
        {
            // An empty or non-JSON body, such as an HTML error page, throws JsonException and
            // falls through to the fallback text.
            using var document = JsonDocument.Parse(body);
            // Only a top-level object with a string "message" counts: for a 404,
            // {"message":"Gone"} gives "Gone", while {"message":5} or a JSON array gives "HTTP
            // 404".
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String)
            {
                return message.GetString()!;
            }
        }
        catch (JsonException)
        {
        }

        return $"HTTP {statusCode}";
    }
}

/// <summary>
/// Create maps 303 here, and RestFetcher throws for every status outside 2xx, so a redirect arrives
/// as an exception.
/// </summary>
public class HttpSeeOtherException(int statusCode, string body) : HttpException(statusCode, body);

public class HttpUnauthorizedException(int statusCode, string body) : HttpException(statusCode, body);

/// <summary>
/// The controller's user license limit is reached.
/// </summary>
public class HttpLicenseException(int statusCode, string body) : HttpException(statusCode, body);

public class HttpNotFoundException(int statusCode, string body) : HttpException(statusCode, body);

public class HttpNotAllowedException(int statusCode, string body) : HttpException(statusCode, body);

public class HttpNotAcceptableException(int statusCode, string body) : HttpException(statusCode, body);

public class HttpPreconditionFailedException(int statusCode, string body) : HttpException(statusCode, body);

public class HttpInternalServerError(int statusCode, string body) : HttpException(statusCode, body);
