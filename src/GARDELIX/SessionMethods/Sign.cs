/*
 * Builds the data to sign from GARDELIX_CONTENT and any files in GARDELIX_FILES and shows it to
 * the user. It signs with the session's active key only if the preview returns no error. The
 * response echoes the context and carries the key id, the MAC address list, an 8-character hex
 * random value and the signatures.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders;
using GARDELIX.Data;
using GARDELIX.Passwords;
using System;
using System.Web;
using System.IO;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Forms;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Signs GARDELIX_CONTENT and any attached files, but only after the user confirms a preview.
    /// </summary>
    [SessionMethod("sign")]
    class Sign : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string Content = getString("GARDELIX_CONTENT", false);
            string Context = getString("GARDELIX_CONTEXT", false);

            DataToSign Data = new DataToSign(Content, null);
            Data.Deadline = DateTime.Now.AddSeconds(50);

            // The active key is checked before any file is decoded or the preview is shown, using
            // the same 50-second deadline.
            session.CheckActiveKey(Data.Deadline);

            if (message.ContainsKey("GARDELIX_FILES"))
            {
                JToken files = message["GARDELIX_FILES"];
                foreach (JToken FileInfo in files)
                {
                    //собираем в Base64 файл
                    MemoryStream m = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(m);
                    // FILE_DATA is an array of Base64 chunks; each is decoded and written in
                    // order, so the file is their concatenation.
                    foreach (JToken data in FileInfo["FILE_DATA"])
                    {
                        w.Write(Convert.FromBase64String((string)data));
                    }
                    Data.AppendFile((string)FileInfo["FILE_NAME"], m);
                }
            }

            // A non-null result goes into the error field, and nothing is signed.
            string Result = UI.ShowPreview(Data);
            JObject ret = new JObject();
            if (Result != null)
            {
                ret.Add("error", Result);
            }
            else
            {
                session.activeKey.Sign(Data);
                ret.Add("GARDELIX_CONTEXT", Context);
                ret.Add("GARDELIX_KEY_ID", Data.KeyId);
                ret.Add("GARDELIX_MAC_ADDRESS_LIST", Shared.GetMac(hostUri, true));
                ret.Add("GARDELIX_RANDOM", GARDELIX.CryptoProviders.Common.Utils.GenerateRandomString(8, "0123456789ABCDEF"));
                if(Data.HasContent)
                    ret.Add("GARDELIX_SIGNATURE", Convert.ToBase64String(Data.Signature));
                if (Data.HasFiles)
                {
                    JArray files = new JArray();
                    foreach (FileToSign File in Data.FilesToSign)
                    {
                        JObject obj = new JObject();
                        obj.Add("FILE_ID", File.SHA1);
                        obj.Add("FILE_NAME", File.FileName);
                        obj.Add("FILE_SIGNATURE", Convert.ToBase64String(File.Signature));
                        files.Add(obj);
                    }
                    // The file array is added only when it holds at least one entry.
                    if (files.Count > 0)
                        ret.Add("GARDELIX_FILE_SIGNATURES", files);
                }

            }

            return ret;
        }
    }
}
