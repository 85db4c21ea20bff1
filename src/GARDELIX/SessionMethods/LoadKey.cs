/*
 * Loads the key for the request's user id into the session with a 50-second deadline, then returns
 * the active certificate's DN and the container's key id.
 */
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Passwords;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("load-key")]
    class LoadKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            session.LoadKey(UserId, DateTime.Now.AddSeconds(50));

            CertificateParser parser = new CertificateParser(session.activeKey.Certificate);

            // parser.DN is spliced between array brackets, so it must already be a comma-separated
            // list of JSON values.
            JObject result = JsonConvert.DeserializeObject<JObject>("{DN:[" + parser.DN + "]}");
            result.Add("KEY_ID", session.activeKey.Container.KeyId);
            return result;
        }
    }
}
