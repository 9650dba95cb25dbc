using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The user's password expires soon; answered by acknowledging it.
/// </summary>
public class PasswordExpirationAction(string message, DateTime expires) : UserAction(message: message)
{
    public DateTime Expires { get; } = expires;
}

/// <summary>
/// A gateway asks the user for a reason before it grants access.
/// </summary>
public class ReasonAction(string id, string message, RemedyProperties remedyProperties, string? groupId)
    : UserAction(id, message, null, groupId)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    public string? Reason { get; set; }
}

/// <summary>
/// A second factor asked by a gateway's remedy or by the controller while a claims token is
/// renewed: a code (from a registered secret or a RADIUS challenge), a push, or a FIDO2 key.
/// </summary>
public class MfaAction(string id, string message, string? groupId) : UserAction(id, message, null, groupId)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public IOtpSeed? Seed { get; private set; }

    public string? Secret { get; private set; }

    public string? Barcode { get; private set; }

    public string? OtpAuthUrl { get; private set; }

    public string? InputType { get; private set; }

    public string? ChallengeMessage { get; private set; }

    public bool Push { get; private set; }

    public bool FIDO2 { get; private set; }

    public bool FIDO2PinRequired { get; set; }

    public string? Otp { get; set; }

    public string? Fido2Pin { get; set; }

    /// <summary>
    /// Shows what the seed asks for.
    /// </summary>
    public void SetSeed(IOtpSeed seed)
    {
        Seed = seed;
        (Secret, Barcode, OtpAuthUrl) = seed is SecretOtp secret ? (secret.Secret, secret.Barcode, secret.OtpAuthUrl) : (null, null, null);
        InputType = seed switch
        {
            SecretOtp registration => registration.InputType,
            RadiusChallenge radius => radius.InputType,
            NoSeed none => none.InputType,
            _ => null
        };
        ChallengeMessage = (seed as RadiusChallenge)?.ResponseMessage;
        Push = seed is PushOtp;
        FIDO2 = seed is FIDO2Otp;
    }
}

/// <summary>
/// A claims token that only the user can renew: a password, a certificate (with its PIN) or a
/// sign-in at an external provider. <see cref="Type"/> names which.
/// </summary>
public class TokenRenewalAction(string type, string? username) : UserAction
{
    public override string Type { get; } = type;

    public string? Username { get; } = username;

    public string? Password { get; set; }

    public string? Pin { get; set; }
}

/// <summary>
/// An app shortcut could not be opened on this device.
/// </summary>
public class UnsupportedShortcutAction(string source) : UserAction
{
    public string Source { get; } = source;
}

/// <summary>
/// The controller sent new profile settings; the user applies them.
/// </summary>
public class ProfileConfigurationUpdateAction(Func<Task> apply) : UserAction
{
    public Func<Task> Apply { get; } = apply;
}

/// <summary>
/// The first profile of the group is reachable again; the user may go back to it.
/// </summary>
public class ReconnectFallbackProfileAction(string profile) : UserAction
{
    public string Profile { get; } = profile;

    /// <summary>
    /// The user's answer: go back to the profile (true) or stay (false).
    /// </summary>
    public bool Accepted { get; set; }
}
