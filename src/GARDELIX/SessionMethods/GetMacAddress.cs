/*
 * Returns the MAC address for the requesting host. The optional "dynamic" flag, false by default,
 * is inverted before it is passed to Shared.GetMac.
 */
using Newtonsoft.Json.Linq;
using System.Web;
using GARDELIX.CryptoProviders;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("get-mac-address")]
    class GetMacAddress : GARDELIX.SessionMethods.BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject obj = new JObject();
            obj.Add("GARDELIX_MAC_ADDRESS", Shared.GetMac(hostUri, !getBool("dynamic", false)));
            return obj;
        }
    }
}
