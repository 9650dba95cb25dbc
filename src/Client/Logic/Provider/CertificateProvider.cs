/*
 * Manages the client's CA and VPN certificates for a controller and raises an event whenever
 * either value is assigned. RetrieveCaCertificate prefers a copy stored for the controller host,
 * and only asks the fetcher when none is stored and strict mode is off. RetrieveNextCaCertificate
 * stores an upcoming CA certificate when the controller offers one. RetrieveVpnCertificate reuses
 * a stored client certificate unless a VPN update is forced; otherwise it generates an RSA key
 * pair, has the controller sign the public key, and stores the combined certificate.
 * CertificationForceUpdate is state shared with callers, and a successful signing resets it.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        /// <summary>
        /// Secure storage given at construction; the next CA certificate and newly signed VPN
        /// certificates are written here, while reads go through the storage passed to each
        /// retrieve method.
        /// </summary>
        private readonly ISecureStorage SecureStorage;
        private readonly ITokenProvider TokenProvider;
        private readonly ISslProvider SslProvider;

        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            SecureStorage = secureStorage;
            TokenProvider = tokenProvider;
            SslProvider = sslProvider;
        }

        /// <summary>
        /// Backing field; the setter below raises OnCaCertificateUpdated on every assignment, even
        /// when the value does not change.
        /// </summary>
        private string _caCertificate;

        public string CaCertificate
        {
            get => _caCertificate;
            set
            {
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Set from outside; when it equals VpnCert, RetrieveVpnCertificate ignores any stored
        /// certificate, and a successful signing resets it to NoUpdate.
        /// </summary>
        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        private string _vpnCertificate;

        public string VpnCertificate
        {
            get => _vpnCertificate;
            // Private setter, so only this class changes the VPN certificate; each assignment,
            // including null, fires OnVpnCertificateUpdated.
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Convenience constructor that supplies a new SslProvider for key generation and
        /// certificate assembly.
        /// </summary>
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
            : this(secureStorage, tokenProvider, new SslProvider())
        {
        }

        /// <summary>
        /// Returns the certificate only when it was downloaded from the controller; a stored hit
        /// returns null, so callers can tell a fresh download from a cached one, and CaCertificate
        /// is updated in both cases.
        /// </summary>
        public string RetrieveCaCertificate(
            ControllerUrl controllerUrl,
            ICaCertificateFetcher fetcher,
            ISecureStorage storage,
            bool throwIfNotStoredInSystem)
        {
            var storedCaCertificate = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);

            if (!string.IsNullOrEmpty(storedCaCertificate))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = storedCaCertificate;
                return null;
            }
            
            // Strict mode: with no stored certificate the connection is refused instead of
            // trusting one downloaded from the controller.
            if (throwIfNotStoredInSystem)
            {
                Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
                throw new CertificateInvalidException(false);
            }

            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
                
            return CaCertificate;
        }

        public void RetrieveNextCaCertificate(
            ControllerUrl controllerUrl,
            ICaCertificateFetcher fetcher)
        {
            try
            {
                Log.Info("Checking next CA certificate."); 
                var nextCaCertificate = fetcher.GetNextCaCertificate();
                Log.Info("Received a next CA certificate. Storing it.");

                SecureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
            }
            catch (HttpNotFoundException)
            {
                Log.Info("No next CA certificate in the system.");
            }
        }

        public void CleanLoginTokens()
        {
            // Only the in-memory VPN certificate is cleared; the stored copy and CaCertificate
            // stay as they are, and subscribers are notified.
            VpnCertificate = null;
        }

        /// <summary>
        /// Returns an empty SpaConfig when the site has no SPA key; otherwise the name falls back
        /// to the site Id when SpaKeyName is null.
        /// </summary>
        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            var spaConfig = new SpaConfig();

            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
                spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
            }

            return spaConfig;
        }

        /// <summary>
        /// Returns true when VpnCertificate ends up holding a certificate from storage or a newly
        /// signed one, and false when the controller did not sign the key.
        /// </summary>
        public bool RetrieveVpnCertificate(
            IVpnCertificateFetcher fetcher, 
            ISecureStorage storage,
            string storageName)
        {
            var uniqueUserIdentifier = TokenProvider.ClaimsToken.Info.DistinguishedName;

            var storedVpnCertificate = storage.FetchClientCertificate(storageName);

            // An empty stored value counts as missing, and a forced VPN update bypasses the stored
            // copy even when it exists.
            if (!string.IsNullOrEmpty(storedVpnCertificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                VpnCertificate = storedVpnCertificate;
                Log.Info($"VPN certificate found in secure storage for '{uniqueUserIdentifier}'.");
                return true;
            }

            Log.Info(VpnCertificate == null
                ? $"No VPN certificate found in secure storage for '{uniqueUserIdentifier}'. Generating a new key pair."
                : $"VPN certificate needs to be updated for '{uniqueUserIdentifier}'. Generating a new key pair.");
                
            var rsaKeyPair = SslProvider.GenerateKeyPair();
            
            Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");
            if (!SignVpnCertificate(rsaKeyPair.PublicKey, out var signedCertificate, fetcher))
            {
                Log.Error($"VPN certificate signing for '{uniqueUserIdentifier}' has failed.");
                // Falls back to whatever storage returned, which may be null, empty or the
                // certificate whose update was forced.
                VpnCertificate = storedVpnCertificate;
                return false;
            }
            
            Log.Info($"New VPN certificate for '{uniqueUserIdentifier}' is retrieved from controller."); 
            Log.Debug(signedCertificate);
            // Once this flag is cleared, the next call accepts the stored certificate again.
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            Log.Info($"VPN certificate retrieved for {uniqueUserIdentifier}.");

            // The generated key pair is combined with the controller-signed certificate, and the
            // result is persisted under storageName.
            VpnCertificate = SslProvider.CreateCertificate(rsaKeyPair, signedCertificate);
            SecureStorage.StoreClientCertificate(storageName, VpnCertificate); 
            
            return true;
        }

        /// <summary>
        /// A null reply from the fetcher is treated as a signing failure.
        /// </summary>
        private static bool SignVpnCertificate(string rsaPublicKey, out string signedCertificate, IVpnCertificateFetcher fetcher)
        {
            signedCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
            return signedCertificate != null;
        }


        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            var claimsToken = TokenProvider.ClaimsToken;
            if (claimsToken == null)
            {
                 // The user has never logged in or refreshed its session. No claims token stored to remove the certificate from the device.
                 return;           
            }
            // The storage name is built from the controller URL and the user's distinguished name,
            // so removal needs a claims token to be present.
            var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, claimsToken.Info.DistinguishedName);
            SecureStorage.RemoveClientCertificate(storageName);
        }
    }
}
