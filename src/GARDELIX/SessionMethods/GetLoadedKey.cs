/*
 * Returns the active key's user id under USER_ID, or an empty object when no key is loaded in this
 * session.
 */
using Newtonsoft.Json.Linq;
using System.Web;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("get-loaded-key")]
    class GetLoadedKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject obj = new JObject();
            if(session.activeKey != null)
                obj.Add("USER_ID", session.activeKey.Container.UserId);

            return obj;
        }
    }
}
