/*
 * Handles open-session. signedData is a JSON string holding the token issued by pre-open-session
 * and a configuration value. The session is opened with that configuration only if the signature
 * checks out and the token equals the session's current one.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using GARDELIX.Data;
using GARDELIX.Forms;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("open-session")]
    class OpenSession : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            String signedData = this.getString("signedData", true);
            String signature = this.getString("signature", true);
            JObject data = JsonConvert.DeserializeObject(signedData) as JObject;
            String sessionToken = data["token"].Value<String>();
            String config = data["isccdef"].Value<String>();
            
            bool checked_signature = false;
            try
            {
                // An exception from the check is reported with its message. A false result is
                // reported below, under the same generic error as a token mismatch.
                checked_signature = Shared.CheckSignature(signature, signedData);
            }
            catch (Exception exc)
            {
                throw new GARDELIXException("Ошибка проверки подписи: " + exc.Message);
            }

            if (!(checked_signature) || sessionToken == null || !sessionToken.Equals(session.sessionToken))
            {
                throw new GARDELIXException("Ошибка установления сессии");
            }

            session.OpenSession(config);
            return new JObject();
        }
    }
}
