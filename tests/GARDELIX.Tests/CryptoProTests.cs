/*
 * Tests of the CryptoPro4 provider. They first call it directly with a CryptoContext, then go
 * through browser sessions from Host and reuse the MessageProTests helpers with the provider
 * "CryptoPro_40". The direct tests check that CheckPassword uses the exact bytes of the password,
 * and which files DeleteKey removes under HOME/.gardelix/cpro and in a chosen folder. The session
 * tests cover issuing a certificate with TestCA, loading and signing, re-keying and deleting. Each
 * dialog is answered by a task that starts before Host.Call and is awaited after it.
 */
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
            // The container has no user and slot 0. CheckPassword is only called after
            // GenerateKeyPair has made the key with this password.
            CryptoContext context = new CryptoContext(new CryptoContainer(CryptoProviderType.CryptoPro_40, null, 0)) { Password = password, CertificateRequestData = new CSRData(Samples.CsrXml()) };
            CryptoPro4 provider = new CryptoPro4();
            provider.GenerateKeyPair(context);
            Assert.True(provider.CheckPassword(context));
            // The password grows to nine bytes with the same first eight. The refusal shows that
            // the provider uses the buffer's exact length and does not read on until some
            // terminator.
            context.Password.Append((byte)'9');
            Assert.False(provider.CheckPassword(context));

            // Cyrillic letters keep their bytes: another password of the same length is refused.
            context = new CryptoContext(new CryptoContainer(CryptoProviderType.CryptoPro_40, null, 0)) { Password = CommonTests.Buffer("пароль"), CertificateRequestData = new CSRData(Samples.CsrXml()) };
            // "пароль" and "секрет" both have six letters, 12 UTF-8 bytes each, so only their
            // bytes can tell them apart.
            provider.GenerateKeyPair(context);
            Assert.True(provider.CheckPassword(context));
            context.Password = CommonTests.Buffer("секрет");
            Assert.False(provider.CheckPassword(context));
        }

        [Fact]
        public void DeleteKeyRemovesOnlyTheFilesOfTheKey()
        {
            CryptoPro4 provider = new CryptoPro4();
            // The provider keeps one folder per container under this path, named by the
            // container's Serial.
            string cpro = System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".gardelix", "cpro");
            // A key without a request has no folder of its own.
            CryptoContext context = new CryptoContext(new CryptoContainer(CryptoProviderType.CryptoPro_40, null, 0)) { Password = CommonTests.Buffer("12345678"), CertificateRequestData = new CSRData(Samples.CsrXml()) };
            provider.GenerateKeyPair(context);
            provider.DeleteKey(context);
            // After DeleteKey of a key without a request, no folder named by Serial is left under
            // cpro.
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(cpro, context.Container.Serial)));

            // A folder the user chose keeps the files that are not the key's.
            string location = Host.TempDir();
            System.IO.File.WriteAllText(System.IO.Path.Combine(location, "other.txt"), "other");
            // Location points the key at the temporary folder that already holds other.txt.
            context = new CryptoContext(new CryptoContainer(CryptoProviderType.CryptoPro_40, null, 0) { Location = location }) { Password = CommonTests.Buffer("12345678"), CertificateRequestData = new CSRData(Samples.CsrXml()) };
            provider.GenerateKeyPair(context);
            // The request is made as well, so the chosen folder holds every kind of file the key
            // writes before the delete.
            provider.MakeCertificateRequest(context);
            provider.DeleteKey(context);
            // Only other.txt remains, and the folder itself is kept.
            Assert.Equal(new[] { System.IO.Path.Combine(location, "other.txt") }, System.IO.Directory.GetFileSystemEntries(location));
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(cpro, context.Container.Serial)));
        }

        [Fact]
        public void CreateCsrAndFinalizeKeyMakeACspKey()
        {
            BrowserSession session = Host.Open();
            // CreateCsr answers the medium folder dialog and the new password dialog.
            JObject reply = MessageProTests.CreateCsr(session, "cp-new", "cp-pass1", "CryptoPro_40");
            Host.NoError(reply);
            string requestPem = (string)reply["data"]["requestPem"];
            Assert.Contains("CN=" + Samples.UserName, TestCA.RequestSubject(requestPem));

            // TestCA.Issue makes a certificate for the request, and finalize-key installs it with
            // the same password.
            Host.NoError(MessageProTests.Finalize(session, "cp-new", "cp-pass1", TestCA.Issue(requestPem)));
            string keyId = (string)MessageProTests.Listed(session, "cp-new")["keyId"];
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // The keyId listed for the key must equal the Thumbprint of a certificate in the
            // current user's personal store.
            Assert.Contains(store.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == keyId);
        }

        [Fact]
        public void LoadedCspKeySignsContentAndFiles()
        {
            BrowserSession session = MessageProTests.LoadedKey("cp-sign", "cp-pass1", "CryptoPro_40");
            // Another key of the same person: each key signs with its own certificate.
            BrowserSession other = MessageProTests.LoadedKey("cp-sign-other", "cp-pass2", "CryptoPro_40");
            // After unload-key, load-key asks again: the first answer is wrong and the second is
            // right.
            Host.NoError(Host.Call(session, "unload-key"));
            var answers = Host.Passwords("wrong", "cp-pass1");
            JObject reply = Host.Call(session, "load-key", new { GARDELIX_USER_ID = "cp-sign" });
            answers.Wait();
            // The KEY_ID given by load-key matches the keyId that enumerate-keys lists.
            Assert.Equal(MessageProTests.Listed(session, "cp-sign")["keyId"], reply["data"]["KEY_ID"]);

            byte[] content = Encoding.UTF8.GetBytes("Документ для КриптоПро");
            // sign shows the preview form and does not return until it is answered, so the
            // answering task starts first.
            var preview = Host.Preview(true);
            reply = Host.Call(session, "sign", new { GARDELIX_CONTENT = Convert.ToBase64String(content), GARDELIX_FILES = new[] { new { FILE_NAME = "a.txt", FILE_DATA = new[] { "YWJj" } } } });
            preview.Wait();
            // TestCA.Verify returns an id of the signer, which must be the keyId of this session's
            // key.
            Assert.Equal((string)MessageProTests.Listed(session, "cp-sign")["keyId"], TestCA.Verify(Convert.FromBase64String((string)reply["data"]["GARDELIX_SIGNATURE"]), content));
            // The single FILE_DATA chunk of a.txt is checked against the bytes of "abc".
            TestCA.Verify(Convert.FromBase64String((string)reply["data"]["GARDELIX_FILE_SIGNATURES"][0]["FILE_SIGNATURE"]), Encoding.ASCII.GetBytes("abc"));

            preview = Host.Preview(true);
            // The second session signs with its own loaded key, and the check below expects that
            // key's keyId, not the first one's.
            reply = Host.Call(other, "sign", new { GARDELIX_CONTENT = Convert.ToBase64String(content) });
            preview.Wait();
            Assert.Equal((string)MessageProTests.Listed(other, "cp-sign-other")["keyId"], TestCA.Verify(Convert.FromBase64String((string)reply["data"]["GARDELIX_SIGNATURE"]), content));
        }

        [Fact]
        public void CspKeyIsReKeyedAndDeleted()
        {
            BrowserSession session = MessageProTests.LoadedKey("cp-rekey", "cp-pass1", "CryptoPro_40");
            string keyId = (string)MessageProTests.Listed(session, "cp-rekey")["keyId"];

            // The old password, then the new one; the old key signs the new request.
            var answers = Host.Passwords("cp-pass1", "cp-pass2");
            // create-csr for a user who already has a key re-keys: the old password opens the old
            // key, and the new password protects the new one.
            JObject reply = Host.Call(session, "create-csr", new { GARDELIX_USER_ID = "cp-rekey", GARDELIX_USER_NAME = Samples.UserName, cryptoProvider = "CryptoPro_40", GARDELIX_CSR_DATA = MessageProTests.CsrData });
            answers.Wait();
            Host.NoError(reply);
            // The reply names the keyId of the old key, which signed the new request.
            Assert.Equal(keyId, (string)reply["data"]["keyId"]);
            // requestSignature must verify over the DER of the request, taken from its PEM.
            TestCA.Verify(Convert.FromBase64String((string)reply["data"]["requestSignature"]), Utils.pem2der((string)reply["data"]["requestPem"], "CERTIFICATE REQUEST"));

            // The Serial is read before delete-key, while the registry still holds the container.
            string container = CryptoRegistry.CryptoContainers.Single(c => c.UserId == "cp-rekey").Serial;
            answers = Host.Password("cp-pass2");
            Host.NoError(Host.Call(session, "delete-key", new { GARDELIX_USER_ID = "cp-rekey" }));
            answers.Wait();
            Assert.Null(MessageProTests.Listed(session, "cp-rekey"));
            // The container's folder under HOME/.gardelix/cpro is gone after delete-key.
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".gardelix", "cpro", container)));
        }
    }
}
