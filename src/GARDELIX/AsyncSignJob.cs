#define ASYNC_BATCH_SIGNING

#if ASYNC_BATCH_SIGNING
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Forms;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace GARDELIX
{
    [ComVisible(false)]
    /// <summary>
    /// Асинхронная работа с запросами на подписание пачки документов
    /// </summary>
    public class AsyncSignJob
    {
        private readonly ConcurrentQueue<DocumentsBatch> queue;
        private readonly Thread thread;
        private bool isRunning = false;

        public AsyncSignJob()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            queue = new ConcurrentQueue<DocumentsBatch>();
            // A background thread, so the polling of a session never keeps the process alive.
            thread = new Thread(Run) { IsBackground = true };
        }
        
        public void Start()
        {
            thread.Start();
        }

        public void Run()
        {
            isRunning = true;
            while (isRunning)
            {
                if (queue.TryDequeue(out DocumentsBatch batch))
                {
                    Sign(batch);
                }
                else Thread.Sleep(1000);
            }
        }

        public void Stop() => isRunning = false;


        private void Sign(DocumentsBatch batch)
        {
            for (int i = 0; i < batch.DocumentsCount; i++)
            {
                try
                {
                    string document = GetDocument(batch, i);

                    DataToSign dataToSign = new DataToSign(document, batch.Id, batch.DocumentsCount)
                    {
                        Deadline = batch.Deadline
                    };

                    if (UI.ShowPreview(dataToSign) != null)
                    {
                        CancelSign(batch, Shared.STR_USER_REFUSED_TO_SIGN);
                        return;
                    }

                    batch.Key.Sign(dataToSign);
                    string strSignatureBase64 = Convert.ToBase64String(dataToSign.Signature, Base64FormattingOptions.None);
                    PostSign(batch, i, strSignatureBase64);
                }
                catch (Exception ex)
                {
                    // A cancel request that fails as well has nobody left to report to.
                    try
                    {
                        CancelSign(batch, ex.Message);
                    }
                    catch (Exception) { }
                    return;
                }
            }
            UI.EndAsyncBatch(batch.Id);
        }

        private string GetDocument(DocumentsBatch batch, int index)
        {
            JObject data = new JObject
            {
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_DOCUMENT_INDEX", index)
            };

            return PostData(batch.GardelixGetUrl, data);
        }

        private void PostSign(DocumentsBatch batch, int index, string strSignatureBase64)
        {
            JObject data = new JObject
                {
                    new JProperty("GARDELIX_SIGNATURE", strSignatureBase64),
                    new JProperty("GARDELIX_KEY_ID", batch.Key.Container.KeyId),
                    new JProperty("GARDELIX_BATCH_ID", batch.Id),
                    new JProperty("GARDELIX_DOCUMENT_INDEX", index),
                    new JProperty("GARDELIX_MAC_ADDRESS_LIST", batch.MacAddress)
                };

            PostData(batch.GardelixPostUrl, data);
        }

        private void CancelSign(DocumentsBatch batch, string reason)
        {
            UI.EndAsyncBatch(batch.Id);

            string resultCode = "100";
            switch (reason)
            {
                case Shared.STR_USER_TIMEOUT:
                    resultCode = "1";
                    break;
                case Shared.STR_USER_REFUSED_TO_SIGN:
                    resultCode = "2";
                    break;
            }

            JObject data = new JObject
                {
                    new JProperty("GARDELIX_BATCH_ID", batch.Id),
                    new JProperty("GARDELIX_ERROR_CODE", resultCode)
                };

            PostData(batch.GardelixCancelUrl, data);
        }

        private string PostData(string url, JObject data)
        {
            List<string> parameters = new List<string>();

            parameters.Add("GARDELIX_RANDOM=" + CryptoProviders.Common.Utils.GenerateRandomString(8, "0123456789ABCDEF"));

            foreach (KeyValuePair<string, JToken> x in data)
            {
                parameters.Add(x.Key + "=" + EncodeParam(x.Value.ToString()));
            }

            string strUrl = url + string.Join("&", parameters);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strUrl);
            request.UserAgent = "GARDELIX Plugin " + Shared.Version;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Stream responseStream = response.GetResponseStream();
                if (responseStream == null)
                {
                    return null;
                }

                using (StreamReader reader = new StreamReader(responseStream))
                {
                    string output = reader.ReadToEnd();
                    response.Close();

                    return output;
                }
            }
        }

        public void AddDocumentsBatch(DocumentsBatch batch)
        {
            queue.Enqueue(batch);
        }
        
        /// <summary>
        /// Замена спец. символов в строке, передаваемой в параметрах запроса
        /// </summary>
        /// <param name="param">Строка для замены спец. символов</param>
        /// <returns>Результат с замененными спец. символами</returns>
        private string EncodeParam(string param)
        {
            return param
                .Replace("+", "%2B")
                .Replace("=", "%3D")
                .Replace(":", "%3A");
        }
    }
}
#endif
