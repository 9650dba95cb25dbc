using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The address of a controller.
/// </summary>
public class ControllerUrl(Uri url)
{
    public Uri Url { get; } = url;

    public override string ToString() => Url.ToString();
}

public class PostAuthenticationResponse
{
    public PasswordWarningContract? PasswordWarning { get; set; }
}

/// <summary>
/// The sign-in steps the controller names as failure types.
/// </summary>
public enum RequestKind
{
    Login
}

/// <summary>
/// The user's password expires soon.
/// </summary>
public record PasswordWarningConsumable(string Message, DateTime Expires) : IConsumable;

/// <summary>
/// The controller's message of the day, shown once per host and message.
/// </summary>
public record MotdConsumable(string Host, string Message) : IConsumable
{
    public static MotdConsumable GetFullScreen(string host, string message) => new(host, message);
}
