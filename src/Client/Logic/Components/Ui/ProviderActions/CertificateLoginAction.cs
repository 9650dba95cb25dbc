/*
 * Holds the state of a certificate login: the offered certificates, the selected one, and the PIN
 * entry flags and value. A service response submits at once and does not read the configurator
 * manager.
 */
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
    public List<SecureCertificate>? Certificates { get; set; }

    public SecureCertificate? SelectedCertificate { get; set; }

    public bool UsePinCaching { get; set; }

    public SecureString? Pin { get; set; }

    public bool ShowPinUi { get; set; }
    public bool CancelPinUi { get; set; }
    
    public bool CleanPin { get; set; }
    public bool Refresh { get; set; }

    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        var prevId = SelectedCertificate?.Id;
        // An unknown thumbprint or a null list leaves no selection, and moving from a selected "A"
        // to that empty selection counts as a change that raises CleanPin.
        SelectedCertificate = Certificates?.Find((cert) => cert.Id == certificateThumbprint);
        if (prevId != SelectedCertificate?.Id)
        {
            CleanPin = true;
        }
    }

    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }

    public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        return SubmitAsync();
    }
}
