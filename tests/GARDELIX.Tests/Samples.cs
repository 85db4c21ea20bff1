/*
 * Sample inputs shared by the tests: a base64 certificate with the keyId that enumerate-keys is
 * expected to report for it, a base64 request, a user name, and a generator for the XML document
 * that describes a new request. Tests decode the strings with Convert.FromBase64String or compare
 * them as they stand. CsrXml places UserName into the subject, so the name and the template stay
 * consistent. The optional arguments let a test swap the key and signature algorithms while
 * keeping the rest of the template fixed.
 */
namespace GARDELIX.Tests
{
    /// <summary>
    /// The certificate and the request of SelfTests.WriteMetadata, and a request template in the
    /// form of SelfTests.testCreateNewKey whose CN is the user's name.
    /// </summary>
    static class Samples
    {
        /// <summary>
        /// Base64 DER certificate; SessionTests stores its decoded bytes in a container and expects
        /// enumerate-keys to read an organization and a validity start from it.
        /// </summary>
        public const string Certificate = "MIIE4jCCBEygAwIBAgIJAQECAR8BCQGRMAwGCCqFAwcBAQMDBQAwgccxCzAJBgNVBAYTAlJVMRYwFAYDVQQHDA1ZZWthdGVyaW5idXJnMRYwFAYDVQQIDA1TdmVyZGxvdnNrYXlhMSEwHwYJKoZIhvcNAQkBFhJhZG1pbkBpbmZvc3lzY28ucnUxFjAUBgNVBAoMDUluZm9zeXNjbyBMTEMxCzAJBgNVBAsMAklUMQ4wDAYDVQQMDAVBZG1pbjEfMB0GA1UEAwwWSXZhbm92IEl2YW4gSXZhbm92aXRjaDEPMA0GA1UEBAwGSXZhbm92MB4XDTIwMDQyOTA5NTIwMVoXDTIxMDQyOTA5NTIwMVowZDELMAkGA1UEBhMCUlUxHzAdBgNVBAoMFtCe0YDQs9Cw0L3QuNC30LDRhtC40Y8xGzAZBgNVBAwMEtC00L7Qu9C20L3QvtGB0YLRjDEXMBUGA1UEAwwO0KLQtdGB0YIg0KQg0JswZjAfBggqhQMHAQEBATATBgcqhQMCAiMBBggqhQMHAQECAgNDAARAz3rLhyq+TruIihQ+bYYa6kOfMXtnVspge2h0G6yiKRbp6UH3CxmYHMxMli50UGBtWPcoIkkl5wwuHVF9Qp47uaOCAnIwggJuMAwGA1UdEwEB/wQCMAAwHQYDVR0OBBYEFK3kixOUHDPZlTma79A/OhXqfi1MMIH7BgNVHSMEgfMwgfCAFL6Ud2fC8QfMAdl07+ImEDx7ErKzoYHNpIHKMIHHMQswCQYDVQQGEwJSVTEWMBQGA1UEBwwNWWVrYXRlcmluYnVyZzEWMBQGA1UECAwNU3ZlcmRsb3Zza2F5YTEhMB8GCSqGSIb3DQEJARYSYWRtaW5AaW5mb3N5c2NvLnJ1MRYwFAYDVQQKDA1JbmZvc3lzY28gTExDMQswCQYDVQQLDAJJVDEOMAwGA1UEDAwFQWRtaW4xHzAdBgNVBAMMFkl2YW5vdiBJdmFuIEl2YW5vdml0Y2gxDzANBgNVBAQMBkl2YW5vdoIIAQEBAQEJAQEwCwYDVR0PBAQDAgP4MB0GA1UdJQQWMBQGCCsGAQUFBwMCBggrBgEFBQcDBDAvBgUqhQNkbwQmDCTQodCa0JfQmCAi0KDRg9GC0L7QutC10L0g0K3QptCfIDIuMCIwHQYDVR0gBBYwFDAIBgYqhQNkcQEwCAYGKoUDZHEBMIHEBgUqhQNkcASBujCBtwwi0KHQmtCX0JggItCa0YDQuNC/0YLQvi3QmtCe0JwgMy4zIgwe0J/QkNCaINCj0KYgIk5vdGFyeS1QUk8iIHYuMi43DDfQl9Cw0LrQu9GO0YfQtdC90LjQtSDihJYgMTQ5LzMvMi8yLTEyNjkg0L7RgiAyMS4wNy4yMDE0DDjQl9Cw0LrQu9GO0YfQtdC90LjQtSDihJYgMTQ5LzcvMS8xLzEtOTIxINC+0YIgMTAuMTEuMjAxNDAMBggqhQMHAQEDAwUAA4GBADjg9v6ejYr9bApvPWWH/WmUkA7+Dt1pPRvdFCm3aDgPip0Dk+p0XD+MEYZiXPTFcKWIojD4JvJj3hrWXEYBs6Rz1yyKlledPg/e0oQl7H69ZnvpbbYkyn9dQl+e47A19Dir6yFU8beiCslHiJX6ozC1k62EHb/eGDqrL6SK13MC";
        /// <summary>
        /// Forty hexadecimal digits, compared as text with the keyId that enumerate-keys reports
        /// for a container holding Certificate, so the letters must stay upper-case.
        /// </summary>
        public const string CertificateId = "47DC1EDD1FBB4ABC7006BDA2A0ACF90652EBF099";
        /// <summary>
        /// Base64 request kept in one line, with no PEM header or line breaks.
        /// </summary>
        public const string Request = "MIIDUzCCAv4CAQAwggHiMQswCQYDVQQGDAJSVTEVMBMGA1UECAwM0KDQtdCz0LjQvtC9MSgwJgYDVQQHDB/QndCw0YHQtdC70LXQvdC90YvQuSDQv9GD0L3QutGCMR8wHQYDVQQKDBbQntGA0LPQsNC90LjQt9Cw0YbQuNGPMSMwIQYDVQQLDBrQn9C+0LTRgNCw0LfQtNC10LvQtdC90LjQtTEmMCQGA1UEAwwd0JrQn9GA0L4yINCa0J/RgNC+MiDQmtCf0YDQvjIxIzAhBgkqhkiG9w0BCQEMFHNpbnRzb3ZAaW5mb3N5c2NvLnJ1MRswGQYDVQQMDBLQlNC+0LvQttC90L7RgdGC0YwxGDAWBgUqhQNkAQwNMTIzNDU2Nzg5MDEyMzEaMBgGBSqFA2QFDA8xMjM0NTY3ODkwMTIzNDUxFjAUBgUqhQNkAwwLMTIzNDU2Nzg5MDExGjAYBggqhQMDgQMBAQwMMTIzNDU2Nzg5MDEyMRIwEAYDVQQEDAnQmtCf0YDQvjIxHDAaBgNVBCoME9Ca0J/RgNC+MiDQmtCf0YDQvjIxEzARBgNVBAkMCtCj0LvQuNGG0LAxMTAvBgkqhkiG9w0BCQIMItCd0L7QvNC10YAg0LTQvtCz0L7QstC+0YDQsCDQlNCR0J4wZjAfBggqhQMHAQEBATATBgcqhQMCAiMBBggqhQMHAQECAgNDAARAdrCqYgWbiAJNndUdtgtYInva7C0v0jIETWI/8j/2pEAuDwdHzoXOQDnEdAavDrgPAEN552o6ktdaTF1fGNaCJKCBqjCBpwYJKoZIhvcNAQkOMYGZMIGWMAsGA1UdDwQEAwIE8DAdBgNVHSUEFjAUBggrBgEFBQcDAgYIKwYBBQUHAwQwFgYDVR0gAQH/BAwwCjAIBgYqhQNkcQEwHwYJKwYBBAGCNxUHBBIwEAYIKoUDAgIuAAgCAQECAQAwLwYFKoUDZG8EJgwk0KHQmtCX0JggItCg0YPRgtC+0LrQtdC9INCt0KbQnyAyLjAiMAwGCCqFAwcBAQMCBQADQQCrSLPGAgSbPQHURR6M3vLXYxlARYMy4b3TweOAKGMo7TGbQMm2xo/uYW9bKpaN2/3KztottbYs90suhqUN3k1J";
        public const string RequestId = "C779FFC0BE0E4693D554AD81B0FDD97BBC8E1AC5";
        /// <summary>
        /// Inserted by CsrXml as the value of the subject entry with key 2.5.4.3.
        /// </summary>
        public const string UserName = "Тестов Тест Тестович";

