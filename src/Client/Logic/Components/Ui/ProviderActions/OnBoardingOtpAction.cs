/*
 * Holds the state of a two-factor onboarding step: the secret, barcode, OTP URL, input type, push
 * and FIDO2 flags, the user's code or FIDO2 PIN, and an extra error. Service responses throw, a
 * behaviour inherited from OnboardingLoginAction.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class OnBoardingOtpAction : OnboardingLoginAction
    {
        public string? Message { get; set; }

        public string? Secret { get; set; }

        public string? Barcode { get; set; }

        public string? OtpAuthUrl { get; set; }

        public string? InputType { get; set; }
        
        public bool Push { get; set; }
        
        public bool FIDO2 { get; set; }
        
        public bool FIDO2PinRequired { get; set; }

        public bool NotSupported { get; set; }

        public bool WaitingPush { get; set; }

        public string? Username { get; set; }
        
        public ErrorMessage? ExtraErrorMessage { get; set; }

        public string? Otp { get; set; }
        
        public string? Fido2Pin { get; set; }

        /// <summary>
        /// While NotSupported is set, both the base error and ExtraErrorMessage are kept; otherwise
        /// both are cleared.
        /// </summary>
        public override void RemoveErrorMessage()
        {
            if (NotSupported)
            {
                return;
            }
            
            base.RemoveErrorMessage();
            ExtraErrorMessage = null;
        }
    }
}
