/*
 * Wraps one key container with its crypto provider, a per-key context and the parsed certificate,
 * and decides from the certificate's validity whether the key may be used. One constructor starts
 * from a stored container, picks the provider by container type and may copy the certificate's
 * organization into the container and persist it. The other builds a container from a physical
 * token's key metadata for one user and uses the token's own provider. Both leave Enabled true
 * only when Status ends as "OK". CheckPassword, StoreCertificate and Sign all hand the same
 * Context to the provider, so a password set by CheckPassword is carried into later calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Passwords;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
namespace GARDELIX {
    [ComVisible(false)]
    public class KeyInstance {
        /// <summary>
        /// Stays null when the certificate cannot be built or parsed, which is why NotBefore,
        /// NotAfter and the organization lookup go through null checks.
        /// </summary>
        CertificateParser Parser;

        public GARDELIX.CryptoProviders.ICryptoProvider CryptoProvider { get; }
        public bool Enabled { get; }
        public string Status { get; }
        public KeyConfig Config { get; }
        public CryptoContext Context { get; }
        public X509Certificate2 Certificate { get; }
        public GARDELIX.CryptoProviders.CryptoContainer Container { get; }
        public bool IsUKEP { get; }

        public bool IsHardware { get { return CryptoProvider.Info.Hardware; } }
        /// <summary>
        /// Gives a local-style timestamp with no fraction or offset, or null when no certificate
        /// was parsed.
        /// </summary>
        public string NotBefore { get { return this.Parser?.NotBefore == null ? null : Parser.NotBefore.ToString("yyyy-MM-dd'T'HH:mm:ss"); } }
        public string NotAfter { get { return this.Parser?.NotAfter == null ? null : Parser.NotAfter.ToString("yyyy-MM-dd'T'HH:mm:ss"); } }

        public KeyInstance(GARDELIX.CryptoProviders.CryptoContainer cryptoContainer) {
            this.Enabled = false;
            this.Status = null;
            this.Container = cryptoContainer;
            this.IsUKEP = false;
            // The provider is looked up by container type rather than taken from the container.
            this.CryptoProvider = CryptoRegistry.GetInstance(cryptoContainer.Type);

            this.Context = new CryptoContext(cryptoContainer);
            // Both checks run, so if Expired and NotYetValid were both true, NotYetValid wins
            // because it is assigned last.
            try {
                this.Certificate = new X509Certificate2(cryptoContainer.Certificate);
                this.Parser = new CertificateParser(Certificate);
                if (Parser.Expired)
                    Status = "Expired";
                if (Parser.NotYetValid)
                    Status = "NotYetValid";
            } catch {
                // Any failure while loading or checking the certificate ends here, so the key
                // stays disabled with Status "NoCertificate".
                this.Certificate = null;
                Status = "NoCertificate";
            }

            // A null Status means no check failed.
            if (this.Status == null) {
                Enabled = true;
                Status = "OK";
            }

            // Only a container without an organization is updated, and only when the certificate
            // supplies one, so the container is saved once rather than on every load.
            if (Container.Organization == null) {
                var org = Parser?.Organization;
                if (org != null) {
                    Container.Organization = org;
                    Container.Persist();
                }
            }
        }

        /// <summary>
        /// Builds the container from token metadata instead of loading it, and leaves IsUKEP false
        /// and the organization unset.
        /// </summary>
        public KeyInstance(GARDELIX.Tokens.PhysicalToken physicalToken, string userId)
        {
            Enabled = false;
            Status = null;
            var metadata = physicalToken.GetKeyMetadata(userId);
            var cryptoContainer = new GARDELIX.CryptoProviders.CryptoContainer(physicalToken.CryptoProvider.Info.Type, physicalToken.Serial, metadata.Slot)
            {
                Certificate = Utils.Base64Decode(metadata.Certificate),
                Request = Utils.Base64Decode(metadata.Request),
                Location = $"{Enum.GetName(typeof(CryptoProviderType), physicalToken.CryptoProvider.Info.Type)}:{physicalToken.Serial}:{metadata.Slot}", 
                UserName = metadata.UserName,
                UserId = userId
            };
            Container = cryptoContainer;
            CryptoProvider = physicalToken.CryptoProvider;
            // Context is created after Container is assigned because it is built from that
            // container.
            Context = new CryptoContext(Container);
            try {
                // The certificate is decoded from the same base64 metadata text that filled the
                // container's Certificate field.
                Certificate = new X509Certificate2(Convert.FromBase64String(metadata.Certificate));
                Parser = new CertificateParser(Certificate);
                if (Parser.Expired)
                    Status = "Expired";
                if (Parser.NotYetValid)
                    Status = "NotYetValid";
            }
            catch
            {
                this.Certificate = null;
                Status = "NoCertificate";
            }
            if (Status == null)
            {
                Enabled = true;
                Status = "OK";
            }
        }


        public bool CheckPassword(MaskedBuffer password, bool newKey = false) {
            // The password stays on the shared context after the call, whatever the check returns.
            Context.Password = password;
            return CryptoProvider.CheckPassword(Context, newKey);
        }
        public void StoreCertificate(byte[] certificate) {
            CryptoProvider.StoreCertificate(Context, certificate);
        }

        public JObject JsonValue
        {
            get
            {
                var jo = new JObject();
                jo.Add("USER_ID", Container.UserId);
                jo.Add("USER_NAME", Container.UserName);
                jo.Add("ORGANIZATION", Container.Organization);

                // User fields use upper-case keys while request and key fields use camel case; the
                // caller sees these names as they are.
                jo.Add("requestId", Container.RequestId);

                // The validity dates are read from Certificate directly; a container with a
                // KeyId but no parsable certificate gets null dates.
                if (Container.KeyId != null)
                {
                    jo.Add("keyId", Container.KeyId);
                    jo.Add("notBefore", Certificate?.NotBefore);
                    jo.Add("notAfter", Certificate?.NotAfter);
                }

                // The flag is added only when the user name equals the shared marker string;
                // otherwise the key is absent, not false.
                if (Container.UserName == Shared.STR_METADATA_IMPORT_REQUIRED)
                    jo.Add("importRequired", true);

                return jo;
            }
        }
        public void Sign(DataToSign dataToSign)
        {
            // Nothing is signed here, and KeyId is not set on the data.
            if (IsUKEP)
                return;

            if (dataToSign.HasContent)
                dataToSign.Signature = CryptoProvider.SignData(Context, dataToSign.Data);
            // Each file gets its own signature with the same context, separate from the signature
            // on the inline content.
            if (dataToSign.HasFiles) {
                foreach (var fdata in dataToSign.FilesToSign)
                    fdata.Signature = CryptoProvider.SignData(Context, fdata.FileData);
            }
            // Set even when there was no content and no files to sign.
            dataToSign.KeyId = Container.KeyId;
        }

    }
}
