using Shared.Client.Logic.Components.Ui.Types;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A failure with a message for the user; the controller's own wording, where it gave one, follows
/// the message.
/// </summary>
public class ErrorMessageException : Exception
{
    private readonly int _code;

    public ErrorMessageException(string message) : base(message)
    {
    }

    public ErrorMessageException(string message, string? extraMessage)
        : base(string.IsNullOrEmpty(extraMessage) ? message : $"{message} ({extraMessage})")
    {
    }

    public ErrorMessageException(string message, int code) : base(message)
    {
        _code = code;
    }

    public ErrorMessage ErrorMessage => new(Message, _code);
}

/// <summary>
/// The controller or the VPN driver speaks an API version this client does not.
/// </summary>
public class ApiVersionIncompatibleException(string message, Exception innerException) : Exception(message, innerException);

/// <summary>
/// The VPN driver does not work; the session cannot go on.
/// </summary>
public class VpnDriverMalfunctionException(string message) : Exception(message);

/// <summary>
/// A sign-in stopped because the profile group falls over to its next profile.
/// </summary>
public class CollectiveFailoverPendingException : Exception;

public class InvalidClaimsTokenException(string message, Exception innerException) : Exception(message, innerException);

public class NoEntitlementException : Exception;

/// <summary>
/// The first step of an on-boarding sign-in expired; it has to start again.
/// </summary>
public class OnBoardingLoginException : Exception;

/// <summary>
/// The controller asks for a second factor to on-board the user.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public string OtpMessage { get; init; } = "";

    public string Username { get; init; } = "";
}

/// <summary>
/// The RADIUS server rejected the answer; a new challenge is needed.
/// </summary>
public class RadiusReinitializeException(HttpException inner, string? extraMessage)
    : Exception(string.IsNullOrEmpty(extraMessage) ? inner.Message : extraMessage, inner);
