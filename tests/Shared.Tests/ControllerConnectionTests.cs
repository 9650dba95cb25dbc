/*
 * Opens a connection from a new ControllerClient to the controller that ControllerFixture runs.
 * The tests parse the profile link, check the CA by its fingerprint and look up the identity
 * provider. They also cover the errors for a wrong fingerprint, an unknown provider name, a port
 * with no listener, and an SslSocket given a root that did not sign the server. Each test builds
 * its own client with a fresh storage folder, and only the fixture's controller is shared.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Ssl;
using Shared.Ssl.Exceptions;

namespace Shared.Tests;

/// <summary>
/// Every class in this xUnit collection gets the same ControllerFixture instance, and xUnit does
/// not run tests of one collection in parallel.
/// </summary>
[Collection(nameof(ControllerFixture))]
public class ControllerConnectionTests(ControllerFixture controller)
{
    [Fact]
    public void InitializeController_WithTheProfileLink_FetchesCaAndProvider()
    {
        var link = ControllerUrl.Parse(controller.StandIn.ProfileUrl);
        Assert.Equal("Local controller", link.ProfileName);
        Assert.Equal(controller.Url.Url, link.Url);

        var client = new ControllerClient();
        client.LoginApi.InitializeController(link, link.CaFingerprint!.ToUpperInvariant(), link.IdentityProviderName, null,
            out var provider, out var caCertificate, out var fingerprint);

        Assert.IsType<CredentialProvider>(provider);
        Assert.Equal("local", provider.Name);
        Assert.Equal(controller.StandIn.CaCertificatePem.Trim(), caCertificate.Trim());
        Assert.Equal(controller.StandIn.CaFingerprint.ToUpperInvariant(), fingerprint);
        Assert.True(client.LoginApi.IsControllerInitialized());
    }

    [Fact]
    public void InitializeController_WithAnotherFingerprint_RejectsTheCertificate()
    {
        // A fingerprint that is not the controller CA's must end the call with the invalid
        // certificate message before any provider lookup is reported.
        var exception = Assert.Throws<ErrorMessageException>(() => new ControllerClient().LoginApi.InitializeController(
            controller.Url, new string('0', 64), "local", null, out _, out _, out _));
        Assert.Equal(DisplayMessages.InvalidCertificateError, exception.Message);
    }

    [Fact]
    public void InitializeController_WithUnknownProvider_GivesInvalidIdentityProvider()
    {
        var exception = Assert.Throws<ErrorMessageException>(() => new ControllerClient().LoginApi.InitializeController(
            controller.Url, controller.StandIn.CaFingerprint, "nobody", null, out _, out _, out _));
        Assert.Equal(DisplayMessages.InvalidIdentityProvider, exception.Message);
    }

    [Fact]
    public void InitializeController_WithNothingListening_GivesIOError()
    {
        // FreePort returns a loopback port whose listener has just closed, so the connection is
        // refused; this must surface as IOErrorMessageException, not as a certificate or provider
        // error.
        var url = new ControllerUrl(new Uri($"https://127.0.0.1:{ControllerFixture.FreePort()}/"));
        Assert.Throws<IOErrorMessageException>(() => new ControllerClient().LoginApi.InitializeController(
            url, controller.StandIn.CaFingerprint, "local", null, out _, out _, out _));
    }

    [Fact]
    public void SslSocket_ToServerThatAnotherCaSigned_FailsWithInvalidCa()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Other CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The critical basic-constraints extension marks the key as a CA, so the certificate is a
        // real but unrelated root. Validity of one day on each side of now rules out expiry as the
        // cause of the failure.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var otherCa = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        using var socket = new SslSocket(controller.Url.Url, otherCa.ExportCertificatePem(), null);
        var exception = Assert.Throws<CertificateInvalidException>(() => socket.Connect());
        // InvalidCa separates this case, where the server chain does not lead to the given root,
        // from other certificate failures.
        Assert.True(exception.InvalidCa);
    }
}
