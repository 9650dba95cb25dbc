/*
 * Names the HTTP status codes that the client handles by number and groups the ones that reject
 * user input.
 */
namespace Shared.Http;

public static class ResponseCode
{
    public const int HTTP_SEE_OTHER = 303;
    public const int HTTP_BAD_REQUEST = 400;
    public const int HTTP_UNAUTHORIZED = 401;
    public const int HTTP_PAYMENT_REQUIRED = 402;
    public const int HTTP_FORBIDDEN = 403;
    public const int HTTP_NOT_FOUND = 404;
    public const int HTTP_METHOD_NOT_ALLOWED = 405;
    public const int HTTP_NOT_ACCEPTABLE = 406;
    public const int HTTP_PRECONDITION_FAILED = 412;
    public const int HTTP_UNPROCESSABLE_ENTITY = 422;
    public const int HTTP_INTERNAL_SERVER_ERROR = 500;
}

/// <summary>
/// Works on the bare status, so it also covers 400, 403 and 422, which HttpException.Create maps
/// only to the base HttpException.
/// </summary>
public static class HttpResponseCode
{
    /// <summary>
    /// True for the statuses that reject what the user entered.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is
        ResponseCode.HTTP_BAD_REQUEST or ResponseCode.HTTP_UNAUTHORIZED or
        ResponseCode.HTTP_FORBIDDEN or ResponseCode.HTTP_UNPROCESSABLE_ENTITY;
}
