/*
 * Handles enumerate-keys. It first asks the session to enumerate keys, then replies under KEYS
 * with the JSON of every non-null entry of the shared BrowserSession.keys.
 */
using Newtonsoft.Json.Linq;

using GARDELIX.CryptoProviders;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("enumerate-keys")]
    class EnumerateKeys : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var keysArray = new JArray();
            this.session.EnumerateKeys();
            foreach (KeyInstance keyInstance in BrowserSession.keys.Values)
            {
                if (keyInstance!=null)
                {
                    keysArray.Add(keyInstance.JsonValue);
                }
            }
            var result = new JObject();
            result.Add("KEYS", keysArray);
            return result;
        }
    }
}
