using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// On-boarding cookies are stored per controller CA, user and device; the key starts with the CA's
/// prefix so a CA change can move them.
/// </summary>
public static class ControllerOnBoarding
{
    public static string GetOnBoardingPrefix(string caCertificate) => $"{caCertificate.GetSha256ThumbprintLower()}/";

    /// <summary>
    /// Null when the provider does not know the user before the sign-in.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
        => provider switch
        {
            CredentialProvider { Credentials: { } credentials } => DistinguishedOnBoardingCookieKey(caCertificate, credentials.Username, deviceInfo),
            OidcProvider { Username: { } username } => DistinguishedOnBoardingCookieKey(caCertificate, username, deviceInfo),
            _ => null
        };

    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo)
        => string.IsNullOrEmpty(caCertificate) || string.IsNullOrEmpty(username)
            ? null
            : $"{GetOnBoardingPrefix(caCertificate)}{username}@{deviceInfo.DeviceId}";
}

public static class ControllerCertificate
{
    /// <summary>
    /// Where the VPN certificate of a user at a controller is stored.
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
        => $"{controllerUrl.Url.Authority}/{distinguishedName}";
}

public static class ControllerOtp
{
    public static string GetOtpErrorMessage(bool push, bool fido2, bool isInvalidInput)
        => I18NHelper.Localize(push ? "Otp.PushFailed" : fido2 ? "Otp.Fido2Failed" : isInvalidInput ? "Otp.Invalid" : "Otp.Failed");
}
