using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace GARDELIX.Data
{
    /// <summary>
    /// Метаданные ключа на токене; в JSON записываются короткими именами.
    /// </summary>
    [ComVisible(false)]
    public class KeyMetadata
    {
        [JsonProperty("u")]
        public string UserName { get; set; }

        [JsonProperty("kid")]
        public string KeyId { get; set; }

        [JsonProperty("s")]
        public int Slot { get; set; }

        [JsonProperty("rid")]
        public string RequestId { get; set; }

        /// <summary>
        /// Запрос на сертификат, base64 DER.
        /// </summary>
        [JsonProperty("r")]
        public string Request { get; set; }

        /// <summary>
        /// Сертификат, base64 DER.
        /// </summary>
        [JsonProperty("c")]
        public string Certificate { get; set; }
    }

    /// <summary>
    /// Метаданные всех ключей токена по идентификатору пользователя.
    /// </summary>
    [ComVisible(false)]
    public class TokenMetadata : Dictionary<string, KeyMetadata>
    {
    }
}
