/*
 * Looks up a path for the request's user id and returns it under PATH; when none is found the
 * reply is an empty object.
 */
using Newtonsoft.Json.Linq;
using System.Web;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("get-1c-path")]
    class Get1CPath : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string path = Integrate1C.Get1CPath(UserId);
            JObject obj = new JObject();
            if (path != null)
                obj.Add("PATH", path);

            return obj;
        }
    }
}
