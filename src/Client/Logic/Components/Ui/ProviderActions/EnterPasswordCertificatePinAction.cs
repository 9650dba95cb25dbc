/*
 * A user action for a certificate PIN: the remedy properties and a SignedData delegate taking a
 * string are fixed at initialisation, while Pin can still be set afterwards.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificatePinAction : UserAction
    {
        public RemedyProperties? RemedyProperties { get; init; }
        
        public Func<string, SignedData>? CreateSignedDataFunction { get; init; }
        
        public string? Pin { get; set; }
        
        
        public override string Type => "enterPasswordCertificatePin";
    }
}
