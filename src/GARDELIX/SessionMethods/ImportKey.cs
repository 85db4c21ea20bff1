/*
 * Handles two import paths. With a user id given, it asks for the key's password until
 * CheckPassword accepts it, imports the config through the key's own provider, and saves the
 * container with the legacy id and name. Without a user id, the user picks a folder holding
 * key.cfg. The config is validated, and the key is imported through the provider named there
 * unless a key with the same user id is already enumerated.
 */
using GARDELIX.CryptoProviders;
using GARDELIX.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Web;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Handles "import-legacy-key". With GARDELIX_USER_ID it attaches legacy ids to an already known
    /// key. Without it, the user picks a key folder to import.
    /// </summary>
    [SessionMethod("import-legacy-key")]
    class ImportKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string KeyUserId = getString("GARDELIX_USER_ID", false);
            if (KeyUserId != null)
            {
                string LegacyUserId = getString("GARDELIX_LEGACY_USER_ID", true);
                String LegacyUserName = getString("GARDELIX_LEGACY_USER_NAME", true);

                KeyInstance Instance;
                if (!BrowserSession.keys.TryGetValue(UserId, out Instance))
                    throw new GARDELIXException("Указанный ключ отсутствует", "KEY_NOT_FOUND");

                KeyConfig cfg = new KeyConfig();
                cfg.UserId = KeyUserId;
                cfg.LegacyUserId = LegacyUserId;
                cfg.UserName = LegacyUserName;

                bool LoggedIn = false;

                // Repeats until the password is accepted; each rejected password is evicted from
                // the cache so the next GetPassword call does not hand back the same one.
                while (!LoggedIn)
                {
                    Passwords.MaskedBuffer password = session.GetPassword(KeyUserId, Instance.IsHardware, DateTime.Now.AddMinutes(30));
                    LoggedIn = Instance.CheckPassword(password, false);
                    if (!LoggedIn)
                    {
                        session.cache.Evict(KeyUserId);
                    }
                }

                Instance.CryptoProvider.ImportExistingKey(cfg);
                CryptoContainer container = Instance.Container;
                container.UserId = LegacyUserId;
                container.UserName = LegacyUserName;
                container.Persist();
            }
            else
                ImportOldKey();

            return new JObject();
        }
        private KeyInstance ImportOldKey()
        {
            String appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The empty first entry checks appData\gardelix\keys itself. Each existing candidate
            // overwrites the previous one, so the last match in this order becomes the starting
            // folder; if none matches, InitialDirectory stays null.
            string[] Banks = new string[] { "", "ralvovio", "galrivan", "bellalor", "welrozo", "ixnobex", "jalritia", "eldavan" };
            string InitialDirectory = null;
            foreach (string BankPath in Banks)
            {
                if (System.IO.Directory.Exists(System.IO.Path.Combine(appDataPath, BankPath, "gardelix", "keys")))
                    InitialDirectory = System.IO.Path.Combine(appDataPath, BankPath, "gardelix", "keys");
            }

            string ExistingKey = Forms.UI.BrowseForFolder(InitialDirectory, "Импорт ключа ЭП", "Выберите или укажите каталог, в котором находится существующий ключ ЭП");
            // A null result from the picker is treated as cancellation by the user.
            if (ExistingKey == null)
            {
                throw new GARDELIXException("Пользователь отказался от импорта", "CANCELED_BY_USER");
            }
            else if (!System.IO.File.Exists(System.IO.Path.Combine(ExistingKey, "key.cfg")))
            {
                throw new GARDELIXException("В выбранном каталоге нет ключа ЭП");
            }
            else
            {

                KeyConfig cfg = new KeyConfig(System.IO.Path.Combine(ExistingKey, "key.cfg"));
                // KeyId must be present, and the provider type must name a CryptoProviderType
                // member, matched case-insensitively.
                if (cfg.KeyId == null)
                {
                    throw new GARDELIXException("Ошибка при чтении параметров, не указан идентификатор ключа");
                }
                GARDELIX.CryptoProviders.Common.CryptoProviderType provider = GARDELIX.CryptoProviders.Common.CryptoProviderType.Unknown;
                if (!Enum.TryParse<GARDELIX.CryptoProviders.Common.CryptoProviderType>(cfg.KeyCryptoProviderType, true, out provider))
                {
                    throw new GARDELIXException("Неподдерживаемый тип криптопровайдера " + cfg.KeyCryptoProviderType);
                }

                //Считываем существующие ключи
                session.EnumerateKeys();
                //Проверяем, есть ли уже этот ключ...
                KeyInstance Instance;
                // Keys are enumerated just before this lookup, so the duplicate check sees every
                // key currently available.
                BrowserSession.keys.TryGetValue(cfg.UserId, out Instance);

                if (Instance == null)
                {
                    ICryptoProvider CryptoProvider = CryptoRegistry.GetInstance(provider);

                    try
                    {
                        CryptoProvider.ImportExistingKey(cfg);
                    }
                    catch (Exception ex)
                    {
                        // Provider errors are rewrapped as GARDELIXException with the same
                        // message; any other exception propagates unchanged.
                        if (ex is GARDELIX.CryptoProviders.CryptoProviderException)
                            throw new GARDELIXException(ex.Message, null);
                        else
                            throw;
                    }
                    //и считываем его
                    session.EnumerateKeys();
                    // Re-enumerates so the imported key appears in the keys map; the returned
                    // instance is null if it still cannot be found under cfg.UserId.
                    BrowserSession.keys.TryGetValue(cfg.UserId, out Instance);

                    return Instance;
                }
                else
                {
                    throw new GARDELIXException("Выбранный ключ уже доступен для использования на этом компьютере");
                }
            }
        }
    }
}
