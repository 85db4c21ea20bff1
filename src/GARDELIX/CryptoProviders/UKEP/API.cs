/*
 * Declares the Windows CryptoAPI entry points, constants and the CRYPT_SIGN_MESSAGE_PARA layout
 * used for P/Invoke. A provider context comes from CryptAcquireContext. CryptGetProvParam with
 * PP_ENUMCONTAINERS lists its containers, starting with CRYPT_FIRST and continuing with
 * CRYPT_NEXT. CryptGetUserKey opens a container key, and CryptGetKeyParam with KP_CERTIFICATE
 * reads the certificate stored with that key. The crypt32 calls open certificate stores and
 * contexts and produce signed messages. Handles and contexts obtained here are released by the
 * matching destroy, release, close or free call.
 */
namespace GARDELIX.CryptoProviders.UKEP
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// CryptoAPI declarations used by UKEP.
    /// </summary>
    static class API
    {
        public const uint PROV_GOST_2001_DH = 75;
        /// <summary>
        /// Acquires a context without opening a key container; pszContainer is then null.
        /// </summary>
        public const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        /// <summary>
        /// With CALG_SHA1, the value read through CryptGetHashParam is the 20-byte digest.
        /// </summary>
        public const uint HP_HASHVAL = 2;
        public const uint CRYPT_FIRST = 1;
        public const uint CRYPT_NEXT = 2;
        public const uint PP_ENUMCONTAINERS = 2;
        public const uint AT_KEYEXCHANGE = 1;
        public const uint KP_CERTIFICATE = 26;
        /// <summary>
        /// Read through CertGetCertificateContextProperty, this property gives the container and
        /// provider that a certificate's key belongs to.
        /// </summary>
        public const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
        public const uint X509_ASN_ENCODING = 0x00000001;
        /// <summary>
        /// Combined, the two encodings give 0x00010001 for dwMsgEncodingType.
        /// </summary>
        public const uint PKCS_7_ASN_ENCODING = 0x00010000;

        public enum ALG_ID : uint
        {
            CALG_SHA1 = 0x00008004
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public IntPtr pszObjId;
            public uint cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_SIGN_MESSAGE_PARA
        {
            /// <summary>
            /// Must hold the size of this structure in bytes, as given by Marshal.SizeOf.
            /// </summary>
            public uint cbSize;
            public uint dwMsgEncodingType;
            public IntPtr pSigningCert;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public IntPtr pvHashAuxInfo;
            /// <summary>
            /// This count and the next pointer describe an array of certificate context pointers to
            /// include in the message.
            /// </summary>
            public uint cMsgCert;
            public IntPtr rgpMsgCert;
            public uint cMsgCrl;
            public IntPtr rgpMsgCrl;
            public uint cAuthAttr;
            public IntPtr rgAuthAttr;
            public uint cUnauthAttr;
            public IntPtr rgUnauthAttr;
            public uint dwFlags;
            public uint dwInnerContentType;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptCreateHash(IntPtr hProv, ALG_ID Algid, IntPtr hKey, uint dwFlags, out IntPtr phHash);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, int dwDataLen, uint dwFlags);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetHashParam(IntPtr hHash, uint dwParam, IntPtr pbData, out uint pdwDataLen, uint dwFlags);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyHash(IntPtr hHash);
        /// <summary>
        /// Called first with a null pbData to learn the required length, then again with a buffer
        /// of that size.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, IntPtr pbData, ref uint pdwDataLen, uint dwFlags);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, out IntPtr phUserKey);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyKey(IntPtr hKey);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetKeyParam(IntPtr hKey, uint dwParam, IntPtr pbData, ref uint pdwDataLen, uint dwFlags);

        /// <summary>
        /// The A entry point takes an ANSI string, which matches the default marshalling of string
        /// here.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertOpenSystemStoreA(IntPtr hProv, string szSubsystemProtocol);
        /// <summary>
        /// Starting from IntPtr.Zero, each call returns the next context and frees the one passed
        /// in; IntPtr.Zero marks the end of the store.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore, IntPtr pPrevCertContext);
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType, IntPtr pbCertEncoded, uint cbCertEncoded);
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);
        /// <summary>
        /// With a null pbSignedBlob, the call sets only pcbSignedBlob to the needed size; a second
        /// call with a buffer of that size fills it.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptSignMessage(IntPtr pSignPara, bool fDetachedSignature, uint cToBeSigned, IntPtr rgpbToBeSigned, IntPtr rgcbToBeSigned, IntPtr pbSignedBlob, ref uint pcbSignedBlob);

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();
    }
}
