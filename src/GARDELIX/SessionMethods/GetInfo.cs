/*
 * Reports the number of keys in the keys map, which is static and so shared by all browser
 * sessions, together with this session's id and the program version.
 */
using GARDELIX.Data;
using GARDELIX.Passwords;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Web;
using GARDELIX.CryptoProviders;
using GARDELIX.Forms;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("get-info")]
    class GetInfo : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject obj = new JObject();
            obj.Add("GARDELIX_KEY_COUNT", BrowserSession.keys.Count);
            obj.Add("GARDELIX_SESSION_ID", session.id);
            obj.Add("GARDELIX_VERSION", Shared.Version);
            return obj;
        }
    }
}
