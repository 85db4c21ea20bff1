/*
 * Holds the state of one browser connection: the signing keys it can use, the active key, a
 * password cache and a batch-signing worker. Incoming messages are handed to a MethodProcessor
 * along with this session. The key table is static, so every session in the process shares it, and
 * each access here takes keysLock. The table is filled from CryptoRegistry containers and kept up
 * to date by token plug and unplug events, which arrive because the session registers itself as a
 * token event listener. Loading a key needs its media to be present and a correct password, which
 * is cached per UserId and evicted when it is wrong or when the key is unloaded.
 */
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.UKEP;
using GARDELIX.Data;
using GARDELIX.Passwords;
using GARDELIX.SessionMethods;
using GARDELIX.Tokens;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GARDELIX
{
    [ComVisible(false)]
    public class BrowserSession : ITokenEvent
    {
        public string id { get; private set; }

        private MethodProcessor processor;

        public UKEP ukep { get; private set; }

        public string hostUri { get; set; }

        public KeyInstance activeKey { get; private set; }

        public PasswordCache cache { get; private set; }

        public string sessionToken { get; private set; }

        /// <summary>
        /// Shared by every BrowserSession. EnumerateKeys clears and refills it, so building a new
        /// session drops any entries that token events added for other sessions.
        /// </summary>
        public static Dictionary<string, KeyInstance> keys = new Dictionary<string, KeyInstance>();

        public static object keysLock = new object();

        public bool isOpen { get; private set; }

        public AsyncSignJob asyncSignJob { get; private set; }
        
        public BrowserSession(string id)
        {
            this.id = id;
            cache = new PasswordCache();
            processor = new MethodProcessor();
            // The keys are enumerated before the session subscribes to token events, so the first
            // insert event finds the containers from the registry already in the table.
            EnumerateKeys();
            NativeMessagingHost.tokenManager.AddTokenEventListener(this);

            asyncSignJob = new AsyncSignJob();
            asyncSignJob.Start();
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the session. Stop only clears the
        /// worker's loop flag, and the worker leaves its loop the next time it checks that flag.
        /// </summary>
        ~BrowserSession()
        {
            NativeMessagingHost.tokenManager.RemoveTokenEventListener(this);

            asyncSignJob.Stop();
        }
        
        public JObject processMessage(JObject message) => processor.processMessage(this, message);

        /// <summary>
        /// Looks in the cache first and shows the password dialog only on a miss. A non-null dialog
        /// result is an error text and is thrown. A successful entry is cached, so later calls for
        /// the same UserId do not prompt until the password is evicted.
        /// </summary>
        public MaskedBuffer GetPassword(string UserId, bool hardware, DateTime Deadline)
        {
            MaskedBuffer password = cache.GetPassword(UserId);
            if (password == null)
            {
                string err = Forms.UI.GetPassword("Загрузка ключа ЭП", "Введите пароль ключа ЭП", Deadline, out password, hardware: hardware);
                if (err != null)
                {
                    throw new GARDELIXException(err);
                }
                else
                {
                    cache.StorePassword(UserId, password);
                }
            }
            return password;
        }

        /// <summary>
        /// newKey marks a key that has no certificate yet, such as the one FinalizeKey loads. It is
        /// passed to CheckPassword and skips the certificate check below. For a UKEP key the method
        /// returns without touching activeKey.
        /// </summary>
        public void LoadKey(string UserId, DateTime Deadline, bool newKey = false)
        {
            KeyInstance key;
            lock (keysLock) keys.TryGetValue(UserId, out key);

            if (key == null)
            {
                throw new GARDELIXException($"В приложении не найден ключ с идентификатором {UserId}");
            }

            if (!key.IsUKEP)
            {
                if (Forms.UI.MediaPresent(key, Deadline))
                {
                    // Evicting a rejected password makes the next GetPassword prompt again. The
                    // loop ends only when CheckPassword accepts a password or GetPassword throws.
                    while (true)
                    {
                        var password = GetPassword(UserId, key.IsHardware, Deadline);

                        if (key.CheckPassword(password, newKey))
                            break;

                        cache.Evict(UserId);
                    }

                    activeKey = key;
                }
                else
                {
                    throw new GARDELIXException($"Ключевой носитель не подключен к компьютеру");
                }

                // The key is unloaded before throwing, which evicts its password and destroys its
                // context, so a key without a certificate never stays active.
                if (!newKey && activeKey.Certificate == null)
                {
                    UnloadKey();
                    throw new GARDELIXException($"Для этого ключа отсутствует сертификат ЭП");
                }
            }
        }
        
        /// <summary>
        /// Reloads the active key when its password has been evicted or its media is absent. The
        /// reload can prompt for the password again.
        /// </summary>
        public void CheckActiveKey(DateTime Deadline)
        {
            if (activeKey != null)
            {
                string userId = activeKey.Container.UserId;
                var password = cache.GetPassword(userId);

                if (password == null || !Forms.UI.MediaPresent(activeKey, Deadline))
                {
                    UnloadKey();
                    LoadKey(userId, Deadline);
                }
            }
            else
            {
                throw new GARDELIXException("Ключ ЭП не загружен");
            }
        }

        /// <summary>
        /// Containers with a null UserId are skipped. Dictionary.Add throws if two containers share
        /// a UserId.
        /// </summary>
        public void EnumerateKeys()
        {
            lock (keysLock)
            {
                keys.Clear();

                foreach (var container in CryptoRegistry.CryptoContainers)
                {
                    if (container.UserId != null)
                    {
                        keys.Add(container.UserId, new KeyInstance(container));
                    }
                }
            }
        }

        /// <summary>
        /// Throws when no key is active, which is why TokenRemoved checks activeKey before calling
        /// it.
        /// </summary>
        public void UnloadKey()
        {
            if (activeKey != null)
            {
                cache.Evict(activeKey.Container.UserId);
                activeKey.Context.Destroy();
                activeKey = null;
            }
            else
            {
                throw new GARDELIXException("Ключ ЭП не загружен");
            }
        }

        /// <summary>
        /// The ten-day deadline and newKey=true let a key without a certificate load. The
        /// certificate is then stored and the key unloaded again.
        /// </summary>
        public void FinalizeKey(string UserId, byte[] certificate)
        {
            LoadKey(UserId, DateTime.Now.AddDays(10), true);
            activeKey.StoreCertificate(certificate);
            UnloadKey();
        }

        /// <summary>
        /// A known key answers with its own container type. An unknown UserId makes the user pick a
        /// provider from the allowed names within 30 minutes.
        /// </summary>
        public CryptoProviderType SelectCryptoProvider(string UserId, List<string> lstAllowedCryptoProviderNames)
        {
            KeyInstance key;
            lock (keysLock) keys.TryGetValue(UserId, out key);

            CryptoProviderType cryptoProviderType;

            if (key == null)
            {
                string err = Forms.UI.SelectCryptoProvider(lstAllowedCryptoProviderNames, DateTime.Now.AddMinutes(30), out cryptoProviderType);
                if (err != null)
                {
                    throw new GARDELIXException(err);
                }
            }
            else
            {
                cryptoProviderType = key.Container.Type;
            }

            return cryptoProviderType;
        }

        public void OpenSession(String config)
        {
            Shared.SetConfiguration(config);
            isOpen = true;
        }

        public void CloseSession()
        {
            isOpen = false;
        }

        public void GenerateNewSessionToken()
        {
            sessionToken = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// A known key has its provider told about the token. An unknown UserId gets a new entry
        /// built by the token itself.
        /// </summary>
        public void TokenInserted(PhysicalToken token)
        {
            lock (keysLock)
            {
                foreach (var UserId in token.Keys)
                {
                    if (keys.TryGetValue(UserId, out var key))
                    {
                        key.CryptoProvider.TokenPluggedIn(token);
                    }
                    else
                    {
                        keys.Add(UserId, token.GetKeyInstance(UserId));
                    }
                }
            }
        }

        /// <summary>
        /// Every exception is swallowed here, including one thrown by UnloadKey, so a failure on
        /// removal never reaches the caller.
        /// </summary>
        public void TokenRemoved(PhysicalToken token)
        {
            try
            {
                lock (keysLock)
                {
                    foreach (var UserId in token.Keys)
                    {
                        if (keys.ContainsKey(UserId))
                        {
                            var key = keys[UserId];
                            key.CryptoProvider.TokenRemoved();

                            if (activeKey?.Container?.UserId == UserId)
                            {
                                UnloadKey();
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The cache is evicted on every pass, so the user is asked for the password each time
        /// until CheckPassword accepts one. A key without a certificate is checked in newKey mode.
        /// </summary>
        public void DeleteKey(string userId)
        {
            KeyInstance key;
            lock (keysLock) keys.TryGetValue(userId, out key);

            if (key == null)
            {
                throw new GARDELIXException($"В приложении не найден ключ с идентификатором {userId}");
            }

            MaskedBuffer password;
            do
            {
                cache.Evict(userId);

                password = GetPassword(userId, key.IsHardware, DateTime.Now.AddMinutes(30));
            } while (!key.CheckPassword(password, key.Certificate == null));

            key.CryptoProvider.DeleteKey(key.Context);

            CryptoRegistry.RemoveCryptoContainer(key.Container);
            lock (keysLock) keys.Remove(userId);
            // The reference is cleared directly here rather than through UnloadKey.
            if (activeKey == key)
                activeKey = null;
        }
    }
}
