using Platform;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Tests;

[Collection(nameof(ControllerFixture))]
public class SetupTests(ControllerFixture controller)
{
    [Fact]
    public async Task AddProfileFromUrl_ChecksTheCaFingerprintThenSavesAndSelectsTheProfile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var storage = new FileSecureStorage(folder);
        var settings = new FileSettingsManager(folder);
        var setup = new Setup();
        var sessions = new SessionCollection(setup);
        var setupLogic = new SetupLogic(setup, sessions, settings, storage, new SystemInformation(), 10);
        var link = controller.StandIn.ProfileUrl;

        var wrong = await Assert.ThrowsAsync<ErrorMessageException>(() =>
            setupLogic.AddProfileFromUrlAsync(link.Replace(controller.StandIn.CaFingerprint, new string('0', 64))));
        Assert.Equal(DisplayMessages.InvalidCertificateError, wrong.Message);
        Assert.Null(storage.FetchCaCertificate("127.0.0.1", false));

        var profile = await setupLogic.AddProfileFromUrlAsync(link);
        Assert.Equal("Local controller", profile.Name);
        Assert.Equal(controller.StandIn.CaCertificatePem.Trim(), storage.FetchCaCertificate("127.0.0.1", false)!.Trim());
        Assert.Same(profile, sessions.SelectedProfile);
        // A fresh manager reading the same folder shows the profile reached disk rather than only
        // memory.
        Assert.Equal("local", Assert.Single(new FileSettingsManager(folder).Profiles).IdentityProvider);
    }
}
