/*
 * Runs whole sign-ins against the shared controller through ControllerLoginApi, then checks what
 * ends up in the client's TokenProvider and CertificateProvider. SignIn builds the LoginData that
 * each test passes to LoginAsync: it initializes the controller with the "local" credential
 * provider and puts a username and password on that provider. The cases are: a good sign-in with
 * claims, entitlement sites and a VPN certificate that chains to the controller CA; JWT signature
 * checks; a wrong password; a user with no entitlements; and a TOTP on-boarding flow whose stored
 * cookie lets the next sign-in skip the second factor.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Tests;

[Collection(nameof(ControllerFixture))]
public class ControllerLoginTests(ControllerFixture controller)
{
    /// <summary>
    /// The provider object comes out of InitializeController on this same client, and the
    /// credentials are set on that instance, so the LoginData carries them into LoginAsync.
    /// </summary>
    private LoginData SignIn(ControllerClient client, string username, string password)
    {
        client.LoginApi.InitializeController(controller.Url, controller.StandIn.CaFingerprint, "local", null, out var provider, out _, out _);
        ((CredentialProvider)provider).Credentials = new Credentials(username, new SecureBytes(System.Text.Encoding.UTF8.GetBytes(password)));
        return new LoginData { ControllerUrl = controller.Url, IdentityProvider = provider };
    }

    [Fact]
    public async Task Login_WithRightPassword_GetsClaimsEntitlementsAndVpnCertificate()
    {
        var client = new ControllerClient();
        await client.LoginApi.LoginAsync(SignIn(client, "alice", "alice-password"), new AuthenticationDisplayMessages());

        Assert.Equal("alice", client.Tokens.ClaimsToken!.Info.Username);
        // The entitlement tokens are checked in order and by site name, so the controller
        // configuration must list these two sites in this order for this user.
        Assert.Equal(new[] { "Site A", "Site B" }, client.Tokens.AuthorizationData!.Tokens.Select(token => token.SiteInfo.Name));

        using var vpnCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(client.Certificates.VpnCertificate), null);
        using var ca = X509Certificate2.CreateFromPem(controller.StandIn.CaCertificatePem);
        // With CustomRootTrust and only the controller CA in the custom store, the chain builds
        // only if that CA issued the VPN certificate. Revocation checking is off, so the result
        // rests on the signatures alone.
        using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck } };
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        Assert.True(vpnCertificate.HasPrivateKey);
        Assert.True(chain.Build(vpnCertificate));
    }

    [Fact]
    public async Task ParseJwt_AcceptsOnlyTheSignersTokens()
    {
        var client = new ControllerClient();
        await client.LoginApi.LoginAsync(SignIn(client, "alice", "alice-password"), new AuthenticationDisplayMessages());
        var token = client.Tokens.ClaimsToken!.Token;

        Assert.Equal("alice", TokenParser.ParseJwt<ClaimsInfo>(token, controller.SigningPublicKey).Username);
        var parts = token.Split('.');
        // Puts the payload of a different token, one naming another user, between the original
        // header and signature. The signature then no longer covers the content, so parsing must
        // throw.
        var forged = $"{parts[0]}.{TokenParser.CreateDeviceClaimsToken(new DeviceClaimsToken { Claims = { ["username"] = "mallory" } }).Split('.')[1]}.{parts[2]}";
        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<ClaimsInfo>(forged, controller.SigningPublicKey));
        using var otherKey = RSA.Create(2048);
        // A genuine token checked against an unrelated public key must fail too, which shows the
        // check uses the key that is passed in.
        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<ClaimsInfo>(token, otherKey.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public async Task Login_WithWrongPassword_FailsAuthenticationAndCleansTokens()
    {
        var client = new ControllerClient();
        var exception = await Assert.ThrowsAsync<ErrorMessageException>(() =>
            client.LoginApi.LoginAsync(SignIn(client, "alice", "wrong"), new AuthenticationDisplayMessages()));
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, exception.Message);
        // A failed sign-in leaves no claims token behind in the TokenProvider.
        Assert.Null(client.Tokens.ClaimsToken);
    }

    [Fact]
    public async Task Login_WithoutEntitlements_GivesNoEntitlementToken()
    {
        var client = new ControllerClient();
        var exception = await Assert.ThrowsAsync<ErrorMessageException>(() =>
            client.LoginApi.LoginAsync(SignIn(client, "carol", "carol-password"), new AuthenticationDisplayMessages()));
        // This user authenticates but has no site entitlements, and that is reported with its own
        // message, not as an authentication failure.
        Assert.Equal(DisplayMessages.NoEntitlementToken, exception.Message);
    }

    [Fact]
    public async Task Login_WithOnBoardingSecondFactor_NeedsTheRightTotpCodeOnce()
    {
        var client = new ControllerClient();
        var loginData = SignIn(client, "bob", "bob-password");
        // The first sign-in for this user stops with OnBoardingOtpException, which carries the
        // username, and no tokens are issued yet.
        var onBoarding = await Assert.ThrowsAsync<OnBoardingOtpException>(() =>
            client.LoginApi.LoginAsync(loginData, new AuthenticationDisplayMessages()));
        Assert.Equal("bob", onBoarding.Username);

        // The SecretOtp returned here is attached to the same LoginData, so the next call sends
        // the secret together with a code computed from it.
        var seed = Assert.IsType<SecretOtp>(client.LoginApi.InitializeOnBoardingOtpSeed());
        Assert.StartsWith("otpauth://totp/", seed.OtpAuthUrl);
        loginData.OnBoardingOtpSeed = seed;
        var code = ControllerFixture.Totp(seed.Secret);
        // Adding half the range and wrapping keeps six digits and can never equal the real code.
        // For example, 123456 becomes 623456, and 700000 wraps to 200000.
        var wrongCode = ((int.Parse(code) + 500_000) % 1_000_000).ToString("D6");

        var wrong = await Assert.ThrowsAsync<ErrorMessageException>(() =>
            client.LoginApi.LoginWithOnBoardingOtpAsync(loginData, wrongCode, () => false));
        // Only the start of the message is fixed to the text GetOtpErrorMessage returns for these
        // flags, so anything appended after it still passes.
        Assert.StartsWith(ControllerOtp.GetOtpErrorMessage(false, false, true), wrong.Message);

        // The same LoginData with the correct code completes the sign-in, giving claims for the
        // user and a VPN certificate.
        await client.LoginApi.LoginWithOnBoardingOtpAsync(loginData, code, () => false);
        Assert.Equal("bob", client.Tokens.ClaimsToken!.Info.Username);
        Assert.NotNull(client.Certificates.VpnCertificate);

        // The on-boarding cookie stored by the first sign-in spares the next one the second factor.
        await client.LoginApi.LoginAsync(SignIn(client, "bob", "bob-password"), new AuthenticationDisplayMessages());
        Assert.Equal("bob", client.Tokens.ClaimsToken!.Info.Username);
    }
}
