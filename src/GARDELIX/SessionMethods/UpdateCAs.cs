/*
 * Handles update-ca, which brings the CA registry key in line with a signed list. After the
 * signature and session token are checked, each CAs entry either writes a certificate or CRL
 * value, or compares a stored CRL hash. Values are grouped by footprint, the part of the value
 * name before its first dot. Afterwards, every registry value whose footprint did not come with a
 * non-empty .pem entry is deleted. The reply lists the footprints whose stored CRL hash is missing
 * or differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("update-ca")]
    class UpdateCAs : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var signedData = this.getString("signedData", true);
            var signature = this.getString("signature", true);
            JObject data;
            string token;
            // Parse, signature and token failures all end in the same generic error.
            try
            {
                data = JsonConvert.DeserializeObject(signedData) as JObject;
                if (!Shared.CheckSignature(signature, signedData))
                    throw new Exception("Подпись не верна");
                token = data["token"].Value<string>();
                if (session.sessionToken != token)
                    throw new Exception("Неверный токен");
            }
            catch 
            { 
                throw new GARDELIXException("Ошибка обновления ключей УЦ");
            }

            JToken CAs;
            if (!data.TryGetValue("CAs", out CAs))
            {
                throw new GARDELIXException("Ошибка обновления ключей УЦ");
            }

            var machineRegistryKey = Utils.GetCARegistryKey();

            var footprints = new List<string>();

            var key_requests = new JArray();

            foreach (var ca in CAs)
            {
                if (ca is JObject == false)
                    throw new GARDELIXException("Ошибка обновления ключей УЦ");

                // Only the first property of each entry is read. Its name is the registry value
                // name, and its value is base64 or, for hashes, the hash string.
                var pair = (ca as JObject).Properties();
                var registryName = pair.ElementAt(0).Name;
                var encoded = pair.ElementAt(0).Value.ToString();
                var footprint = registryName.Substring(0, registryName.IndexOf('.'));

                if (registryName.EndsWith(".pem"))
                {
                    var pem = Convert.FromBase64String(encoded);
                    if (pem.Length != 0) {
                        machineRegistryKey.SetValue(registryName, pem);
                        footprints.Add(footprint);
                    }
                }

                if (registryName.EndsWith(".crl"))
                {
                    byte[] crl = Convert.FromBase64String(encoded);
                    if (crl.Length != 0)
                        machineRegistryKey.SetValue(registryName, crl);
                }

                // Names ending in ".crl.sha1" do not end in ".crl", so each name matches at most
                // one of the three branches.
                if (registryName.EndsWith(".crl.sha1"))
                {
                    // The stored hash is the one update-crl writes next to each CRL.
                    var hash_check = machineRegistryKey.GetValue(registryName) as string;
                    if (hash_check == null || !hash_check.Equals(encoded))
                        key_requests.Add(footprint);
                }
            }

            // For example, with entries A.pem and A.crl.sha1 and stored values A.pem, A.crl,
            // A.crl.sha1 and B.pem, only B.pem is deleted.
            foreach (var registryName in machineRegistryKey.GetValueNames())
            {
                var footprint = registryName.Substring(0, registryName.IndexOf('.'));
                if (!footprints.Contains(footprint))
                    machineRegistryKey.DeleteValue(registryName);
            }

            return new JObject { { "token", session.sessionToken }, { "keys", key_requests } };
        }
    }
}
