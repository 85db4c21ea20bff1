/*
 * Handles update-crl. After the same signature and token check as update-ca, it writes each CRL
 * into the CA registry key as a "<name>.crl" value. Next to it goes a "<name>.crl.sha1" value
 * holding the SHA-1 of the CRL's DER form. CRLs lists base64 PEM CRLs directly, while CRLs_zip
 * lists base64 zip archives whose first entry is the PEM CRL. Each archive is also saved as
 * "<name>.zip" under the current directory. The stored hash is what update-ca compares against to
 * find changed CRLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using GARDELIX.CryptoProviders.Common;
using System.IO;
using Ionic.Zip;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("update-crl")]
    class UpdateCRLs : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var signedData = this.getString("signedData", true);
            var signature = this.getString("signature", true);
            JObject data;
            string token;
            try
            {
                data = JsonConvert.DeserializeObject(signedData) as JObject;
                if (!Shared.CheckSignature(signature, signedData))
                    throw new Exception("Подпись не верна");
                token = data["token"].Value<string>();
                if (session.sessionToken != token)
                    throw new Exception("Неверный токен");
            }
            catch 
            { 
                throw new GARDELIXException("Ошибка обновления ключей УЦ");
            }

            JToken CRLs, CRLs_zip;
            try
            {
                // Both lists are required, and a missing key makes the conversion throw so the
                // request fails.
                CRLs = data["CRLs"].Value<JToken>();
                CRLs_zip = data["CRLs_zip"].Value<JToken>();
            }
            catch 
            { 
                throw new GARDELIXException("Ошибка обновления списка отмены сертификатов УЦ"); 
            }

            var machineRegistryKey = Utils.GetCARegistryKey();
            var sha1 = new SHA1Managed();

            foreach (var ca in CRLs)
            {
                if (ca is JObject == false)
                    throw new GARDELIXException("Ошибка обновления списка отмены сертификатов УЦ");

                var crl_pair = (ca as JObject).Properties().First();
                var encoded_crl = Convert.FromBase64String(crl_pair.Value.ToString());
                // Empty CRLs are skipped and leave the registry unchanged.
                if (encoded_crl.Length == 0) continue;
                
                machineRegistryKey.SetValue(crl_pair.Name + ".crl", encoded_crl);
                // The raw PEM bytes are stored, but the hash is taken over the DER form.
                var der_crl = Utils.pem2der(System.Text.Encoding.ASCII.GetString(encoded_crl), "X509 CRL");
                var sha1hash = sha1.ComputeHash(der_crl);
                machineRegistryKey.SetValue(crl_pair.Name + ".crl.sha1", Utils.ByteArrayToString(sha1hash));
            }

            foreach (var crl_zip_pair in CRLs_zip)
            {
                if (crl_zip_pair is JObject == false)
                    throw new GARDELIXException("Неверный формат");
                var crl_pair = (crl_zip_pair as JObject).Properties().First();
                var encoded_crl = Convert.FromBase64String(crl_pair.Value.ToString());
                var memory_zip_stream = new MemoryStream(encoded_crl);
                // The archive name goes through ResolveZipPath, so the file cannot land outside
                // the current directory.
                using (var physical_zip_stream = new FileStream(ResolveZipPath(crl_pair.Name), FileMode.Create, FileAccess.Write))
                    memory_zip_stream.CopyTo(physical_zip_stream);
                // CopyTo has left the stream at the end, so it is rewound before reading.
                memory_zip_stream.Position = 0;
                var zip = ZipFile.Read(memory_zip_stream);
                // Only the first entry is read, into a buffer sized from its UncompressedSize.
                var entry = zip.Entries.First();
                var length = (int)entry.UncompressedSize;
                Byte[] unzipped = new Byte[length];
                entry.Extract(new MemoryStream(unzipped));
                // An empty entry is not stored.
                if (length > 0)
                {
                    machineRegistryKey.SetValue(crl_pair.Name + ".crl", unzipped);
                    var der = Utils.pem2der(System.Text.Encoding.ASCII.GetString(unzipped), "X509 CRL");
                    var sha1hash = sha1.ComputeHash(der);
                    machineRegistryKey.SetValue(crl_pair.Name + ".crl.sha1", Utils.ByteArrayToString(sha1hash));
                }
            }

            return new JObject();
        }

        /// <summary>
        /// Resolves "&lt;name&gt;.zip" under the current directory and rejects any path that leaves
        /// it. For example, with base C:\app\, the name "..\x" gives C:\x.zip, which fails the
        /// prefix check.
        /// </summary>
        private static string ResolveZipPath(string name)
        {
            var baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            // The trailing separator stops a sibling such as C:\app2 from passing the prefix test
            // for C:\app.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, name + ".zip"));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new GARDELIXException("Неверный формат");
            return fullPath;
        }
    }
}
