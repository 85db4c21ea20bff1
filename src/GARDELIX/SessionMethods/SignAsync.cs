/*
 * Queues a batch of documents for background signing; no signing happens here. After checking the
 * active key with a 110-second deadline, it reads the batch id, count and three URLs from the
 * message. It hands them, with the active key and the MAC address list, to the session's async
 * sign job. The reply is an empty object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders;
using GARDELIX.Passwords;
using System;
using System.Web;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("sign-async")]
    class SignAsync : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            DateTime Deadline = DateTime.Now.AddSeconds(110);
            session.CheckActiveKey(Deadline);

            string BatchId = getString("GARDELIX_BATCH_ID", true);
            int DocumentCount = getInt("GARDELIX_DOCUMENT_COUNT", true);
            string GetUrl = getString("GARDELIX_GET_URL", true);
            string PostUrl = getString("GARDELIX_PUT_URL", true);
            string CancelUrl = getString("GARDELIX_CANCEL_URL", true);

            session.asyncSignJob.AddDocumentsBatch(new DocumentsBatch()
            {
                Id = BatchId,
                Key = session.activeKey,
                DocumentsCount = DocumentCount,
                GardelixGetUrl = GetUrl,
                GardelixPostUrl = PostUrl,
                GardelixCancelUrl = CancelUrl,
                MacAddress = Shared.GetMac(hostUri, true),
                Deadline = Deadline
            });

            return new JObject();
        }
    }
}
