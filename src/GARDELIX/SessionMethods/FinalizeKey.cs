/*
 * Handles finalize-key. The PEM certificate from the request is turned into DER and passed to the
 * session for the key of the user given by GARDELIX_USER_ID.
 */
using System;

using Newtonsoft.Json.Linq;

using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("finalize-key")]
    class FinalizeKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            String certificate = getString("certificate", true);
            byte[] certData = Utils.pem2der(certificate, "CERTIFICATE");
            this.session.FinalizeKey(UserId, certData);
            return new JObject();
        }
    }
}
