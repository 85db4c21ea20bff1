/*
 * Lists the user's signing certificates and signs data through Windows CryptoAPI and a GOST
 * cryptographic service provider. EnumerateCertificates merges two sources keyed by thumbprint:
 * non-CA certificates from the "My" store that are not known to lack a private key, and
 * certificates stored in the provider's key containers. Both sources skip certificates whose
 * signature algorithm OID starts with 1.2.840.113549. Sign builds a CRYPT_SIGN_MESSAGE_PARA and
 * calls CryptSignMessage twice, once for the size and once to write the detached signature.
 * Fingerprint returns an uppercase hex SHA-1 hash.
 */
namespace GARDELIX.CryptoProviders.UKEP
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;

    [ComVisible(false)]
    public class UKEP
    {
        /// <summary>
        /// For example, bytes 0x0A, 0xFF give "0A-FF" from BitConverter and then "0AFF"; null gives
        /// null.
        /// </summary>
        private static string BytesToHexString(byte[] value)
        {
            return (value != null) ? BitConverter.ToString(value).Replace("-", "") : null;
        }

        /// <summary>
        /// Returns null when no verify-only context can be acquired, an empty string when hashing
        /// fails, and otherwise 40 uppercase hex characters, the same format as
        /// X509Certificate2.Thumbprint.
        /// </summary>
        private static string fingerprint(byte[] arrbData)
        {
            IntPtr hProv = IntPtr.Zero;
            if (!API.CryptAcquireContext(out hProv, null, "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", API.PROV_GOST_2001_DH, API.CRYPT_VERIFYCONTEXT))
                return null;
            // 20 bytes is the SHA-1 length; dwSize is updated by CryptGetHashParam and then bounds
            // the copy.
            uint dwSize = 20;
            IntPtr lpHashBuffer = Marshal.AllocHGlobal((int)dwSize);
            string result = "";
            try
            {
                byte[] arrbHashBuffer = new byte[20];
                IntPtr hHash;
                if (API.CryptCreateHash(hProv, API.ALG_ID.CALG_SHA1, IntPtr.Zero, 0, out hHash))
                {
                    if (API.CryptHashData(hHash, arrbData, arrbData.Length, 0) && API.CryptGetHashParam(hHash, API.HP_HASHVAL, lpHashBuffer, out dwSize, 0))
                    {
                        Marshal.Copy(lpHashBuffer, arrbHashBuffer, 0, (int)dwSize);
                        result = BytesToHexString(arrbHashBuffer);
                    }
                    API.CryptDestroyHash(hHash);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(lpHashBuffer);
            }
            API.CryptReleaseContext(hProv, 0);
            return result;
        }

        /// <summary>
        /// Certificates from the current user's "My" store, keyed by thumbprint.
        /// </summary>
        private static Dictionary<string, X509Certificate2> enum_certs()
        {
            IntPtr pTemp = IntPtr.Zero;
            Dictionary<string, X509Certificate2> certs = new Dictionary<string, X509Certificate2>();
            IntPtr hStore;

            hStore = API.CertOpenSystemStoreA(IntPtr.Zero, "My");
            if (hStore == IntPtr.Zero)
                throw new Exception(string.Format("CertOpenSystemStore error 0x{0:X8}", API.GetLastError()));

            IntPtr hProv;
            // This context is never used here. Only its acquisition is checked.
            API.CryptAcquireContext(out hProv, null, "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", API.PROV_GOST_2001_DH, API.CRYPT_VERIFYCONTEXT);
            if (hProv == IntPtr.Zero)
            {
                uint error = API.GetLastError();
                API.CertCloseStore(hStore, 0);
                throw new Exception(string.Format("CryptAcquireContext error 0x{0:X8}", error));
            }
            API.CryptReleaseContext(hProv, 0);

            do
            {
                // Each call receives the previous context and returns the next one, or zero after
                // the last certificate.
                pTemp = API.CertEnumCertificatesInStore(hStore, pTemp);
                if (pTemp == IntPtr.Zero)
                    break;

                X509Certificate2 cert = new X509Certificate2(pTemp);
                bool isCACert = false;
                // A certificate counts as a CA when its basic constraints extension has the CA
                // flag set.
                foreach (X509Extension ext in cert.Extensions)
                {
                    if (ext.Oid.Value == "2.5.29.19" && ((X509BasicConstraintsExtension)ext).CertificateAuthority)
                    {
                        isCACert = true;
                        break;
                    }
                }
                if (!isCACert)
                {
                    uint dwData = 0;
                    bool haveKey = true;
                    // A size-only query for the key provider property. Only error 0x80092004 marks
                    // the certificate as having no key; any other failure still counts as having
                    // one.
                    if (!API.CertGetCertificateContextProperty(pTemp, API.CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref dwData))
                    {
                        if (API.GetLastError() == 0x80092004)
                            haveKey = false;
                    }
                    if (haveKey && !cert.SignatureAlgorithm.Value.StartsWith("1.2.840.113549"))
                        certs.Add(cert.Thumbprint, cert);
                }
            }
            while (pTemp != IntPtr.Zero);

            API.CertCloseStore(hStore, 0);

            return certs;
        }

        /// <summary>
        /// Walks the provider's container names with PP_ENUMCONTAINERS, starting with CRYPT_FIRST.
        /// Each name takes a size query and then a read, and each container's exchange key
        /// certificate is collected by thumbprint.
        /// </summary>
        private static Dictionary<string, X509Certificate2> enum_certs_in_containers()
        {
            Dictionary<string, X509Certificate2> certs = new Dictionary<string, X509Certificate2>();

            IntPtr hProv;
            API.CryptAcquireContext(out hProv, null, "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", API.PROV_GOST_2001_DH, API.CRYPT_VERIFYCONTEXT);
            if (hProv == IntPtr.Zero)
                throw new Exception(string.Format("CryptAcquireContext error 0x{0:X8}", API.GetLastError()));

            uint dwFlags = API.CRYPT_FIRST;
            uint dwData = 0;
            // The first call passes no buffer, so it only sets dwData to the size needed.
            while (API.CryptGetProvParam(hProv, API.PP_ENUMCONTAINERS, IntPtr.Zero, ref dwData, dwFlags))
            {
                if (dwData == 0)
                    break;
                IntPtr ptr = Marshal.AllocHGlobal((int)dwData);
                string strName = null;
                if (!API.CryptGetProvParam(hProv, API.PP_ENUMCONTAINERS, ptr, ref dwData, dwFlags))
                {
                    Marshal.FreeHGlobal(ptr);
                    continue;
                }
                else
                    strName = Marshal.PtrToStringAnsi(ptr);
                IntPtr hProv2 = IntPtr.Zero;
                IntPtr hKey;
                // Only the AT_KEYEXCHANGE key is examined. Containers whose key can't be opened
                // are skipped silently. The key and the context are released after each container.
                if (API.CryptAcquireContext(out hProv2, strName, "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", API.PROV_GOST_2001_DH, 0) && API.CryptGetUserKey(hProv2, API.AT_KEYEXCHANGE, out hKey))
                {
                    dwData = 0;
                    // Size query for the certificate stored with the key; the second call below
                    // fills the buffer.
                    if (API.CryptGetKeyParam(hKey, API.KP_CERTIFICATE, IntPtr.Zero, ref dwData, 0))
                    {
                        IntPtr ptr2 = Marshal.AllocHGlobal((int)dwData);
                        if (API.CryptGetKeyParam(hKey, API.KP_CERTIFICATE, ptr2, ref dwData, 0))
                        {
                            IntPtr pTemp = API.CertCreateCertificateContext(API.X509_ASN_ENCODING, ptr2, dwData);
                            if (pTemp != IntPtr.Zero)
                            {
                                // X509Certificate2 keeps a copy of the context.
                                X509Certificate2 cert = new X509Certificate2(pTemp);
                                API.CertFreeCertificateContext(pTemp);
                                if (!cert.SignatureAlgorithm.Value.StartsWith("1.2.840.113549"))
                                    certs.Add(cert.Thumbprint, cert);
                            }
                        }
                        Marshal.FreeHGlobal(ptr2);
                    }
                    API.CryptDestroyKey(hKey);
                }
                if (hProv2 != IntPtr.Zero)
                    API.CryptReleaseContext(hProv2, 0);
                Marshal.FreeHGlobal(ptr);
                // Later calls continue the enumeration from the last container returned.
                dwFlags = API.CRYPT_NEXT;
            }
            API.CryptReleaseContext(hProv, 0);
            return certs;
        }

        /// <summary>
        /// The certificate is both signer and the one certificate embedded in the message (cMsgCert
        /// = 1). Its signature algorithm OID is also used as the hash algorithm OID. The data is
        /// passed as one block, through an unmanaged pointer array and a length array.
        /// </summary>
        public static byte[] signData(X509Certificate2 cert, byte [] data)
        {
            byte[] result = null;
            Exception exception = null;

            API.CRYPT_SIGN_MESSAGE_PARA signPara = new API.CRYPT_SIGN_MESSAGE_PARA();
            // cbSize must equal the marshalled structure size.
            signPara.cbSize = (uint)Marshal.SizeOf(typeof(API.CRYPT_SIGN_MESSAGE_PARA));
            signPara.dwMsgEncodingType = API.X509_ASN_ENCODING | API.PKCS_7_ASN_ENCODING;
            signPara.pSigningCert = cert.Handle;
            IntPtr idAlg = Marshal.StringToHGlobalAnsi(cert.SignatureAlgorithm.Value);
            signPara.HashAlgorithm.pszObjId = idAlg;
            signPara.cMsgCert = 1;
            IntPtr rgpMsgCert = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(rgpMsgCert, cert.Handle);
            signPara.rgpMsgCert = rgpMsgCert;
            IntPtr pbDataBuffer = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pbDataBuffer, data.Length);
            IntPtr rgpbToBeSigned = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(rgpbToBeSigned, pbDataBuffer);
            IntPtr rgcbToBeSigned = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
            Marshal.WriteInt32(rgcbToBeSigned, data.Length);
            IntPtr pSignPara = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(API.CRYPT_SIGN_MESSAGE_PARA)));
            Marshal.StructureToPtr(signPara, pSignPara, false);
            uint dwSigLen = 0;
            // The first call has no output buffer and only returns the signature length in
            // dwSigLen; the codes 3 and 4 in the messages tell this size query apart from the
            // signing call.
            if (API.CryptSignMessage(pSignPara, true, 1, rgpbToBeSigned, rgcbToBeSigned, IntPtr.Zero, ref dwSigLen))
            {
                var pSigBlob = Marshal.AllocHGlobal((int)dwSigLen);
                if (API.CryptSignMessage(pSignPara, true, 1, rgpbToBeSigned, rgcbToBeSigned, pSigBlob, ref dwSigLen))
                {
                    result = new byte[dwSigLen];
                    Marshal.Copy(pSigBlob, result, 0, (int)dwSigLen);
                }
                else
                {
                    exception = new Exception(string.Format("Ошибка вычисления подписи 4 0x{0:X8}", API.GetLastError()));
                }

                Marshal.FreeHGlobal(pSigBlob);
            }
            else
            {
                exception = new Exception(string.Format("Ошибка вычисления подписи 3 0x{0:X8}", API.GetLastError()));
            }

            // Every unmanaged block is freed before a stored exception is rethrown.
            Marshal.FreeHGlobal(idAlg);
            Marshal.FreeHGlobal(pSignPara);
            Marshal.FreeHGlobal(rgcbToBeSigned);
            Marshal.FreeHGlobal(rgpbToBeSigned);
            Marshal.FreeHGlobal(pbDataBuffer);
            Marshal.FreeHGlobal(rgpMsgCert);

            if (exception != null)
                throw exception;

            return result;
        }

        public string Fingerprint(byte[] bytes)
        {
            return fingerprint(bytes);
        }

        /// <summary>
        /// Container certificates overwrite store entries with the same thumbprint through the
        /// indexer, so the merge doesn't throw on duplicates.
        /// </summary>
        public Dictionary<string, X509Certificate2> EnumerateCertificates()
        {
            Dictionary<string, X509Certificate2> result = enum_certs();

            var certs = enum_certs_in_containers();

            certs.ToList().ForEach(x => result[x.Key] = x.Value);

            return result;
        }

        /// <summary>
        /// A null certificate gives null without signing.
        /// </summary>
        public byte[] Sign(X509Certificate2 certificate, byte[] data)
        {
            return certificate == null ? null : signData(certificate, data);
        }
    }
}
