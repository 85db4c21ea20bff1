using System;
using System.Runtime.InteropServices;

using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Deletes the key of the user given by GARDELIX_USER_ID; any failure is reported with the code
    /// DELETE_FAILED and the user id.
    /// </summary>
    [SessionMethod("delete-key")]
    [ComVisible(false)]
    public class DeleteKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            try
            {
                this.session.DeleteKey(UserId);
            }
            catch (Exception)
            {
                throw new GARDELIXException("Не удалось удалить ключ с идентификатором " + UserId, "DELETE_FAILED");
            }
            
            return new JObject();
        }
    }
}
