using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The address of a controller, and what a profile link carries besides:
/// https://host:port/#ca=&lt;CA fingerprint&gt;&amp;idp=&lt;identity provider&gt;&amp;name=&lt;profile name&gt;.
/// </summary>
public class ControllerUrl(Uri url)
{
    public Uri Url { get; } = url;

    public string? CaFingerprint { get; private init; }

    public string? IdentityProviderName { get; private init; }

    public string? ProfileName { get; private init; }

    /// <exception cref="UriFormatException">The link is no absolute URL.</exception>
    public static ControllerUrl Parse(string link)
    {
        var uri = new Uri(link);
        var fields = uri.Fragment.TrimStart('#').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(field => field.Split('=', 2))
            .ToDictionary(field => field[0], field => Uri.UnescapeDataString(field.ElementAtOrDefault(1) ?? ""));
        return new ControllerUrl(new UriBuilder(uri) { Fragment = "" }.Uri)
        {
            CaFingerprint = fields.GetValueOrDefault("ca"),
            IdentityProviderName = fields.GetValueOrDefault("idp"),
            ProfileName = fields.GetValueOrDefault("name")
        };
    }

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

/// <summary>
/// The controller asks for a second factor while the claims token is renewed.
/// </summary>
public record RenewalMfaConsumable(
    string OtpMessage,
    Func<PostAuthenticationResponse, Task> OnNewClaimsToken,
    Action OnAuthenticationExpired,
    Action OnLogout,
    Func<Task> OnCollectiveFailover) : IConsumable;

/// <summary>
/// The claims token needs the user to renew it; the error is the one of the last try.
/// </summary>
public record TokenRenewalConsumable(Action OnRenewalCompleted, Ui.Types.ErrorMessage? Error = null) : IConsumable;
