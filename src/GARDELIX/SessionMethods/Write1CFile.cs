/*
 * Handles write-1c-file. The base64 DATA parameter is decoded to bytes and written through
 * Integrate1C for the user given by GARDELIX_USER_ID.
 */
using System;

using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("write-1c-file")]
    class Write1CFile : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            String b64Data = getString("DATA", true);
            Integrate1C.Write1CFile(this.UserId, Convert.FromBase64String(b64Data));
            return new JObject();
        }
    }    
}
