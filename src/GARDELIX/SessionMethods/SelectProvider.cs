using System.Linq;
using System.Runtime.InteropServices;

using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders.Common;
using System.Windows.Forms;
using GARDELIX.Forms;
using GARDELIX.Data;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Lets the user choose a crypto provider from the GARDELIX_CRYPTO_PROVIDERS list and replies
    /// with its alias.
    /// </summary>
    [SessionMethod("select-provider")]
    [ComVisible(false)]
    public class SelectProvider : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var providers = getArray("GARDELIX_CRYPTO_PROVIDERS", true);
            var cryptoProviderType = this.session.SelectCryptoProvider(UserId, providers);
            var response = new JObject();
            // If no alias maps to the chosen type, FirstOrDefault gives a default pair and
            // cryptoProvider is sent as null.
            var pair = CryptoRegistry.Aliases.FirstOrDefault(alias => (alias.Value == cryptoProviderType));
            response.Add("cryptoProvider", pair.Key);
            return response;
        }
    }
}
