/*
 * Handles create-csr. It gathers the user name, the decoded request data and the chosen crypto
 * provider, then makes a new key pair and a PKCS#10 request for the user given by
 * GARDELIX_USER_ID. If BrowserSession.keys already holds a key for that user, its container is
 * reused and the new request is also signed with the old key. Otherwise a new container goes on a
 * token slot or at a location the user picks. Passwords are taken through CheckPassword before key
 * generation, and the container is persisted and registered only after the request is made.
 */
using System;

using Newtonsoft.Json.Linq;

using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Passwords;
using GARDELIX.Forms;
using GARDELIX.Tokens;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("create-csr")] 
    class CreateCSR : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // Without a full name, one is built from the last, first and middle names. For example
            // " A ", "B" and "" give "A B ", and the final Trim leaves "A B".
            String UserName = getString("GARDELIX_USER_NAME", false);
            if (UserName == null)
            {
                String LName = getString("GARDELIX_USER_LNAME", true);
                String FName = getString("GARDELIX_USER_FNAME", true);
                String MName = getString("GARDELIX_USER_MNAME", true);
                UserName = (LName.Trim() + " " + FName.Trim() + " " + MName.Trim()).Trim();
            }
            string base64CSRData = getString("GARDELIX_CSR_DATA", true);
            // The request data arrives as base64 of UTF-8 text.
            String csrData = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64CSRData));
            CryptoProviderType cryptoProviderType;
            {
                var type = getString("cryptoProvider", true);
                // An unknown alias leaves the default value, which is caught below only if that
                // default is Unknown.
                CryptoRegistry.Aliases.TryGetValue(type, out cryptoProviderType);
                if (CryptoProviderType.Unknown == cryptoProviderType)
                {
                    throw new GARDELIXException("Неизвестный крипто провайдер", "UNKNOWN_CRYPTO_PROVIDER");
                }
            }
            return CreateRequest(UserId, UserName, new CSRData(csrData), cryptoProviderType);
        }

        private JObject CreateRequest(String UserId, String UserName, CSRData csrData, CryptoProviderType cryptoProviderType)
        {
            // Any key loaded earlier in this session is unloaded before a new one is made.
            if (session.activeKey != null)
            {
                session.UnloadKey();
            }
            KeyInstance keyInstance;
            BrowserSession.keys.TryGetValue(UserId, out keyInstance);
            // Re-keying is chosen whenever a non-null entry exists for this user id.
            bool reKey = keyInstance != null; 
            var now = DateTime.Now;
            // Deadline for the device choice dialog, 30 minutes from now.
            var deadLine = now.AddMinutes(30);
            var cryptoProvider = CryptoRegistry.GetInstance(cryptoProviderType);
            bool hardware = cryptoProvider.Info.Hardware;
            // A token is chosen without asking only for a hardware provider and when exactly one
            // is plugged in; otherwise the user picks a device.
            var token = hardware && NativeMessagingHost.tokenManager.PluggedTokens.Count == 1 ? NativeMessagingHost.tokenManager.PluggedTokens[0] : null;
            CryptoContainer container;

            if (reKey)
            {
                container = keyInstance.Container;
            }
            else
            {
                String location = null;
                // The device dialog is skipped only when a hardware token was already chosen
                // above.
                if (!(hardware && token != null))
                {
                    // журнал выбор устройства для хранения ключей токен или дискета
                    String selectDeviceResult = UI.SelectDevice(cryptoProvider.Info.Type, deadLine, out location, out token);
                    if (selectDeviceResult != null)
                    {
                        throw new GARDELIXException(selectDeviceResult);
                    }
                }
                if (hardware)
                {
                    if (token == null)
                    {
                        throw new GARDELIXException("Пользователь не выбрал токен");
                    }
                    // A result of -1 means the token offers no free slot.
                    int freeSlotNumber = token.GetFreeSlot();
                    if (freeSlotNumber == -1)
                    {
                        throw new GARDELIXException("На токене нет свободных слотов для нового ключа", "SLOT_NOT_FOUND");
                    }
                    cryptoProvider.TokenPluggedIn(token);
                    // A hardware container is addressed by the token serial and the free slot
                    // number.
                    container = new CryptoContainer(cryptoProvider.Info.Type, token.Serial, freeSlotNumber);
                }
                else
                {
                    if (location == null)
                    {
                        throw new GARDELIXException("Пользователь не выбрал диск для ключа");
                    }
                    container = new CryptoContainer(cryptoProvider.Info.Type, GenerateContainerId(), 0);
                    // The location is kept, cut to its first two characters, only when the program
                    // itself does not run from under it.
                    if (!Shared.GetAppPath().StartsWith(location))
                        container.Location = location.Substring(0, 2);
                }
                // Owner fields are set only on a new container; a re-keyed one keeps its own.
                container.UserId = UserId;
                container.UserName = UserName;
                container.Organization = csrData.Organization;
            }

            CryptoContext oldContext = null;
            // For a re-key, the old password is asked for and checked first, so that the old key
            // can sign the new request later.
            if (reKey)
            {
                oldContext = new CryptoContext(container);
                CheckPassword(cryptoProvider, oldContext, false);
            }

            var context = new CryptoContext(container);
            CheckPassword(cryptoProvider, context, true);
            // The request data is put on the context after the password step and before key
            // generation.
            context.CertificateRequestData = csrData;

            byte[] csr;
            try
            {
                // генерируем ключевую пару в памяти в крипто контексте
                cryptoProvider.GenerateKeyPair(context);
                // формирукм запрос на сертификат pkcs#10
                csr = cryptoProvider.MakeCertificateRequest(context);
            }
            catch (Exception)
            {
                // Any failure in generation or request building is reported as CREATE_CSR_FAILED,
                // without the cause.
                throw new GARDELIXException("Ошибка при создании запроса на сертификат", "CREATE_CSR_FAILED");
            }
            var result = new JObject();
            if (reKey)
            {
                // The new request is signed with the old key, and the reply then carries the
                // existing KeyId and this signature as base64.
                byte[] signature = cryptoProvider.SignData(oldContext, csr);
                result.Add("keyId", container.KeyId);
                result.Add("requestSignature", Convert.ToBase64String(signature));
            }
            // Recorded on the token only when one is known. The container then keeps the request
            // and is stored and registered.
            token?.NewKey(container, csr);
            container.Request = csr;
            container.Persist();
            CryptoRegistry.AddCryptoContainer(container);

            // The DER request is returned as PEM with 64-character lines.
            result.Add("requestPem", Utils.der2pem(csr, "CERTIFICATE REQUEST", 64));
            return result;
        }

        /// <summary>
        /// Asks for a password until it is accepted, and any non-null result from the dialog ends
        /// with that text as an error. A new software key's password is taken without a provider
        /// check. A token password or an old key's password is checked by the provider and asked
        /// for again when it fails.
        /// </summary>
        private void CheckPassword(ICryptoProvider cryptoProvider, CryptoContext context, bool newKey)
        {
            bool hardware = cryptoProvider.Info.Hardware;
            bool success = false;
            while (!success)
            {
                var caption = "Создание нового ключа ЭП";
                var msgText = hardware ? "Пароль доступа к токену" : (newKey ? "Пароль нового ключа ЭП" : "Пароль старого ключа ЭП");
                var now = DateTime.Now;
                MaskedBuffer password;
                String result = UI.GetPassword(caption, msgText, now.AddMinutes(30), out password, newKey && (!hardware), hardware);
                if (result != null)
                {
                    throw new GARDELIXException(result);
                }
                context.Password = password;
                if (newKey && !hardware)
                {
                    break;
                }
                success = cryptoProvider.CheckPassword(context, newKey);
            }
        }

        /// <summary>
        /// Returns the first 6 bytes of a new GUID as 12 hex digits. BitConverter gives
        /// "AB-CD-EF-01-23-45", and removing the dashes leaves "ABCDEF012345".
        /// </summary>
        private String GenerateContainerId()
        {
            Guid gid = Guid.NewGuid();
            return BitConverter.ToString(gid.ToByteArray(), 0, 6).Replace("-", "");
        }
    }  
}
