/*
 * Declares the operations each crypto provider implements. Most take a CryptoContext that names
 * the key they act on, so one provider object can serve several keys. Init and Done bracket the
 * provider's use, and TokenPluggedIn and TokenRemoved report token events to it.
 */
using System.Collections.Generic;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders
{
    /// <summary>
    /// Операции, которые реализует каждый криптопровайдер.
    /// </summary>
    public interface ICryptoProvider
    {
        CryptoProviderInfo Info { get; }

        void Init();
        void Done();

        void GenerateKeyPair(CryptoContext context);
        byte[] MakeCertificateRequest(CryptoContext context);
        byte[] SignData(CryptoContext context, byte[] data);
        /// <summary>
        /// newKey defaults to false, so callers that leave it out check the password of an existing
        /// key.
        /// </summary>
        bool CheckPassword(CryptoContext context, bool newKey = false);
        void ChangePrivateKeyPassword(CryptoContext context);
        void StoreCertificate(CryptoContext context, byte[] certificate);
        bool ImportExistingKey(KeyConfig config);
        bool CheckCryptoContainerAvailable(CryptoContext context);
        /// <summary>
        /// Returns each found certificate paired with an int key; knownCerts lists keys to skip.
        /// PKCS11Token.SearchForCertificates has the same shape, with slot numbers as keys.
        /// </summary>
        List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts);
        void SaveMetadata(CryptoContext context, byte[] data);
        byte[] LoadMetadata(CryptoContext context);
        void TokenPluggedIn(PhysicalToken physicalToken);
        void TokenRemoved();
        List<string> Enumerate();
        void DeleteKey(CryptoContext context);
    }
}
