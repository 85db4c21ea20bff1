/*
 * Represents one plugged-in device of a crypto provider. It keeps the device's metadata, a JSON
 * map from key ids to KeyMetadata stored deflate-compressed, in memory and writes the whole map
 * back through the provider after each change. The full constructor loads that map, adds entries
 * for legacy certificates the provider reports, and offers every entry to CryptoRegistry. The
 * noLegacy constructor skips all three steps and leaves tokenMetadata unset, so members that read
 * it rely on the full constructor. KeyInstance objects are created on demand and cached per user
 * id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography; 
using System.Text;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.PKCS11Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GARDELIX.Data;

namespace GARDELIX.Tokens {

    [ComVisible(false)]
    public class PhysicalToken {

        /// <summary>
        /// Context built with slot -1 and the device serial. It is used for metadata loading,
        /// saving and the legacy certificate search.
        /// </summary>
        private CryptoContext fakeContext;
        /// <summary>
        /// Decompressed metadata cache. It stays null until the first successful read or a set.
        /// </summary>
        private byte[] bMetadata;
        private TokenMetadata tokenMetadata;
        /// <summary>
        /// One KeyInstance per user id, filled lazily by GetKeyInstance.
        /// </summary>
        private Dictionary<string, KeyInstance> keyInstances;
        
        public PKCS11Token Token { get; set; } = null;

        public ICryptoProvider CryptoProvider { get; }


        /// <summary>
        /// Создает объект для работы с физическим устройством: Рутокен, ru.CryptoPro, JaCarta
        /// </summary>
        /// <param name="cryptoProvider">Криптопровайдер устройства</param>
        /// <param name="serial">Серийный номер устройства</param>
        /// <param name="noLegacy">Не загружать метаданные и не искать ключи на устройстве</param>
        public PhysicalToken(ICryptoProvider cryptoProvider, string serial, bool noLegacy) {
            CryptoProvider = cryptoProvider;
            // fakeContext is built before TokenPluggedIn, so the provider can already read Serial
            // and Class from this object.
            fakeContext = new CryptoContext(new CryptoContainer(cryptoProvider.Info.Type, serial, -1));
            CryptoProvider.TokenPluggedIn(this);
            // Находим ключи.
            keyInstances = new Dictionary<string, KeyInstance>();
        }

        public PhysicalToken(ICryptoProvider cryptoProvider, string serial) {
            CryptoProvider = cryptoProvider;
            fakeContext = new CryptoContext(new CryptoContainer(cryptoProvider.Info.Type, serial, -1));
            CryptoProvider.TokenPluggedIn(this);
            // Находим ключи.
            keyInstances = new Dictionary<string, KeyInstance>();
            // An unreadable or absent blob gives an empty map rather than an exception.
            tokenMetadata = ParseMetadata();

            // Цикл поиска ключей в контейнерах и обновления MDixxx в контейнерах
            SearchLegacyCertificates(tokenMetadata);

            // Добавляем ключ в общий пул.
            foreach (KeyValuePair<string, KeyMetadata> meta in tokenMetadata) {
                // Runs after the legacy search, so entries that search added are offered too.
                CryptoRegistry.OfferContainer(this, meta.Key, meta.Value);
            }
        }

        public CryptoProviderType Class {
            get {
                return CryptoProvider.Info.Type;
                
            }
        }

        public string Serial {
            get {
                return fakeContext.Container.Serial;
            }
        }

        /// <summary>
        /// Raw deflate data with no zlib header. The result is copied out with ToArray, which
        /// ignores Position.
        /// </summary>
        private static byte[] Decompress(byte[] input) {
            MemoryStream output = new MemoryStream();
            using (MemoryStream compressed = new MemoryStream(input)) {
                using (DeflateStream deflate = new DeflateStream(compressed, CompressionMode.Decompress)) {
                    deflate.CopyTo(output);
                }
            }
            output.Position = 0;
            return output.ToArray();
        }

        /// <summary>
        /// The deflate stream must be closed before ToArray so its final block reaches output.
        /// MemoryStream.ToArray still works after output is closed along with it.
        /// </summary>
        private static byte[] Compress(byte[] input) {
            using (var output = new MemoryStream()) {
                using (var deflate = new DeflateStream(output, CompressionMode.Compress)) {
                    new MemoryStream(input).CopyTo(deflate);
                    deflate.Close();
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Acts only if userId is present. The entry is moved under legacyUserId, replacing any
        /// entry already there, and the map is saved. An unknown userId does nothing.
        /// </summary>
        public void MetadataChanged(string userId, string legacyUserId, KeyMetadata keyMetadata) {
            if (tokenMetadata.ContainsKey(userId)) {
                tokenMetadata.Remove(userId);
                tokenMetadata[legacyUserId] = keyMetadata;
                SaveMetadata();
            }
        }

        /// <summary>
        /// Repeated calls for the same id return the same instance.
        /// </summary>
        public KeyInstance GetKeyInstance(string userId) {
            KeyInstance key;
            if (!keyInstances.TryGetValue(userId, out key)) {
                key = new KeyInstance(this, userId);
                keyInstances.Add(userId, key);
            }
            return key;
        }

        /// <summary>
        /// Lazy read: the provider is asked only while the cache is null. A null from the provider
        /// is not cached, so the next read asks again.
        /// </summary>
        public byte[] Metadata {
            get {
                if (bMetadata == null) {
                    byte[] bInput = CryptoProvider.LoadMetadata(fakeContext);
                    bMetadata = (bInput == null) ? null : Decompress(bInput);
                }
                return bMetadata;
            }
            // The setter updates the cache to the uncompressed bytes and hands the compressed form
            // to the provider.
            set {
                bMetadata = value;
                CryptoProvider.SaveMetadata(fakeContext, Compress(value));
            }
        }

        
        /// <summary>
        /// Null or invalid data throws inside the try and yields an empty TokenMetadata.
        /// </summary>
        private TokenMetadata ParseMetadata() {
            byte[] meta = Metadata;
            try {
                return JsonConvert.DeserializeObject<TokenMetadata>(Encoding.UTF8.GetString(meta));
            } catch {
                return new  TokenMetadata();
            }
        }

        /// <summary>
        /// Идентификаторы ключей.
        /// </summary>
        public List<string> Keys {
            get {
                // Returns a copy, so callers cannot change the key set.
                return new List<string>(tokenMetadata.Keys);
            }
        }

        public  KeyMetadata GetKeyMetadata(string UserId) {
            KeyMetadata meta;
            if (tokenMetadata.TryGetValue(UserId, out meta)) {
                return meta;
            }
            return null;
        }

        /// <summary>
        /// Возвращает номер первого свободного слота для размещения ключа.
        /// </summary>
        /// <returns>Номер первого свободного слота для ключа. Если свободных слотов нет, возвращает -1.</returns>
        public int GetFreeSlot() {
            // Range(0, SlotCount) gives slots 0..SlotCount-1: with SlotCount 4 the candidates
            // are 0, 1, 2 and 3. The lowest free slot is returned.
            List<int> freeSlots = new List<int>(Enumerable.Range(0, CryptoProvider.Info.SlotCount));
            // Removing a slot outside the range is a no-op. With SlotCount 4 and entries in slots
            // 0 and 2, the result is 1.
            foreach (KeyMetadata meta in tokenMetadata.Values) {
                freeSlots.Remove(meta.Slot);
            }
            return (freeSlots.Count == 0) ? -1 : freeSlots[0];
        }

        /// <summary>
        /// An existing entry keeps its UserName and Slot; only the request id and request are
        /// replaced. A new entry is added to the map after those fields are set, and every path
        /// ends in a save.
        /// </summary>
        public void NewKey(CryptoContainer container, byte[] bCSR) {
            try {
                // Ключа не было, надо создать.
                bool isNew = false;
                KeyMetadata meta;
                if (!tokenMetadata.TryGetValue(container.UserId, out meta)) {
                    meta = new KeyMetadata { UserName = container.UserName, Slot = container.Slot };
                    isNew = true;
                }

                meta.RequestId = container.RequestId;
                meta.Request = Convert.ToBase64String(bCSR, Base64FormattingOptions.None);

                if (isNew) {
                    tokenMetadata.Add(container.UserId, meta);
                }

                // Сохраняем метаданные
                this.SaveMetadata();
            } catch (Exception e) {
                throw e;
            }
        }

        /// <summary>
        /// userId must already have an entry; otherwise meta is null and the first assignment
        /// throws.
        /// </summary>
        public void StoreCertificate(string userId, byte[] certificate) {
            SHA1Managed sha1 = new SHA1Managed();
            byte[] hash = sha1.ComputeHash(certificate);

            KeyMetadata meta = GetKeyMetadata(userId);
            // Сертификат записан, запрос можно удалить
            meta.KeyId = BitConverter.ToString(hash).Replace("-", "");
            meta.Certificate = Convert.ToBase64String(certificate);
            // Clearing the request fields marks the key as holding a certificate rather than a
            // pending request.
            meta.Request = null;
            meta.RequestId = null;

            // Сохраняем метаданные
            SaveMetadata();
        }

        /// <summary>
        /// The map is saved even when the id was not present.
        /// </summary>
        public void RemoveKeyMetadata(CryptoContainer container) {
            tokenMetadata.Remove(container.UserId);
            SaveMetadata();
        }

        public void ImportLegacyKey(KeyConfig config) {
            // Like StoreCertificate, this relies on an existing entry for UserId. The entry is
            // renamed, moved under LegacyUserId and saved.
            KeyMetadata meta = GetKeyMetadata(config.UserId);
            meta.UserName = config.UserName;
            tokenMetadata.Remove(config.UserId);
            tokenMetadata.Add(config.LegacyUserId, meta);
            SaveMetadata();
        }

        // Цикл поиска ключей в контейнерах и обновления MDixxx в контейнерах.
        private void SearchLegacyCertificates(TokenMetadata meta) {
            try {
                List<int> occupiedSlots = new List<int>();
                SHA1Managed sha1 = new SHA1Managed();
                foreach (KeyMetadata data in meta.Values) {
                    occupiedSlots.Add(data.Slot);
                }
                // Passes the slots already present in the metadata along with the device context.
                List<KeyValuePair<int, byte[]>> certificates = CryptoProvider.SearchForLegacyCertificates(fakeContext, occupiedSlots);

                bool isModified = false;
                if (certificates != null) {
                    foreach (KeyValuePair<int, byte[]> kvp in certificates) {
                        // Entry keys take the form isFront-{serial}-{slot}, for example
                        // "isFront-1234-2", so a certificate already recorded for a slot is not
                        // added twice.
                        string strDescr = $"isFront-{this.Serial}-{kvp.Key}";
                        if (!meta.ContainsKey(strDescr)) {
                            string strId = BitConverter.ToString(sha1.ComputeHash(kvp.Value)).Replace("-", "");
                            KeyMetadata data = new KeyMetadata { 
                                Certificate = Convert.ToBase64String(kvp.Value, Base64FormattingOptions.None), 
                                Slot = kvp.Key, 
                                KeyId = strId, 
                                UserName=Shared.STR_METADATA_IMPORT_REQUIRED };
                            meta.Add(strDescr, data);
                            isModified = true;
                        }
                    }
                }
                // Saves only when something was added. Any exception is swallowed, so entries
                // added before a failure stay in memory but may be unsaved.
                if (isModified) {
                    SaveMetadata();
                }
            } catch (Exception) {
            }
        }

        private void SaveMetadata() {
            // Serializes the whole map and goes through the Metadata setter, which refreshes the
            // cache and writes the compressed bytes through the provider.
            Metadata = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(tokenMetadata));
        }
    }
}
