/*
 * Asks the session to unload its key and replies with an empty JSON object.
 */
using Newtonsoft.Json.Linq;
using System.Web;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("unload-key")]
    class UnloadKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            session.UnloadKey();

            return new JObject();
        }
    }
}
