/*
 * Handles read-1c-file, replying under DATA with what Integrate1C returns for the user given by
 * GARDELIX_USER_ID.
 */
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("read-1c-file")]
    class Read1CFile : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var responseObj = new JObject();
            responseObj.Add("DATA", Integrate1C.Read1CFile(this.UserId));
            return responseObj;
        }
    }
}
