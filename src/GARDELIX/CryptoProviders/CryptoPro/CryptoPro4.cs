using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.CryptoPro;
using GARDELIX.Passwords;
using GARDELIX.Tokens;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace GARDELIX.CryptoProviders.CryptoPro
{
    /// <summary>
    /// ICryptoProvider backed by the native cpro4.dll through CryptoProLib. Every native call names
    /// the container by Container.Serial, and the request file lives in a folder derived from
    /// Container.Location and Container.Id.
    /// </summary>
    [ComVisible(false)]
    public class CryptoPro4 : ICryptoProvider
    {
        private CryptoProLib lib;

        private const String StrCertificateRequestFilename = "req.pem";

        public CryptoPro4()
        {
            Info = new CryptoProviderInfo()
            {
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.CryptoPro_40,
                Name = "КриптоПро CSP 4.0"
            };

            lib = new CryptoProLib();
        }

        public void Init()
        {
        }

        public void Done()
        {

        }

        /// <summary>
        /// Reads the key parameter and signature algorithm OIDs that CSRData took from the XML
        /// template. It assigns a fresh container name and stores it in Container.Serial before the
        /// native call, so later calls can find the keys.
        /// </summary>
        public void GenerateKeyPair(CryptoContext context)
        {
            String keyParams = context.CertificateRequestData.keyParametersId;
            String signAlg = context.CertificateRequestData.signatureAlgorithmId;

            String containerId = GenerateContainerId();
            context.Container.Serial = containerId;

            // Generate keys
            String password = context.Password.CopyText();
            // CopyText gives one character per byte, so Latin-1 gives back the password's own bytes,
            // whatever its letters. SignData, CheckPassword and ChangePrivateKeyPassword encode the
            // same way, so a given password always yields the same bytes.
            byte[] bPassword = Encoding.GetEncoding("iso-8859-1").GetBytes(password + "\0");

            lib.GenerateKeyPair(containerId, bPassword, keyParams, signAlg);
        }

        /// <summary>
        /// Takes the first 6 bytes of a new GUID as hex with the dashes removed, which gives 12
        /// upper-case hex characters. For example, 0A-1B-2C-3D-4E-5F becomes "0A1B2C3D4E5F".
        /// </summary>
        private String GenerateContainerId()
        {
            return BitConverter.ToString(System.Guid.NewGuid().ToByteArray(), 0, 6).Replace("-", "");
        }

        /// <summary>
        /// The native request bytes are written to req.pem in the container folder and then parsed
        /// back as PEM. The output must therefore hold a "-----BEGIN CERTIFICATE REQUEST-----"
        /// block. The method returns DER.
        /// </summary>
        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            // Pass content and certificate request parameters

            String path = location2path(context.Container);

            if (!System.IO.File.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            String csrFilename = Path.Combine(path, StrCertificateRequestFilename);
            String containerId = context.Container.Serial;


            byte[] csrPKCS10 = lib.MakeCertificateRequest(containerId, context.CertificateRequestData.xmlCSRData);

            File.WriteAllBytes(csrFilename, csrPKCS10);

            // Load and convert to DER
            return GetDEREncodedCSR(csrFilename);
        }

        /// <summary>
        /// An empty, null or "." location, or a bare drive such as "D:", is expanded to
        /// &lt;base&gt;\gardelix\containers\&lt;Id&gt;. The base is the application path or that
        /// drive. Any other location is used as given.
        /// </summary>
        private String location2path(CryptoContainer container)
        {
            String location = container.Location;
            String appPath = Shared.GetAppPath();

            if (location == null || location.Length == 0 || location == ".")
            {
                // Storage not defined
                location = Path.Combine(appPath, "gardelix", "containers", container.Id);
            }
            else if (Regex.IsMatch(location, "^[A-z]:$"))
            {
                // Just the drive
                location = Path.Combine(location, "gardelix", "containers", container.Id);
            }
            return location;
        }

        /// <summary>
        /// Any bytes before the first "-----BEGIN" are dropped so that pem2der only sees the PEM
        /// block.
        /// </summary>
        private byte[] GetDEREncodedCSR(String fileName)
        {
            byte[] rawdata = File.ReadAllBytes(fileName);
            byte[] pattern = Encoding.ASCII.GetBytes("-----BEGIN");

            // Find -----BEGIN CERTIFICATE REQUEST-----
            int ofs = KPMatch.indexOf(rawdata, pattern);

            // Parse PEM file
            byte[] tmp = new byte[rawdata.Length - ofs];
            Array.Copy(rawdata, ofs, tmp, 0, rawdata.Length - ofs);
            String pemCSR = Encoding.ASCII.GetString(tmp);

            return Utils.pem2der(pemCSR, "CERTIFICATE REQUEST");
        }

        /// <summary>
        /// The signer certificate is the container's own: another key of the same person has a
        /// certificate with the same subject. Any failure is logged to the console and rethrown as
        /// CryptoProviderException. The original exception is not attached.
        /// </summary>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            try
            {
                X509Certificate2 signerCert = new X509Certificate2(context.Container.Certificate);
                String password = context.Password.CopyText();
                byte[] bPassword = Encoding.GetEncoding("iso-8859-1").GetBytes(password + "\0");
                return lib.SignData(context.Container.Serial, bPassword, signerCert.RawData, data);
            }
            catch (Exception e1)
            {
                Console.WriteLine(e1.Message);
                throw new CryptoProviderException("Ошибка подписания");
            }
        }

        /// <summary>
        /// FindBySubjectName matches a substring of the subject. It searches the CurrentUser "My"
        /// store and includes expired certificates, because validOnly is false. It returns the
        /// first match, or null when nothing matches.
        /// </summary>
        public X509Certificate2 GetSignerCert(String signerName)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection origCerts =
                store.Certificates.Find(X509FindType.FindBySubjectName, signerName, false);

            if (origCerts.Count == 0)
            {
                store.Close();
                return null;
            }

            store.Close();
            return origCerts[0];
        }

        /// <summary>
        /// A key that is still being created has no container to check against, so newKey returns
        /// true without a native call.
        /// </summary>
        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            if (newKey)
            {
                return true;
            }

            return lib.CheckPassword(context.Container.Serial, context.Password);
        }

        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            byte[] oldPass = Encoding.GetEncoding("iso-8859-1").GetBytes(context.Password.CopyText() + "\0");
            byte[] newPass = Encoding.GetEncoding("iso-8859-1").GetBytes(context.NewPassword.CopyText() + "\0");
            lib.ChangePassword(context.Container.Serial, oldPass, newPass);
        }

        /// <summary>
        /// The certificate goes into the native container first. The pending request is cleared and
        /// the container persisted only after that call returns.
        /// </summary>
        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            lib.StoreCertificate(context.Container.Serial, certificate);
            context.Container.Request = null;
            context.Container.Certificate = certificate;
            context.Container.Persist();
        }

        public bool ImportExistingKey(KeyConfig config)
        {
            throw new NotImplementedException();
        }

        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            return lib.CheckVersion();
        }

        /// <summary>
        /// Set once in the constructor, with no setter.
        /// </summary>
        public CryptoProviderInfo Info
        {
            get;
        }

        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            throw new NotImplementedException();
        }

        public void SaveMetadata(CryptoContext context, byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] LoadMetadata(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
            throw new NotImplementedException();
        }

        public void TokenRemoved()
        {
            throw new NotImplementedException();
        }

        public List<String> Enumerate()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The container folder, if there is one, is removed before the native container. A
        /// location used as given may hold other containers and files, so there only the request
        /// file goes.
        /// </summary>
        public void DeleteKey(CryptoContext context)
        {
            String path = location2path(context.Container);
            if (Directory.Exists(path))
            {
                if (path == context.Container.Location)
                {
                    File.Delete(Path.Combine(path, StrCertificateRequestFilename));
                }
                else
                {
                    Directory.Delete(path, true);
                }
            }
            lib.DeleteContainer(context.Container.Serial);
        }
    } // Class
} // Namespace
