/*
 * Handles set-1c-path. The path returned by Integrate1C for the current user goes back under PATH,
 * and a null path is reported as the user declining to pick a folder.
 */
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("set-1c-path")]
    class Set1CPath : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var path = Integrate1C.Set1CPath(this.UserId);
            var responseObj = new JObject();
            if (path != null) {
                responseObj.Add("PATH", path);
            } else {
                throw new GARDELIXException("Пользователь отказался от выбора каталога");
            }
            return responseObj;
        }
    }
}
