/*
 * Implements the provider interface for a demo mode with no hardware and a single slot. Init,
 * shutdown and key generation do nothing, and a certificate request comes back as an empty array.
 * Signing returns the SHA-1 hash of the data. Storing a certificate is the step with a lasting
 * effect: it puts the bytes on the context's container and saves that container to the registry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GARDELIX.Data;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders
{

    [ComVisible(false)]
    public class DemoProvider : ICryptoProvider
    {
        /// <summary>
        /// Info is set once here and has no setter, so its values stay fixed for the life of the
        /// instance.
        /// </summary>
        public DemoProvider()
        {
            Info = new CryptoProviderInfo
            {
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.Demo,
                Name = "Demo"
            };
        }

        public void Init()
        {
        }

        public void Done()
        {
        }

        public void GenerateKeyPair(CryptoContext context)
        {
        }

        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            return new byte[] { };
        }

        /// <summary>
        /// The context is ignored. The result is the 20-byte SHA-1 digest of data, and null data
        /// makes ComputeHash throw.
        /// </summary>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            System.Security.Cryptography.SHA1Managed csProvider = new System.Security.Cryptography.SHA1Managed();
            return csProvider.ComputeHash(data);
        }

        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            return context.Password.CopyText() == "123456";
        }

        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public CryptoProviderInfo Info
        {
            get;
        }

        /// <summary>
        /// Assigning Certificate recomputes the container's KeyId before Persist writes all fields,
        /// so the new id is saved together with the bytes.
        /// </summary>
        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            var container = context.Container;
            container.Certificate = certificate;
            container.Persist();
        }

        public bool ImportExistingKey(KeyConfig config)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Always reports the container as available, since there is no device to check.
        /// </summary>
        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            return true;
        }

        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            throw new NotImplementedException();
        }

        public void SaveMetadata(CryptoContext context, byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] LoadMetadata(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
            throw new NotImplementedException();
        }

        public void TokenRemoved()
        {
            throw new NotImplementedException();
        }

        public List<string> Enumerate()
        {
            throw new NotImplementedException();
        }

        public void DeleteKey(CryptoContext context)
        {
            throw new NotImplementedException();
        }
    }

}
