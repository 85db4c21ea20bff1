/*
 * Sends hand-built JSON requests through a BrowserSession and runs other manual checks against the
 * plugin's tokens, containers and dialogs. Each request helper fills the same three envelope
 * fields (methodName, a fixed sessionId and a fixed hostUri), adds an optional data object, and
 * returns whatever processMessage gives back. The test methods pass that result to
 * NativeMessagingHost.Write, then block on Console.ReadLine before calling Environment.Exit(0).
 * Because many tests end the process, only one of them can run per process. The class implements
 * ITokenEvent so that an instance can be handed to a TokenManager as its event receiver.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders;
using GARDELIX.Data;
using GARDELIX.Forms;
using GARDELIX.Tokens;

namespace GARDELIX
{
  /// <summary>
  /// Holds no fields, so every instance behaves the same. The ITokenEvent members at the end are
  /// the callbacks a TokenManager built with this instance can invoke.
  /// </summary>
  class SelfTests : GARDELIX.Tokens.ITokenEvent
  {
    /// <summary>
    /// Builds a "set-1c-path" request whose data object holds only GARDELIX_USER_ID. The response
    /// from processMessage is returned unchanged.
    /// </summary>
    private JObject Set1CPath(BrowserSession session, string UserId)
    {
      JObject message = new JObject();
      message.Add(new JProperty("methodName", "set-1c-path"));
      message.Add(new JProperty("sessionId", "sid"));
      message.Add(new JProperty("hostUri", "uri"));
      JObject data = new JObject();
      data.Add(new JProperty("GARDELIX_USER_ID", UserId));
      message.Add(new JProperty("data", data));
      return session.processMessage(message);
    }

    /// <summary>
    /// Same envelope and data shape as Set1CPath, with methodName "load-key". The response is kept
    /// in a local only to be returned.
    /// </summary>
    private JObject LoadKey(BrowserSession session, string UserId)
    {
      JObject message = new JObject();
      message.Add(new JProperty("methodName", "load-key"));
      message.Add(new JProperty("sessionId", "sid"));
      message.Add(new JProperty("hostUri", "uri"));
      JObject data = new JObject();
      data.Add(new JProperty("GARDELIX_USER_ID", UserId));
      message.Add(new JProperty("data", data));
      JObject response = session.processMessage(message);
      return response;
    }

    /// <summary>
    /// Sends only the three envelope fields: this request has no data object at all, unlike the
    /// load and sign requests.
    /// </summary>
    private JObject EnumerateKeys(BrowserSession session)
    {
      JObject message = new JObject();
      message.Add(new JProperty("methodName", "enumerate-keys"));
      message.Add(new JProperty("sessionId", "sid"));
      message.Add(new JProperty("hostUri", "uri"));
      JObject response = session.processMessage(message);
      return response;
    }

    /// <summary>
    /// Builds a "sign" request holding exactly one file at FILE_INDEX 0. DataToSign may be null, in
    /// which case GARDELIX_CONTENT is left out and only the file is sent. FileData must not be null,
    /// because its Length and Base64 form are both read.
    /// </summary>
    private JObject Sign(BrowserSession session, string UserId, byte[] DataToSign, byte[] FileData)
    {
      JObject message = new JObject();
      message.Add(new JProperty("methodName", "sign"));
      message.Add(new JProperty("sessionId", "sid"));
      message.Add(new JProperty("hostUri", "uri"));
      JArray fileData = new JArray();
      // FILE_DATA is an array with a single Base64 element that holds the whole file. FILE_SIZE
      // below is the raw byte count, not the Base64 length: a 3-byte file gives FILE_SIZE 3 while
      // its Base64 string has 4 characters.
      fileData.Add(Convert.ToBase64String(FileData));
      JObject fileInfo = new JObject();
      // Index 0 matches the position of this single entry in the GARDELIX_FILES array built below.
      fileInfo.Add(new JProperty("FILE_INDEX", 0));
      fileInfo.Add(new JProperty("FILE_NAME", "filename"));
      fileInfo.Add(new JProperty("FILE_ID", "fileid"));
      fileInfo.Add(new JProperty("FILE_SIZE", FileData.Length));
      fileInfo.Add(new JProperty("FILE_DATA", fileData));
      JArray fileArray = new JArray();
      fileArray.Add(fileInfo);
      JObject data = new JObject();
      data.Add(new JProperty("GARDELIX_USER_ID", UserId));
      data.Add(new JProperty("GARDELIX_FILES", fileArray));
      // Only add content when given, so a file-only signature request has no GARDELIX_CONTENT key
      // at all.
      if (DataToSign != null)
      {
        data.Add(new JProperty("GARDELIX_CONTENT", Convert.ToBase64String(DataToSign)));
      }

      message.Add(new JProperty("data", data));
      return session.processMessage(message);
    }

    /// <summary>
    /// Sends one set-1c-path request for a fixed user id and passes the response to
    /// NativeMessagingHost.Write. ReadLine then keeps the process alive until a line is entered,
    /// after which it exits with code 0.
    /// </summary>
    private void testSet1CPath()
    {
      BrowserSession session = new BrowserSession("koko");
      NativeMessagingHost.Write(Set1CPath(session, "452087"));
      Console.ReadLine();
      Environment.Exit(0);
    }

    /// <summary>
    /// Both requests go through one BrowserSession instance, with load-key sent first and sign
    /// second, for the same user id. Each response is written before the next request is built.
    /// </summary>
    private void testLoadKeyAndSign()
    {
      BrowserSession session = new BrowserSession("koko");

      NativeMessagingHost.Write(LoadKey(session, "452087"));
      // The first byte array becomes GARDELIX_CONTENT and the second becomes the single attached
      // file.
      NativeMessagingHost.Write(Sign(
          session,
          "452087",
          Convert.FromBase64String("0KLQuNC/INC00L7QutGD0LzQtdC90YLQsDog0J/QsNC60LXRgiDQv9C70LDRgtC10LbQvdGL0YUg0L/QvtGA0YPRh9C10L3QuNC5DQrQlNCw0YLQsDogMTguMDcuMjAxNw0K0JrQvtC70LjRh9C10YHRgtCy0L4g0L/Qu9Cw0YLQtdC20L3Ri9GFINC/0L7RgNGD0YfQtdC90LjQuTogMw0K0J7QsdGJ0LDRjyDRgdGD0LzQvNCwOiA2MDAwLjAwIFJVQg0K0JTQvtC60YPQvNC10L3Rgjog0J/Qu9Cw0YLQtdC20L3QvtC1INC/0L7RgNGD0YfQtdC90LjQtQ0K0J3QvtC80LXRgDogNDINCtCU0LDRgtCwOiAxMy4wNy4yMDE3DQrQodGD0LzQvNCwOiAxMDAwLjAwIFJVQg0K0J3QsNC30L3QsNGH0LXQvdC40LUg0L/Qu9Cw0YLQtdC20LA6INGC0LXRgdGCICDQkdC10Lcg0J3QlNChDQrQodGH0LXRgiDQv9C7YdGC0LXQu9GM0YnQuNC60LA6IDQwNzAyODEwODAwMDA5MzI3ODEyDQrQodGH0LXRgiDQv9C+0LvRg9GH0LDRgtC10LvRjzogNDA3MDI4MTA4MTM2MDAwMDA5ODENCtCd0LDQuNC80LXQvdC+0LLQsNC90LjQtSDQv9C+0LvRg9GH0LDRgtC10LvRjzog0J7QntCeINCo0LjQvdC+0LzQvtC90YLQsNC2DQrQmNCd0J0g0L/QvtC70YPRh9Cw0YLQtdC70Y86IDc5NDIwMzI1MDcNCtCa0J/QnyDQv9C+0LvRg9GH0LDRgtC10LvRjzogNzk0MjAzMjUwDQrQkdCY0Jog0LHQsNC90LrQsCDQv9C+0LvRg9GH0LDRgtC10LvRjzogMDQ2NTc3NzU2DQrQmtC+0YAu0YHRh9C10YIg0LHQsNC90LrQsCDQv9C+0LvRg9GH0LDRgtC10LvRjzogMzAxMDE4MTA4MDAwMDAwMDA3NTYNCtCd0LXQstC10YDQvtGP0YLQvdC+INC00LvQuNC90L3QvtC1INC90LDQuNC80LXQvdC+0LLQsNC90LjQtSDQv9C+0LvRjywg0LrQvtGC0L7RgNC+0LUg0L7QsdGP0LfQsNGC0LXQu9GM0L3QviDQtNC+0LvQttC90L4g0LHRi9GC0Ywg0L/QvtC60LDQt9Cw0L3QviDQutC70LjQtdC90YLRgyDQv9C+0LvQvdC+0YHRgtGM0Y4sINCx0LXQtyDQutCw0LrQuNGFLdCx0Ysg0YLQviDQvdC4INCx0YvQu9C+INC+0LHRgNC10LfQsNC90LjQuTog0J3RgyDQsCDRgtGD0YIg0LHQtdC30YPQvNC90L4g0LTQu9C40L3QvdC+0LUg0L/QvtC70LUsINC60L7RgtC+0YDQvtC1INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0LLQvtGCINGC0YPRgiDQutC+0L3QtdGGDQrQndCw0LjQvNC10L3QvtCy0LDQvdC40LUg0LHQsNC90LrQsCDQv9C+0LvRg9GH0LDRgtC10LvRjzog0J/QkNCeICLQodCa0JEt0JHQkNCd0JoiINCV0JrQkNCi0JXQoNCY0J3QkdCj0KDQkw0K0J3QsNC40LzQtdC90L7QstCw0L3QuNC1INC/0LvQsNGC0LXQu9GM0YnQuNC60LA6INCe0YDQs9Cw0L3QuNC30LDRhtC40Y8gNTkxODIwMyA1OTE4MjAzDQrQmNCd0J0g0L/Qu9Cw0YLQtdC70YzRidC40LrQsDogNzQzNDAzMTQ4NA0K0JrQn9CfINC/0LvQsNGC0LXQu9GM0YnQuNC60LA6IDc0MzQwMzE0OA0K0JHQmNCaINCx0LDQvdC60LAg0L/Qu9Cw0YLQtdC70YzRidC40LrQsDogMDQ2NTc3NzU2DQrQmtC+0YAu0YHRh9C10YIg0LHQsNC90LrQsCDQv9C70LDRgtC10LvRjNGJ0LjQutCwOiAzMDEwMTgxMDgwMDAwMDAwMDc1Ng0K0J3QsNC40LzQtdC90L7QstCw0L3QuNC1INCx0LDQvdC60LAg0L/Qu9Cw0YLQtdC70YzRidC40LrQsDog0J/QkNCeICLQodCa0JEt0JHQkNCd0JoiINCV0JrQkNCi0JXQoNCY0J3QkdCj0KDQkw0K0J7Rh9C10YDQtdC00L3QvtGB0YLRjCDQv9C70LDRgtC10LbQsDogNQ0K0JLQuNC0INC/0LvQsNGC0LXQttCwOiANCtCf0L7QutCw0LfQsNGC0LXQu9GMINGB0YLQsNGC0YPRgdCwOiANCtCg0LXQs9C40YHRgtGA0LDRhtC40L7QvdC90YvQuSDQvdC+0LzQtdGAOiA1M0ZFQTE5Ny0xREQ4LTQzNzQtODEzMC02NzlDMkNBOUFGN0MNCg=="),
          Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAACXBIWXMAAC4jAAAuIwF4pT92AAABpklEQVR4nJVSTShEURT+7ntvEM2I2Ewp5W81zTRq/C0k8ruQIisLG9kpJsXmNbY0syGs2MokWwsL1tMYPwtJCSUkDYOMefOOM4MyZp7h1nn33nO+7ztf512FiJBtCW+wBGTqg6B2vjVyqhQ6xshtW1QMSR6PhPxeJyRhA0x1TK7gbAuX5CRAQiyxZRQQkiSg7lnwshkkVQ1wauXDyf4IM5f5GIYWWzcUIF2nJAj2H5X4bqI1oM/QpPPB2IHHn4OCyjYIuRUCLhDyWHYYJFcx/wgn8fkvbIqAmNt3MKAF5upuvtVyquijwKHpFijyAHR9iJacsRQBMeiXYS+3IqZdkFrv45Qv6cJcs8HnHo5TjmcQBchtD31vmhSgtf44b5cpc1D734T3YI3le7jrNBSpAW6HDxM60gSMlyjjzzZ3PkMkuvU53P8IUAdPfhwaXZHqesyEMH5I3sMu7rzKD+icppx3RjiD37ijwFxcjafwAqnN2m8eMzsoKGxC5H45GzmjgJgNWaFFj5n8mo2cJiBGgyZU8qin6m7+Qk53kHsrkbvz+q/kxHoHvo2RyJ99iEcAAAAASUVORK5CYII=")));

      Console.ReadLine();
      Environment.Exit(0);
    }

    /// <summary>
    /// Builds the create-new-key request inline instead of through a helper, because its data
    /// object carries more than the user id. It adds a display name, a list of provider names and a
    /// CSR template. The response is written, and the process waits for a console line before
    /// exiting.
    /// </summary>
    private void testCreateNewKey()
    {
      BrowserSession session = new BrowserSession("koko");
      JObject message = new JObject();
      message.Add(new JProperty("methodName", "create-new-key"));
      message.Add(new JProperty("sessionId", "sid"));
      message.Add(new JProperty("hostUri", "uri"));
      JObject data = new JObject();
      data.Add(new JProperty("GARDELIX_USER_ID", "000003"));
      data.Add(new JProperty("GARDELIX_USER_NAME", "Фамилия Имя Отчество"));
      // The JArray keeps the names in the order they are added, so the receiver sees MessagePro4
      // first and JACARTA2 last.
      JArray arrProv = new JArray();
      arrProv.Add("MessagePro4");
      arrProv.Add("RT_ECP2");
      arrProv.Add("JACARTA2");
      data.Add(new JProperty("GARDELIX_CRYPTO_PROVIDERS", arrProv));
      // The CSR template is one XML string. Subject entries are keyed by OID and numbered by an
      // order attribute, and the string is followed by extension, key-algorithm and sign-algorithm
      // sections. It is passed as an opaque string value and is not parsed here.
      data.Add(new JProperty("GARDELIX_CSR_DATA", "<?xml version='1.0' encoding='utf-8'?>\n<response id='33179839-4301-b89f-93ae-434b0dc8a654' request-id='51A3D942-75D2-4CE4-BAE1-7C7B4CB8D1A4' type='Crypto2.GetCSRData'>\n<Subject>\n<OID order='1'>\n<Key>2.5.4.6</Key>\n<Value>RU</Value>\n</OID>\n<OID order='2'>\n<Key>2.5.4.8</Key>\n<Value>Регион</Value>\n</OID>\n<OID order='3'>\n<Key>2.5.4.7</Key>\n<Value>Населенный пункт</Value>\n</OID>\n<OID order='4'>\n<Key>2.5.4.10</Key>\n<Value>Организация</Value>\n</OID>\n<OID order='5'>\n<Key>2.5.4.11</Key>\n<Value>Подразделение</Value>\n</OID>\n<OID order='6'>\n<Key>2.5.4.3</Key>\n<Value>КПро2 КПро2 КПро2</Value>\n</OID>\n<OID order='7'>\n<Key>1.2.840.113549.1.9.1</Key>\n<Value>tester@mail.example</Value>\n</OID>\n<OID order='8'>\n<Key>2.5.4.12</Key>\n<Value>Должность</Value>\n</OID>\n<OID order='9'>\n<Key>1.2.643.100.1</Key>\n<Value>1234567890123</Value>\n</OID>\n<OID order='10'>\n<Key>1.2.643.100.5</Key>\n<Value>123456789012345</Value>\n</OID>\n<OID order='11'>\n<Key>1.2.643.100.3</Key>\n<Value>12345678901</Value>\n</OID>\n<OID order='12'>\n<Key>1.2.643.3.131.1.1</Key>\n<Value>123456789012</Value>\n</OID>\n<OID order='13'>\n<Key>2.5.4.4</Key>\n<Value>КПро2</Value>\n</OID>\n<OID order='14'>\n<Key>2.5.4.42</Key>\n<Value>КПро2 КПро2</Value>\n</OID>\n<OID order='15'>\n<Key>2.5.4.9</Key>\n<Value>Улица</Value>\n</OID>\n<OID order='16'>\n<Key>1.2.840.113549.1.9.2</Key>\n<Value>Номер договора ДБО</Value>\n</OID>\n</Subject>\n<Extensions>\n<BasicKeyUsage critical='true'>\n<Flag>dataEncipherment</Flag>\n<Flag>digitalSignature</Flag>\n<Flag>keyEncipherment</Flag>\n<Flag>nonRepudiation</Flag>\n</BasicKeyUsage>\n<ExtendedKeyUsage critical='true'>\n<OID>\n<Key>1.3.6.1.5.5.7.3.2</Key>\n<Value/>\n</OID>\n<OID>\n<Key>1.3.6.1.5.5.7.3.4</Key>\n<Value/>\n</OID>\n</ExtendedKeyUsage>\n<CertificatePolicies critical='true'>\n<OID>\n<Key>1.2.643.100.113.1</Key>\n<Value/>\n</OID>\n</CertificatePolicies>\n<BasicConstraints ca='false' critical='false'/>\n</Extensions>\n<KeyAlgorithm>\n<OID>\n<Key>1.2.643.7.1.2.1.2.1</Key>\n<Value/>\n</OID>\n</KeyAlgorithm>\n<SignAlgorithm>\n<OID>\n<Key>1.2.643.7.1.1.3.3</Key>\n<Value/>\n</OID>\n</SignAlgorithm>\n<SubjectSignTool>\n<SignTool>Рутокен ЭЦП 2.0</SignTool>\n</SubjectSignTool>\n</response>"));
      message.Add(new JProperty("data", data));
      JObject response = session.processMessage(message);
      NativeMessagingHost.Write(response);

      Console.ReadLine();
      Environment.Exit(0);
    }

    /// <summary>
    /// Sends an import-legacy-key request with no data object and writes the response. It then
    /// waits for a console line and exits.
    /// </summary>
    private void testImportLegacyKey()
    {
      BrowserSession session = new BrowserSession("koko");
      JObject message = new JObject();
      message.Add(new JProperty("methodName", "import-legacy-key"));
      message.Add(new JProperty("sessionId", "sid"));
      message.Add(new JProperty("hostUri", "uri"));
      JObject response = session.processMessage(message);
      NativeMessagingHost.Write(response);

      Console.ReadLine();
      Environment.Exit(0);
    }

    /// <summary>
    /// Reads a PEM file, converts it to DER with the "CERTIFICATE REQUEST" label, and computes a
    /// SHA-1 hash of the DER bytes. The empty catch takes any exception from reading, conversion or
    /// hashing, so the method returns normally whether or not these steps succeed.
    /// </summary>
    private void TestCertificateRequest()
    {
      try
      {
        string pem = System.IO.File.ReadAllText(@"c:\tester\tmp\req-266295-3737.pem");
        byte[] der = Utils.pem2der(pem, "CERTIFICATE REQUEST");
        System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
        byte[] hash = sha1.ComputeHash(der);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Nothing to set up: the class keeps no state between calls.
    /// </summary>
    public SelfTests()
    {
    }

    /// <summary>
    /// Builds token metadata for two keys and stores it on a physical token. Two JSON records are
    /// deserialized into KeyMetadata, placed in a TokenMetadata keyed by user id strings, and
    /// serialized back to JSON. The UTF-8 bytes of that JSON are then assigned to the token's
    /// Metadata property, which is the only step here that hands data to the token. The process
    /// exits right afterwards.
    /// </summary>
    public void WriteMetadata()
    {

  // The two records fill opposite pairs of fields. This one has "s":0 with kid and the certificate
  // "c" set and rid and "r" null, while json2 has "s":1 with rid and the request "r" set and kid
  // and "c" null.
  string json1 = "{\"u\":\"Тест Ф Л\",\"kid\":\"47DC1EDD1FBB4ABC7006BDA2A0ACF90652EBF099\",\"s\":0,\"rid\":null,\"r\":null,\"c\":\"MIIE4jCCBEygAwIBAgIJAQECAR8BCQGRMAwGCCqFAwcBAQMDBQAwgccxCzAJBgNVBAYTAlJVMRYwFAYDVQQHDA1ZZWthdGVyaW5idXJnMRYwFAYDVQQIDA1TdmVyZGxvdnNrYXlhMSEwHwYJKoZIhvcNAQkBFhJhZG1pbkBpbmZvc3lzY28ucnUxFjAUBgNVBAoMDUluZm9zeXNjbyBMTEMxCzAJBgNVBAsMAklUMQ4wDAYDVQQMDAVBZG1pbjEfMB0GA1UEAwwWSXZhbm92IEl2YW4gSXZhbm92aXRjaDEPMA0GA1UEBAwGSXZhbm92MB4XDTIwMDQyOTA5NTIwMVoXDTIxMDQyOTA5NTIwMVowZDELMAkGA1UEBhMCUlUxHzAdBgNVBAoMFtCe0YDQs9Cw0L3QuNC30LDRhtC40Y8xGzAZBgNVBAwMEtC00L7Qu9C20L3QvtGB0YLRjDEXMBUGA1UEAwwO0KLQtdGB0YIg0KQg0JswZjAfBggqhQMHAQEBATATBgcqhQMCAiMBBggqhQMHAQECAgNDAARAz3rLhyq+TruIihQ+bYYa6kOfMXtnVspge2h0G6yiKRbp6UH3CxmYHMxMli50UGBtWPcoIkkl5wwuHVF9Qp47uaOCAnIwggJuMAwGA1UdEwEB/wQCMAAwHQYDVR0OBBYEFK3kixOUHDPZlTma79A/OhXqfi1MMIH7BgNVHSMEgfMwgfCAFL6Ud2fC8QfMAdl07+ImEDx7ErKzoYHNpIHKMIHHMQswCQYDVQQGEwJSVTEWMBQGA1UEBwwNWWVrYXRlcmluYnVyZzEWMBQGA1UECAwNU3ZlcmRsb3Zza2F5YTEhMB8GCSqGSIb3DQEJARYSYWRtaW5AaW5mb3N5c2NvLnJ1MRYwFAYDVQQKDA1JbmZvc3lzY28gTExDMQswCQYDVQQLDAJJVDEOMAwGA1UEDAwFQWRtaW4xHzAdBgNVBAMMFkl2YW5vdiBJdmFuIEl2YW5vdml0Y2gxDzANBgNVBAQMBkl2YW5vdoIIAQEBAQEJAQEwCwYDVR0PBAQDAgP4MB0GA1UdJQQWMBQGCCsGAQUFBwMCBggrBgEFBQcDBDAvBgUqhQNkbwQmDCTQodCa0JfQmCAi0KDRg9GC0L7QutC10L0g0K3QptCfIDIuMCIwHQYDVR0gBBYwFDAIBgYqhQNkcQEwCAYGKoUDZHEBMIHEBgUqhQNkcASBujCBtwwi0KHQmtCX0JggItCa0YDQuNC/0YLQvi3QmtCe0JwgMy4zIgwe0J/QkNCaINCj0KYgIk5vdGFyeS1QUk8iIHYuMi43DDfQl9Cw0LrQu9GO0YfQtdC90LjQtSDihJYgMTQ5LzMvMi8yLTEyNjkg0L7RgiAyMS4wNy4yMDE0DDjQl9Cw0LrQu9GO0YfQtdC90LjQtSDihJYgMTQ5LzcvMS8xLzEtOTIxINC+0YIgMTAuMTEuMjAxNDAMBggqhQMHAQEDAwUAA4GBADjg9v6ejYr9bApvPWWH/WmUkA7+Dt1pPRvdFCm3aDgPip0Dk+p0XD+MEYZiXPTFcKWIojD4JvJj3hrWXEYBs6Rz1yyKlledPg/e0oQl7H69ZnvpbbYkyn9dQl+e47A19Dir6yFU8beiCslHiJX6ozC1k62EHb/eGDqrL6SK13MC\"}";
  string json2 = "{\"u\":\"Иванов Иван Иванович\",\"kid\":null,\"s\":1,\"rid\":\"C779FFC0BE0E4693D554AD81B0FDD97BBC8E1AC5\",\"r\":\"MIIDUzCCAv4CAQAwggHiMQswCQYDVQQGDAJSVTEVMBMGA1UECAwM0KDQtdCz0LjQvtC9MSgwJgYDVQQHDB/QndCw0YHQtdC70LXQvdC90YvQuSDQv9GD0L3QutGCMR8wHQYDVQQKDBbQntGA0LPQsNC90LjQt9Cw0YbQuNGPMSMwIQYDVQQLDBrQn9C+0LTRgNCw0LfQtNC10LvQtdC90LjQtTEmMCQGA1UEAwwd0JrQn9GA0L4yINCa0J/RgNC+MiDQmtCf0YDQvjIxIzAhBgkqhkiG9w0BCQEMFHNpbnRzb3ZAaW5mb3N5c2NvLnJ1MRswGQYDVQQMDBLQlNC+0LvQttC90L7RgdGC0YwxGDAWBgUqhQNkAQwNMTIzNDU2Nzg5MDEyMzEaMBgGBSqFA2QFDA8xMjM0NTY3ODkwMTIzNDUxFjAUBgUqhQNkAwwLMTIzNDU2Nzg5MDExGjAYBggqhQMDgQMBAQwMMTIzNDU2Nzg5MDEyMRIwEAYDVQQEDAnQmtCf0YDQvjIxHDAaBgNVBCoME9Ca0J/RgNC+MiDQmtCf0YDQvjIxEzARBgNVBAkMCtCj0LvQuNGG0LAxMTAvBgkqhkiG9w0BCQIMItCd0L7QvNC10YAg0LTQvtCz0L7QstC+0YDQsCDQlNCR0J4wZjAfBggqhQMHAQEBATATBgcqhQMCAiMBBggqhQMHAQECAgNDAARAdrCqYgWbiAJNndUdtgtYInva7C0v0jIETWI/8j/2pEAuDwdHzoXOQDnEdAavDrgPAEN552o6ktdaTF1fGNaCJKCBqjCBpwYJKoZIhvcNAQkOMYGZMIGWMAsGA1UdDwQEAwIE8DAdBgNVHSUEFjAUBggrBgEFBQcDAgYIKwYBBQUHAwQwFgYDVR0gAQH/BAwwCjAIBgYqhQNkcQEwHwYJKwYBBAGCNxUHBBIwEAYIKoUDAgIuAAgCAQECAQAwLwYFKoUDZG8EJgwk0KHQmtCX0JggItCg0YPRgtC+0LrQtdC9INCt0KbQnyAyLjAiMAwGCCqFAwcBAQMCBQADQQCrSLPGAgSbPQHURR6M3vLXYxlARYMy4b3TweOAKGMo7TGbQMm2xo/uYW9bKpaN2/3KztottbYs90suhqUN3k1J\",\"c\":null}";
  GARDELIX.CryptoProviders.RutokenECP2 provider = new GARDELIX.CryptoProviders.RutokenECP2();
  // Init runs on the provider before the provider is passed to the PhysicalToken constructor
  // below.
  provider.Init();
  GARDELIX.Data.KeyMetadata key1 = Newtonsoft.Json.JsonConvert.DeserializeObject<GARDELIX.Data.KeyMetadata>(json1);
  GARDELIX.Data.KeyMetadata key2 = Newtonsoft.Json.JsonConvert.DeserializeObject<GARDELIX.Data.KeyMetadata>(json2);
  // The keys are strings, so leading zeros such as those in "000010" are kept exactly as written
  // and would be lost if the ids were numbers.
  GARDELIX.Data.TokenMetadata metadata = new GARDELIX.Data.TokenMetadata
  {
    {"167562", key1},
    {"000010", key2},
  };
  GARDELIX.Tokens.PhysicalToken token = new GARDELIX.Tokens.PhysicalToken(provider, "3A8F7749");
  // The whole dictionary is serialized in one call and encoded to UTF-8, so Metadata receives the
  // complete JSON text as bytes rather than an object.
  token.Metadata = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(metadata));
  Environment.Exit(0);
    }

    /// <summary>
    /// Shows the password dialog on the UI thread through InvokeOnUIThread, since the form is built
    /// and shown inside the marshalled lambda. The last constructor argument is a time 20 seconds
    /// after the call. The process exits from inside the lambda once ShowDialog returns, whatever
    /// the result.
    /// </summary>
    public void PasswordTest()
    {
      NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() =>
      {
        bool isSbis = false;
        bool isOptional = false;
        PasswordForm dlg = new PasswordForm(null, null, isSbis, isOptional, DateTime.Now.AddSeconds(20));
        var result = dlg.ShowDialog();
        Environment.Exit(0);
      }));
    }

    /// <summary>
    /// Builds a DataToSign from a Base64 content string, the session name "koko" and the integer 2.
    /// It then appends three files read from disk, each wrapped in its own MemoryStream, in the
    /// order image, PDF, Word document. Finally it shows a PreviewForm for that data modally on the
    /// UI thread. The process exits when the form closes.
    /// </summary>
    public void PreviewTest()
    {
      DataToSign data = new DataToSign("0KLQuNC/INC00L7QutGD0LzQtdC90YLQsDog0J/QsNC60LXRgiDQv9C70LDRgtC10LbQvdGL0YUg0L/QvtGA0YPRh9C10L3QuNC5DQrQlNCw0YLQsDogMTguMDcuMjAxNw0K0JrQvtC70LjRh9C10YHRgtCy0L4g0L/Qu9Cw0YLQtdC20L3Ri9GFINC/0L7RgNGD0YfQtdC90LjQuTogMw0K0J7QsdGJ0LDRjyDRgdGD0LzQvNCwOiA2MDAwLjAwIFJVQg0K0JTQvtC60YPQvNC10L3Rgjog0J/Qu9Cw0YLQtdC20L3QvtC1INC/0L7RgNGD0YfQtdC90LjQtQ0K0J3QvtC80LXRgDogNDINCtCU0LDRgtCwOiAxMy4wNy4yMDE3DQrQodGD0LzQvNCwOiAxMDAwLjAwIFJVQg0K0J3QsNC30L3QsNGH0LXQvdC40LUg0L/Qu9Cw0YLQtdC20LA6INGC0LXRgdGCICDQkdC10Lcg0J3QlNChDQrQodGH0LXRgiDQv9C7YdGC0LXQu9GM0YnQuNC60LA6IDQwNzAyODEwODAwMDA5MzI3ODEyDQrQodGH0LXRgiDQv9C+0LvRg9GH0LDRgtC10LvRjzogNDA3MDI4MTA4MTM2MDAwMDA5ODENCtCd0LDQuNC80LXQvdC+0LLQsNC90LjQtSDQv9C+0LvRg9GH0LDRgtC10LvRjzog0J7QntCeINCo0LjQvdC+0LzQvtC90YLQsNC2DQrQmNCd0J0g0L/QvtC70YPRh9Cw0YLQtdC70Y86IDc5NDIwMzI1MDcNCtCa0J/QnyDQv9C+0LvRg9GH0LDRgtC10LvRjzogNzk0MjAzMjUwDQrQkdCY0Jog0LHQsNC90LrQsCDQv9C+0LvRg9GH0LDRgtC10LvRjzogMDQ2NTc3NzU2DQrQmtC+0YAu0YHRh9C10YIg0LHQsNC90LrQsCDQv9C+0LvRg9GH0LDRgtC10LvRjzogMzAxMDE4MTA4MDAwMDAwMDA3NTYNCtCd0LXQstC10YDQvtGP0YLQvdC+INC00LvQuNC90L3QvtC1INC90LDQuNC80LXQvdC+0LLQsNC90LjQtSDQv9C+0LvRjywg0LrQvtGC0L7RgNC+0LUg0L7QsdGP0LfQsNGC0LXQu9GM0L3QviDQtNC+0LvQttC90L4g0LHRi9GC0Ywg0L/QvtC60LDQt9Cw0L3QviDQutC70LjQtdC90YLRgyDQv9C+0LvQvdC+0YHRgtGM0Y4sINCx0LXQtyDQutCw0LrQuNGFLdCx0Ysg0YLQviDQvdC4INCx0YvQu9C+INC+0LHRgNC10LfQsNC90LjQuTog0J3RgyDQsCDRgtGD0YIg0LHQtdC30YPQvNC90L4g0LTQu9C40L3QvdC+0LUg0L/QvtC70LUsINC60L7RgtC+0YDQvtC1INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0LLQvtGCINGC0YPRgiDQutC+0L3QtdGGDQrQndCw0LjQvNC10L3QvtCy0LDQvdC40LUg0LHQsNC90LrQsCDQv9C+0LvRg9GH0LDRgtC10LvRjzog0J/QkNCeICLQodCa0JEt0JHQkNCd0JoiINCV0JrQkNCi0JXQoNCY0J3QkdCj0KDQkw0K0J3QsNC40LzQtdC90L7QstCw0L3QuNC1INC/0LvQsNGC0LXQu9GM0YnQuNC60LA6INCe0YDQs9Cw0L3QuNC30LDRhtC40Y8gNTkxODIwMyA1OTE4MjAzDQrQmNCd0J0g0L/Qu9Cw0YLQtdC70YzRidC40LrQsDogNzQzNDAzMTQ4NA0K0JrQn9CfINC/0LvQsNGC0LXQu9GM0YnQuNC60LA6IDc0MzQwMzE0OA0K0JHQmNCaINCx0LDQvdC60LAg0L/Qu9Cw0YLQtdC70YzRidC40LrQsDogMDQ2NTc3NzU2DQrQmtC+0YAu0YHRh9C10YIg0LHQsNC90LrQsCDQv9C70LDRgtC10LvRjNGJ0LjQutCwOiAzMDEwMTgxMDgwMDAwMDAwMDc1Ng0K0J3QsNC40LzQtdC90L7QstCw0L3QuNC1INCx0LDQvdC60LAg0L/Qu9Cw0YLQtdC70YzRidC40LrQsDog0J/QkNCeICLQodCa0JEt0JHQkNCd0JoiINCV0JrQkNCi0JXQoNCY0J3QkdCj0KDQkw0K0J7Rh9C10YDQtdC00L3QvtGB0YLRjCDQv9C70LDRgtC10LbQsDogNQ0K0JLQuNC0INC/0LvQsNGC0LXQttCwOiANCtCf0L7QutCw0LfQsNGC0LXQu9GMINGB0YLQsNGC0YPRgdCwOiANCtCg0LXQs9C40YHRgtGA0LDRhtC40L7QvdC90YvQuSDQvdC+0LzQtdGAOiA1M0ZFQTE5Ny0xREQ4LTQzNzQtODEzMC02NzlDMkNBOUFGN0MNCg==", "koko", 2);

      byte[] img = System.IO.File.ReadAllBytes(@"z:\sftp\illustration.jpg");
      data.AppendFile("illustration.jpg", new System.IO.MemoryStream(img));
      byte[] pdf = System.IO.File.ReadAllBytes(@"z:\sftp\aa.pdf");
      data.AppendFile("aa.pdf", new System.IO.MemoryStream(pdf));
      byte[] word = System.IO.File.ReadAllBytes(@"z:\sftp\bb.docx");
      data.AppendFile("bb.docx", new System.IO.MemoryStream(word));

      NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() =>
      {
        PreviewForm pf = new PreviewForm(data);
        pf.ShowDialog();
        Environment.Exit(0);
      }));
    }

    public void BrowseForFolder()
    {
    }

    public void SelectCryptoProvider()
    {
      List<string> names = new List<string> { "RT_ECP2", "MessagePro4" };
    }

    public void SelectDevice(CryptoProviderType type)
    {
    }

    /// <summary>
    /// Replaces one container's certificate with the one read from a PEM file and saves it. The
    /// container with this Id must exist, because List.Find returns null when no element matches.
    /// </summary>
    public void UpdateContainer()
    {
      List<CryptoContainer> containers = CryptoContainer.EnumerateAll();
      CryptoContainer container = containers.Find(x => x.Id == "dfbef068-82de-442b-a58a-337a4179e741");

      string pem = System.IO.File.ReadAllText(@"c:\Users\tester\AppData\Local\GARDELIX Plugin\gardelix\containers\dfbef068-82de-442b-a58a-337a4179e741\cert.pem");
      // The "CERTIFICATE" label is passed so pem2der reads the certificate block of the PEM text;
      // the resulting DER bytes become the container's certificate.
      byte[] der = Utils.pem2der(pem, "CERTIFICATE");
      // Certificate is set before Persist is called, and Persist runs before the process exits.
      container.Certificate = der;
      container.Persist();

      Environment.Exit(0);
    }

    public void InsertMedia(string UserId)
    {
      // Calls the session's own EnumerateKeys method directly rather than the private helper that
      // builds an enumerate-keys message.
      BrowserSession session = new BrowserSession("koko");
      session.EnumerateKeys();
    }

    /// <summary>
    /// Lists the tokens seen by a fresh TokenManager that uses this instance as its event receiver.
    /// The host's shared manager is stopped first when one exists, so only the new manager is left
    /// running.
    /// </summary>
    public void GetJacartaSerial()
    {
      if (NativeMessagingHost.tokenManager != null)
      {
        NativeMessagingHost.tokenManager.Stop();
      }

      GARDELIX.Tokens.TokenManager tokenManager = new GARDELIX.Tokens.TokenManager(this);
      // The 5000 ms wait comes before PluggedTokens is read, giving the new manager time to start.
      System.Threading.Thread.Sleep(5000);
      foreach (PhysicalToken token in tokenManager.PluggedTokens)
      {
      }
      // The local manager is stopped before the process exits.
      tokenManager.Stop();
      Environment.Exit(0);
    }

    public void DoTests()
    {
    }

    /// <summary>
    /// Unlike GetJacartaSerial, this reads NativeMessagingHost.tokenManager without a null check,
    /// so that shared manager must already exist. It waits 5000 ms first, then walks every key id
    /// of every plugged token.
    /// </summary>
    public void TestMetadata()
    {
      System.Threading.Thread.Sleep(5000);
      foreach (PhysicalToken token in NativeMessagingHost.tokenManager.PluggedTokens)
      {
        foreach (string keyId in token.Keys)
        {
        }
      }
    }

    /// <summary>
    /// Receives each inserted token through ITokenEvent and walks the key ids in token.Keys.
    /// </summary>
    public void TokenInserted(PhysicalToken token)
    {
      foreach (string keyId in token.Keys)
      {
      }
    }

    public void TokenRemoved(PhysicalToken token)
    {
    }
  }
}
