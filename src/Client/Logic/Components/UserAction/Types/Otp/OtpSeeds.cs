using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What the controller hands out for a one-time password: a secret to register, a RADIUS
/// challenge, a push, a FIDO2 challenge, or nothing when the user is registered already.
/// </summary>
public interface IOtpSeed;

public abstract record OtpSeedWithTimeout(int Timeout) : IOtpSeed;

public record SecretOtp(string Secret, string Barcode, string OtpAuthUrl, string InputType) : IOtpSeed;

public record RadiusChallenge(string ResponseMessage, string State, int Timeout, string InputType) : OtpSeedWithTimeout(Timeout);

public record PushOtp(bool SendPassword, int Timeout) : OtpSeedWithTimeout(Timeout);

public record FIDO2Otp(string Challenge, bool IsRegistrationFlow) : IOtpSeed;

public record NoSeed(string InputType) : IOtpSeed;

/// <summary>
/// The answer to an OTP remedy.
/// </summary>
public class OtpRequestInformation
{
    public required RemedyProperties RemedyProperties { get; init; }
    public string Otp { get; set; } = "";
    public string? State { get; init; }
    public bool Push { get; init; }
    public bool FIDO2 { get; init; }
    public bool SendPassword { get; init; }
    public int Timeout { get; init; }

    public override string ToString() => $"RemedyProperties: {RemedyProperties}, Push: {Push}, FIDO2: {FIDO2}";
}
