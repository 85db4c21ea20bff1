/*
 * Answers "get-providers" by walking the registry's provider map once and turning each entry into
 * a small JSON object inside a single array.
 */
using GARDELIX.CryptoProviders.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web;
using GARDELIX.Data;
namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Lists each registered provider by its enum name with a hardware flag, under
    /// GARDELIX_CRYPTO_PROVIDERS.
    /// </summary>
    [SessionMethod("get-providers")]
    class GetCryptoProviders : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JArray arr = new JArray();
            foreach (var p in CryptoRegistry.CryptoProviders)
            {
                JObject provider = new JObject();
                // If a key has no named enum member, Enum.GetName yields null and the name is
                // written as a JSON null.
                provider.Add("PROVIDER_NAME", Enum.GetName(typeof(CryptoProviderType), p.Key));
                provider.Add("IS_HARDWARE", p.Value.Hardware);
                arr.Add(provider);
            }

            JObject response = new JObject();
            response.Add("GARDELIX_CRYPTO_PROVIDERS", arr);

            return response;
        }
    }
}
