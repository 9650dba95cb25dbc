/*
 * Error bodies the controller's REST API returns; only NotAcceptableRestErrorContract parses
 * itself, from raw JSON text.
 */
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

// Error bodies of the controller's REST API.

public class RestErrorContract
{
    public string Message { get; set; } = "";
}

public class AuthenticationErrorContract : RestErrorContract
{
    public string FailureType { get; set; } = "";
}

public class OnBoardingRestErrorContract : RestErrorContract
{
    public bool OtpRequired { get; set; }
    public string OtpMessage { get; set; } = "";
    public string Username { get; set; } = "";
}

public class NotAcceptableRestErrorContract : RestErrorContract
{
    /// <summary>
    /// The lowest and highest controller API version the controller names in the body.
    /// </summary>
    public int MinimumVersion { get; set; }
    public int MaximumVersion { get; set; }

    public static NotAcceptableRestErrorContract FromBody(string body) => body.ToObject<NotAcceptableRestErrorContract>();
}
