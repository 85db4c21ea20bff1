using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.CryptoPro;
using GARDELIX.Data;
using GARDELIX.Passwords;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Keys in CryptoPro CSP, through the cpro4.dll stand-in, behind open-session.
    /// </summary>
    public class CryptoProTests
    {
        [Fact]
        public void PasswordsReachTheCspWithTheirEnd()
        {
            // Eight characters: the byte after a managed array of that length is not a zero.
            MaskedBuffer password = new MaskedBuffer();
            foreach (char c in "12345678")
            {
                password.Append((byte)c);
            }
            CryptoContext context = new CryptoContext(new CryptoContainer(CryptoProviderType.CryptoPro_40, null, 0)) { Password = password, CertificateRequestData = new CSRData(Samples.CsrXml()) };
            CryptoPro4 provider = new CryptoPro4();
            provider.GenerateKeyPair(context);
            Assert.True(provider.CheckPassword(context));
            context.Password.Append((byte)'9');
            Assert.False(provider.CheckPassword(context));
        }

        [Fact]
        public void KeyJobsRunThroughTheCsp()
        {
            BrowserSession session = Host.Open();
            JObject reply = MessageProTests.CreateCsr(session, "cp-user", "cp-pass1", "CryptoPro_40");
            Host.NoError(reply);
            string requestPem = (string)reply["data"]["requestPem"];
            Assert.Contains("CN=" + Samples.UserName, TestCA.RequestSubject(requestPem));

            Host.NoError(MessageProTests.Finalize(session, "cp-user", "cp-pass1", TestCA.Issue(requestPem)));
            string keyId = (string)MessageProTests.Listed(session, "cp-user")["keyId"];
            Assert.Equal(40, keyId.Length);
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            Assert.Contains(store.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == keyId);

            var answers = Host.Passwords("wrong", "cp-pass1");
            reply = Host.Call(session, "load-key", new { GARDELIX_USER_ID = "cp-user" });
            answers.Wait();
            Assert.Equal(keyId, (string)reply["data"]["KEY_ID"]);

            byte[] content = Encoding.UTF8.GetBytes("Документ для КриптоПро");
            var preview = Host.Preview(true);
            reply = Host.Call(session, "sign", new { GARDELIX_CONTENT = Convert.ToBase64String(content), GARDELIX_FILES = new[] { new { FILE_NAME = "a.txt", FILE_DATA = new[] { "YWJj" } } } });
            preview.Wait();
            TestCA.Verify(Convert.FromBase64String((string)reply["data"]["GARDELIX_SIGNATURE"]), content);
            TestCA.Verify(Convert.FromBase64String((string)reply["data"]["GARDELIX_FILE_SIGNATURES"][0]["FILE_SIGNATURE"]), Encoding.ASCII.GetBytes("abc"));

            string container = CryptoRegistry.CryptoContainers.Single(c => c.UserId == "cp-user").Serial;
            answers = Host.Password("cp-pass1");
            Host.NoError(Host.Call(session, "delete-key", new { GARDELIX_USER_ID = "cp-user" }));
            answers.Wait();
            Assert.Null(MessageProTests.Listed(session, "cp-user"));
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".gardelix", "cpro", container)));
        }
    }
}
