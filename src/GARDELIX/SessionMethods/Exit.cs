/*
 * Handles "exit" by answering with the plain string "exit" rather than a JSON object.
 */
using System.Web;
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("exit")]
    class Exit : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            return "exit";
        }
    }
}