        /// <summary>
        /// Both arguments are concatenated between Key tags exactly as given, so each must be a
        /// dotted OID with no XML markup characters; callers that pass nothing get the defaults
        /// shown.
        /// </summary>
        public static string CsrXml(string keyAlgorithm = "1.2.643.7.1.2.1.2.1", string signAlgorithm = "1.2.643.7.1.1.3.3")
        {
            // The document is a single string: a Subject with four OID entries numbered by their
            // order attribute from 1 to 4, then Extensions with their critical flags, then the key
            // and signature algorithms, then the sign tool. For example, CsrXml("1.2", "1.3")
            // yields <KeyAlgorithm><OID><Key>1.2</Key>… and <SignAlgorithm><OID><Key>1.3</Key>…,
            // with every other part unchanged.
            return "<?xml version='1.0' encoding='utf-8'?><response><Subject>"
                + "<OID order='1'><Key>2.5.4.6</Key><Value>RU</Value></OID>"
                + "<OID order='2'><Key>2.5.4.10</Key><Value>Организация</Value></OID>"
                + "<OID order='3'><Key>2.5.4.3</Key><Value>" + UserName + "</Value></OID>"
                + "<OID order='4'><Key>1.2.643.3.131.1.1</Key><Value>123456789012</Value></OID>"
                + "</Subject><Extensions>"
                + "<BasicKeyUsage critical='true'><Flag>digitalSignature</Flag><Flag>nonRepudiation</Flag></BasicKeyUsage>"
                + "<ExtendedKeyUsage critical='false'><OID><Key>1.3.6.1.5.5.7.3.2</Key><Value/></OID><OID><Key>1.3.6.1.5.5.7.3.4</Key><Value/></OID></ExtendedKeyUsage>"
                + "<CertificatePolicies critical='true'><OID><Key>1.2.643.100.113.1</Key><Value/></OID></CertificatePolicies>"
                + "<BasicConstraints ca='false' critical='true'/>"
                + "</Extensions>"
                + "<KeyAlgorithm><OID><Key>" + keyAlgorithm + "</Key><Value/></OID></KeyAlgorithm>"
                + "<SignAlgorithm><OID><Key>" + signAlgorithm + "</Key><Value/></OID></SignAlgorithm>"
                + "<SubjectSignTool><SignTool>Тест</SignTool></SubjectSignTool></response>";
        }
    }
}
