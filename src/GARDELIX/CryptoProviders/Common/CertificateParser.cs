/*
 * Reads an X.509 certificate and exposes its subject attributes, identifiers and validity period.
 * Each constructor stores the certificate and hands its raw subject name to
 * parseDistinguishedName, which calls crypt32 once for the size and once to decode into a buffer,
 * then walks the native RDN arrays and stores each attribute's text. The name properties and DN
 * read that dictionary, while the identifier and date properties read the wrapped certificate
 * directly.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GARDELIX.CryptoProviders.Common
{
    /// <summary>
    /// Wraps an X509Certificate2 and decodes its subject name with CryptDecodeObject into dictRDNs.
    /// The map is keyed by dotted OID string and filled once in each constructor; the values of an
    /// OID that the subject repeats are joined with ", ".
    /// </summary>
    [ComVisible(false)]
    public class CertificateParser
    {

        /// <summary>
        /// Readable attribute names; they reach output only as the OIDCODE field of DN, through
        /// oid2str.
        /// </summary>
        private const String COUNTRY_NAME = "countryName";
        private const String STATE_OR_PROVINCE_NAME = "stateOrProvinceName";
        private const String LOCALITY_NAME = "localityName";
        private const String ORGANIZATION_NAME = "organizationName";
        private const String ORGANIZATIONAL_UNIT_NAME = "organizationalUnitName";
        private const String TITLE = "title";
        private const String COMMON_NAME = "commonName";
        private const String EMAIL_ADDRESS = "emailAddress";
        private const String SERIAL_NUMBER = "serialNumber";
        private const String PSEUDONYM = "pseudonym";
        private const String POSTAL_ADDRESS = "postalAddress";
        private const String UNSTRUCTURED_NAME = "unstructuredName";
        private const String SURNAME = "surname";
        private const String GIVENNAME = "givenName";
        private const String STREET_ADDRESS = "streetAddress";
        private const String INN = "INN";
        private const String RNS_FSS = "RNS_FSS";
        private const String KP_FSS = "KP_FSS";
        private const String OGRN = "OGRN";
        private const String SNILS = "SNILS";
        private const String OGRNIP = "OGRNIP";


        /// <summary>
        /// Managed mirrors of the crypt32 structures; field order and sequential layout must match
        /// the native ones, since parseDistinguishedName reads them with PtrToStructure and steps
        /// through arrays by Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CERT_NAME_INFO
        {
            internal uint cRDN;
            internal IntPtr rgRDN;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CERT_RDN
        {
            internal uint cRDNAttr;
            internal IntPtr rgRDNAttr;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CERT_RDN_ATTR
        {
            internal IntPtr pszObjId;
            internal uint dwValueType;
            /// <summary>
            /// Value is embedded, not a pointer, so its size is part of
            /// Marshal.SizeOf(CERT_RDN_ATTR) when the attribute array is stepped through.
            /// </summary>
            internal CRYPTOAPI_BLOB Value;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CRYPTOAPI_BLOB
        {
            internal uint cbData;
            internal IntPtr pbData;
        }

        private Dictionary<string, string> dictRDNs;

        /// <summary>
        /// X509_NAME tells CryptDecodeObject to decode the bytes into a CERT_NAME_INFO, which is
        /// the layout read back below.
        /// </summary>
        internal const uint X509_ASN_ENCODING = 0x00000001;
        internal const uint X509_NAME = 7;

        /// <summary>
        /// With a zero pvStructInfo the call only reports the needed size in cbStructInfo; with a
        /// buffer it fills that buffer.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CryptDecodeObject(uint dwCertEncodingType,
                                    uint lpszStructType, IntPtr pbEncoded,
                                    uint cbEncoded, uint dwFlags,
                                    IntPtr pvStructInfo, out uint cbStructInfo);
        /// <summary>
        /// With a null buffer and zero length it returns the needed length in characters,
        /// terminator included; a second call fills a buffer of that length.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint CertRDNValueToStr(uint dwValueType, ref CRYPTOAPI_BLOB pValue, IntPtr psz, uint csz);


        private X509Certificate2 cert;

        /// <summary>
        /// Maps dotted OIDs to the readable names above; DN uses "" for an OID not listed.
        /// </summary>
        private Dictionary<String, String> oid2str = new Dictionary<string, string>() {
            { "2.5.4.6", COUNTRY_NAME },
            { "2.5.4.8", STATE_OR_PROVINCE_NAME },
            { "2.5.4.7", LOCALITY_NAME },
            { "2.5.4.10", ORGANIZATION_NAME },
            { "2.5.4.11", ORGANIZATIONAL_UNIT_NAME },
            { "2.5.4.12", TITLE },
            { "2.5.4.3", COMMON_NAME },
            { "1.2.840.113549.1.9.1", EMAIL_ADDRESS },
            { "2.5.4.5", SERIAL_NUMBER },
            { "2.5.4.65", PSEUDONYM },
            { "2.5.4.16", POSTAL_ADDRESS },
            { "1.2.840.113549.1.9.2", UNSTRUCTURED_NAME },
            { "2.5.4.4", SURNAME },
            { "2.5.4.42", GIVENNAME },
            { "2.5.4.9", STREET_ADDRESS },
            { "1.2.643.3.131.1.1", INN },
            { "1.2.643.3.141.1.1", RNS_FSS },
            { "1.2.643.3.141.1.2", KP_FSS },
            { "1.2.643.100.1", OGRN },
            { "1.2.643.100.3", SNILS },
            { "1.2.643.100.5", OGRNIP }
        };

        /// <summary>
        /// The bytes must be an encoding X509Certificate2 accepts, or the constructor throws before
        /// the dictionary is built.
        /// </summary>
        public CertificateParser(byte[] bDERData)
        {
            cert = new X509Certificate2(bDERData);

            dictRDNs = new Dictionary<string, string>();
            parseDistinguishedName(cert.SubjectName.RawData);
        }

        /// <summary>
        /// Keeps a reference to the caller's certificate instance.
        /// </summary>
        public CertificateParser(X509Certificate2 certificate)
        {
            cert = certificate;
            dictRDNs = new Dictionary<string, string>();
            parseDistinguishedName(cert.SubjectName.RawData);
        }

        /// <summary>
        /// Utils.pem2der extracts the "CERTIFICATE" block as DER, which then goes through the
        /// byte-array constructor.
        /// </summary>
        public CertificateParser(string strPEMData) : this(Utils.pem2der(strPEMData, "CERTIFICATE"))
        {

        }

        /// <summary>
        /// Null when the subject has no common name; the other name properties below behave the
        /// same for their OIDs.
        /// </summary>
        public String CommonName
        {
            get
            {
                string v = null;
                dictRDNs.TryGetValue("2.5.4.3", out v);
                return v;
            }
        }

        public String Title
        {
            get
            {
                string v = null;
                dictRDNs.TryGetValue("2.5.4.12", out v);
                return v;
            }
        }

        public String Surname
        {
            get
            {
                string v = null;
                dictRDNs.TryGetValue("2.5.4.4", out v);
                return v;
            }
        }

        public String Organization
        {
            get
            {
                string v = null;
                dictRDNs.TryGetValue("2.5.4.10", out v);
                return v;
            }
        }

        public String GivenName
        {
            get
            {
                string v = null;
                dictRDNs.TryGetValue("2.5.4.42", out v);
                return v;
            }
        }

        /// <summary>
        /// X509Certificate2.Thumbprint is the hex SHA-1 hash of the whole encoded certificate.
        /// </summary>
        public String Fingerprint
        {
            get { return cert.Thumbprint; }
        }

        public string Serial
        {
            get { return cert.SerialNumber; }
        }

        /// <summary>
        /// Builds a new identifier from the public key on each read, SHA-1 over the key by default,
        /// instead of reading a Subject Key Identifier extension, so the result need not equal one
        /// the issuer wrote.
        /// </summary>
        public string SubjectKeyId
        {
            get
            {
                X509SubjectKeyIdentifierExtension ski = new X509SubjectKeyIdentifierExtension(cert.PublicKey, true);
                return ski.SubjectKeyIdentifier;
            }
        }

        /// <summary>
        /// NotBefore is local time, so it is converted to UTC before the comparison; at exactly
        /// NotBefore the result is false.
        /// </summary>
        public bool NotYetValid
        {
            get
            {
                return DateTime.Compare(DateTime.UtcNow, cert.NotBefore.ToUniversalTime()) < 0;
            }
        }

        /// <summary>
        /// At exactly NotAfter the result is still false; only later instants count as expired.
        /// </summary>
        public bool Expired
        {
            get
            {
                return DateTime.Compare(DateTime.UtcNow, cert.NotAfter.ToUniversalTime()) > 0;
            }
        }

        /// <summary>
        /// True only while UtcNow lies within NotBefore to NotAfter inclusive; the two checks read
        /// the clock separately.
        /// </summary>
        public bool Valid
        {
            get
            {
                return !NotYetValid && !Expired;
            }
        }

        public DateTime NotAfter
        {
            get { return cert.NotAfter; }
        }

        public DateTime NotBefore
        {
            get { return cert.NotBefore; }
        }

        public String DN
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kvp in dictRDNs)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(",");
                    }
                    string name = null;
                    if (!oid2str.TryGetValue(kvp.Key, out name))
                    {
                        name = "";
                    }
                    // JsonConvert.ToString quotes and escapes the value; the OID and name are
                    // appended without escaping.
                    sb.Append("{\"OID\":\"").Append(kvp.Key).Append("\",\"OIDCODE\":\"").Append(name).Append("\",\"VALUE\":").Append(JsonConvert.ToString(kvp.Value)).Append("}");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// A missing part is null and concatenates as empty, so a subject with only a surname gives
        /// that surname followed by a space.
        /// </summary>
        public String FIO
        {
            get { return Surname + " " + GivenName; }
        }

        private void parseDistinguishedName(byte[] rawData)
        {
            // CryptDecodeObject takes a pointer, so the encoded name is copied into unmanaged
            // memory, freed at the end of the method.
            IntPtr rawDataPtr = Marshal.AllocHGlobal(rawData.Length);
            Marshal.Copy(rawData, 0, rawDataPtr, rawData.Length);

            IntPtr pb = IntPtr.Zero;
            uint cb = 0;

            // If either call fails or reports zero size, the dictionary stays empty and no
            // exception is raised.
            if (CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, rawDataPtr, (uint)rawData.Length, 0, IntPtr.Zero, out cb))
            {
                if (cb > 0)
                {
                    IntPtr structInfoPtr = Marshal.AllocHGlobal((int)cb);
                    if (CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, rawDataPtr, (uint)rawData.Length, 0, structInfoPtr, out cb))
                    {
                        if (cb > 0)
                        {
                            CERT_NAME_INFO nameInfo = (CERT_NAME_INFO)Marshal.PtrToStructure(structInfoPtr, typeof(CERT_NAME_INFO));

                            // The outer loop walks the RDN sets and the inner one their
                            // attributes; pointers advance by the managed struct size, so the
                            // third RDN is read at rgRDN + 2 × SizeOf(CERT_RDN).
                            for (int i = 0; i < nameInfo.cRDN; i++)
                            {
                                IntPtr prdn = (IntPtr.Add(nameInfo.rgRDN, i * Marshal.SizeOf(typeof(CERT_RDN))));
                                CERT_RDN rdn = (CERT_RDN)Marshal.PtrToStructure(prdn, typeof(CERT_RDN));
                                for (int j = 0; j < rdn.cRDNAttr; j++)
                                {
                                    IntPtr prdnAttr = IntPtr.Add(rdn.rgRDNAttr, j * Marshal.SizeOf(typeof(CERT_RDN_ATTR)));
                                    CERT_RDN_ATTR rdnAttr = (CERT_RDN_ATTR)Marshal.PtrToStructure(prdnAttr, typeof(CERT_RDN_ATTR));
                                    String value = "";
                                    // Type 5 values are read straight from pbData as a
                                    // zero-terminated ANSI string; every other type goes through
                                    // CertRDNValueToStr.
                                    if (rdnAttr.dwValueType == 5)
                                    {                                        
                                        value = Marshal.PtrToStringAnsi(rdnAttr.Value.pbData);
                                    } else
                                    {
                                        // The returned length counts UTF-16 characters including
                                        // the terminator, so the buffer is twice that many bytes.
                                        uint length = CertRDNValueToStr(rdnAttr.dwValueType, ref rdnAttr.Value, IntPtr.Zero, 0);
                                        IntPtr ptr = Marshal.AllocHGlobal((int)(length * 2));
                                        CertRDNValueToStr(rdnAttr.dwValueType, ref rdnAttr.Value, ptr, length);
                                        value = Marshal.PtrToStringUni(ptr);
                                        Marshal.FreeHGlobal(ptr);
                                    }
                                    // A repeated OID, such as a second organizational unit,
                                    // adds its value to the first.
                                    String oid = Marshal.PtrToStringAnsi(rdnAttr.pszObjId);
                                    String first;
                                    // For example, OU values "A" then "B" are stored as "A, B".
                                    dictRDNs[oid] = dictRDNs.TryGetValue(oid, out first) ? first + ", " + value : value;
                                }
                            }
                        }
                    }
                    Marshal.FreeHGlobal(structInfoPtr);
                }
            }
            Marshal.FreeHGlobal(rawDataPtr);
        }

    }
}
