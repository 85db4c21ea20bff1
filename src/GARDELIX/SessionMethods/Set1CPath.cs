using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Asks the user for a folder; a null result means the choice was cancelled and is reported as
    /// an error.
    /// </summary>
    [SessionMethod("set-1c-path")]
    class Set1CPath : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var GARDELIX_PATH = Integrate1C.Set1CPath(this.UserId);
            var responseObj = new JObject();
            if (GARDELIX_PATH != null) {
                responseObj.Add("PATH", GARDELIX_PATH);
            } else {
                throw new GARDELIXException("Пользователь отказался от выбора каталога");
            }
            return responseObj;
        }
    }
}
