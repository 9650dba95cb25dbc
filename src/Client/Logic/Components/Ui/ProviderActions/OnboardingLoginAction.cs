/*
 * Base class for onboarding login actions; any service response throws
 * OnboardingProviderNotSupportedException instead of submitting.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class OnboardingLoginAction : LoginAction
    {
        /// <summary>
        /// Replaces LoginAction's throw with the onboarding-specific exception.
        /// </summary>
        public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
        }
    }
}
