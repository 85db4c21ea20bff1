/*
 * Handles close-session by closing the current session and replying with an empty object.
 */
using Newtonsoft.Json.Linq;

using GARDELIX.Data;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("close-session")]
    class CloseSession : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            session.CloseSession();
            return new JObject();
        }
    }
}
