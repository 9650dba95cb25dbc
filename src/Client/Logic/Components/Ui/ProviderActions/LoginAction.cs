/*
 * Base class for login actions: Authenticating is another name for the inherited Processing flag,
 * and GoToLogin keeps the value passed to the last SubmitWithLinksAsync call.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        public bool GoToLogin { get; private set; }

        public bool Authenticating
        {
            get => Processing;
            set => Processing = value;
        }

        public async Task SubmitWithLinksAsync(bool goToLogin = false)
        {
            // The flag is set before submitting, so it already holds for the whole submit.
            GoToLogin = goToLogin;
            await SubmitWithProcessingAsync()
                .ConfigureAwait(false);
        }
        
        /// <summary>
        /// Forwards to ServiceResponseAsync, which throws ProviderNotSupportedException unless a
        /// subclass overrides it.
        /// </summary>
        public Task PlapResponseAsync(IConfiguratorManager configurationManager)
        {
            return ServiceResponseAsync(configurationManager);
        }

        public virtual Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            throw new ProviderNotSupportedException("Identity provider is not supported");
        }
    }
}
