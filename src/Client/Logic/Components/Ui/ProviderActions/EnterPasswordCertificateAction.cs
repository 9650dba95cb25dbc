/*
 * A user action asking for a certificate password; it carries remedy properties and a delegate
 * that builds SignedData, both set only at initialisation.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificateAction : UserAction
    {
        public RemedyProperties? RemedyProperties { get; init; }
        
        public Func<SignedData>? CreateSignedDataFunction { get; init; }
        
        public override string Type => "enterPasswordCertificate";
    }
}
