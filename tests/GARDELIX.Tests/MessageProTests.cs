/*
 * Tests of the MessagePro4 provider with keys on disk, driven mostly through browser sessions with
 * Host. The static helpers CreateCsr, Finalize, LoadedKey and Listed are also used by
 * CryptoProTests. A key goes through create-csr, then finalize-key with a certificate TestCA
 * issues for its request, then load-key. Each step that opens a dialog starts its answering task
 * before Host.Call and waits for it after. PsePath finds a key's folder under the program's
 * gardelix/containers directory through CryptoRegistry. Other tests cover re-keying, signing after
 * a preview, batch signing against a local HTTP server, deletion and legacy import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.MessagePro;
using GARDELIX.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Keys on disk with Message-PRO, through the mespro.dll stand-in, behind open-session.
    /// </summary>
    public class MessageProTests
    {
        /// <summary>
        /// The request template XML as UTF-8 in base64, the form in which create-csr takes
        /// GARDELIX_CSR_DATA.
        /// </summary>
        public static readonly string CsrData = Convert.ToBase64String(Encoding.UTF8.GetBytes(Samples.CsrXml()));

        /// <summary>
        /// create-csr for a new user: the folder of the program as the medium, then the new
        /// password twice.
        /// </summary>
        public static JObject CreateCsr(BrowserSession session, string userId, string password, string provider = "MessagePro4")
        {
            // Only MessagePro4 and CryptoPro_40 open the medium chooser. For any other provider
            // folder stays null and folder?.Wait() does nothing.
            var folder = provider == "MessagePro4" || provider == "CryptoPro_40" ? Host.Folder("Выбор носителя") : null;
            var answer = Host.Password(password);
            JObject reply = Host.Call(session, "create-csr", new { GARDELIX_USER_ID = userId, GARDELIX_USER_NAME = Samples.UserName, cryptoProvider = provider, GARDELIX_CSR_DATA = CsrData });
            folder?.Wait();
            answer.Wait();
            // The page lists the keys again after each change, as a browser does.
            Host.Call(session, "enumerate-keys");
            return reply;
        }

        public static JObject Finalize(BrowserSession session, string userId, string password, string certificatePem)
        {
            var answer = Host.Password(password);
            JObject reply = Host.Call(session, "finalize-key", new { GARDELIX_USER_ID = userId, certificate = certificatePem });
            answer.Wait();
            Host.Call(session, "enumerate-keys");
            return reply;
        }

        /// <summary>
        /// A key with its certificate installed, loaded in a new session.
        /// </summary>
        public static BrowserSession LoadedKey(string userId, string password, string provider = "MessagePro4")
        {
            BrowserSession session = Host.Open();
            JObject reply = CreateCsr(session, userId, password, provider);
            Host.NoError(reply);
            // The certificate TestCA issues for the new request is installed with the same
            // password.
            Host.NoError(Finalize(session, userId, password, TestCA.Issue((string)reply["data"]["requestPem"])));
            var answer = Host.Password(password);
            Host.NoError(Host.Call(session, "load-key", new { GARDELIX_USER_ID = userId }));
            answer.Wait();
            return session;
        }

        public static JToken Listed(BrowserSession session, string userId)
        {
            // Gives null when no key of the user is listed, and throws if two are listed.
            return Host.Call(session, "enumerate-keys")["data"]["KEYS"].SingleOrDefault(k => (string)k["USER_ID"] == userId);
        }

        private static string PsePath(string userId)
        {
            // Single throws unless exactly one registered container has this user id.
            return Path.Combine(Shared.GetAppPath(), "gardelix", "containers", CryptoRegistry.CryptoContainers.Single(c => c.UserId == userId).Id);
        }

        [Fact]
        public void CreateCsrMakesTheRequestOfANewKey()
        {
            BrowserSession session = Host.Open();
            // An unknown provider is refused with a code, and no dialog is shown, so no answering
            // task is started.
            Assert.Equal("UNKNOWN_CRYPTO_PROVIDER", Host.Code(Host.Call(session, "create-csr", new { GARDELIX_USER_ID = "mp-new", GARDELIX_USER_NAME = "x", cryptoProvider = "NO_SUCH", GARDELIX_CSR_DATA = CsrData })));

            JObject reply = CreateCsr(session, "mp-new", "new-pass");
            Host.NoError(reply);
            string subject = TestCA.RequestSubject((string)reply["data"]["requestPem"]);
            Assert.Contains("CN=" + Samples.UserName, subject);
            Assert.Contains("O=Организация", subject);
            // After create-csr the key folder holds keyn.der. After finalize-key the folder holds
            // key.der, as checked in the next test.
            Assert.True(File.Exists(Path.Combine(PsePath("mp-new"), "keyn.der")));
            // The key is listed with a requestId while its request waits for a certificate.
            Assert.NotNull((string)Listed(session, "mp-new")["requestId"]);
        }

        [Fact]
        public void FinalizeKeyInstallsOnlyTheCertificateOfTheKey()
        {
            BrowserSession session = Host.Open();
            string request = (string)CreateCsr(session, "mp-final", "final-pass")["data"]["requestPem"];
            string other = (string)CreateCsr(session, "mp-other", "other-pass")["data"]["requestPem"];

            // A certificate issued for the other key's request is refused.
            Host.Error(Finalize(session, "mp-final", "final-pass", TestCA.Issue(other)));
            // The password of the refused attempt is still in the cache.
            Host.NoError(Host.Call(session, "finalize-key", new { GARDELIX_USER_ID = "mp-final", certificate = TestCA.Issue(request) }));

            JToken key = Listed(session, "mp-final");
            // 40 characters, the length of the SHA-1 thumbprint that CryptoProTests compares keyId
            // with.
            Assert.Equal(40, ((string)key["keyId"]).Length);
            Assert.True((DateTime)key["notAfter"] > DateTime.Now.AddDays(29));
            Assert.True(File.Exists(Path.Combine(PsePath("mp-final"), "key.der")));
        }

        [Fact]
        public void CreateCsrReKeysSigningTheRequestWithTheOldKey()
        {
            BrowserSession session = LoadedKey("mp-rekey", "old-pass");
            string keyId = (string)Listed(session, "mp-rekey")["keyId"];
            // A token that happens to be plugged in takes nothing of the disk key.
            string token = TokenTests.Plug("5A0000F1.rutoken");

            var answers = Host.Passwords("old-pass", "new-pass");
            JObject reply = Host.Call(session, "create-csr", new { GARDELIX_USER_ID = "mp-rekey", GARDELIX_USER_NAME = Samples.UserName, cryptoProvider = "MessagePro4", GARDELIX_CSR_DATA = CsrData });
            answers.Wait();
            // The token's Keys are taken before the token file is deleted.
            var tokenKeys = NativeMessagingHost.tokenManager.GetPhysicalToken("5A0000F1").Keys;
            File.Delete(token);
            // The test waits until the token manager has seen the unplug, so later tests find no
            // token.
            TokenTests.Until(() => NativeMessagingHost.tokenManager.PluggedTokens.Count == 0);
            Assert.Empty(tokenKeys);
            Host.NoError(reply);
            // The reply names the old key, whose signature over the new request is checked next.
            Assert.Equal(keyId, (string)reply["data"]["keyId"]);
            byte[] request = Utils.pem2der((string)reply["data"]["requestPem"], "CERTIFICATE REQUEST");
            TestCA.Verify(Convert.FromBase64String((string)reply["data"]["requestSignature"]), request);

            // The active certificate is not the new key's: it is refused and stays in place.
            string active = Path.Combine(PsePath("mp-rekey"), "cert.pem");
            // cert.pem holds the old key's certificate, which does not match the new key, so
            // finalize-key refuses it and leaves the file in place.
            Host.Error(Finalize(session, "mp-rekey", "new-pass", File.ReadAllText(active)));
            Assert.True(File.Exists(active));
        }

        private static CryptoContext NewKey(MessagePro provider, string password)
        {
            // Each call gets a new container under a random user id, with slot 0.
            CryptoContext context = new CryptoContext(new CryptoContainer(CryptoProviderType.MessagePro4, Guid.NewGuid().ToString("N"), 0)) { Password = CommonTests.Buffer(password), CertificateRequestData = new CSRData(Samples.CsrXml()) };
            provider.GenerateKeyPair(context);
            provider.MakeCertificateRequest(context);
            return context;
        }

        [Fact]
        public void ProvidersStartInAnyFolderAndAnswerTheirOwnPasswords()
        {
            string folder = Directory.GetCurrentDirectory();
            // The provider is built while the current directory is the temporary folder. The
            // finally restores the directory so other tests are not affected.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            MessagePro first;
            try
            {
                first = new MessagePro();
            }
            finally
            {
                Directory.SetCurrentDirectory(folder);
            }
            CryptoContext context = NewKey(first, "first-pass");
            NewKey(new MessagePro(), "second-pass");
            // The first provider still makes a request with its own context and password after a
            // second provider has made a key with another password.
            first.MakeCertificateRequest(context);
        }

        [Fact]
        public void LoadKeyAsksUntilThePasswordIsRightAndCachesIt()
        {
            BrowserSession session = LoadedKey("mp-load", "load-pass");
            Host.NoError(Host.Call(session, "unload-key"));
            // A second unload-key fails because no key is loaded.
            Assert.Equal("Ключ ЭП не загружен", Host.Error(Host.Call(session, "unload-key")));
            Assert.Null(Host.Call(session, "get-loaded-key")["data"]["USER_ID"]);

            // The first answer is wrong, so load-key must ask again and take the second.
            var answers = Host.Passwords("wrong", "load-pass");
            JObject reply = Host.Call(session, "load-key", new { GARDELIX_USER_ID = "mp-load" });
            answers.Wait();
            Assert.Equal(Listed(session, "mp-load")["keyId"], reply["data"]["KEY_ID"]);
            // The DN of load-key is a JSON array of OIDCODE and VALUE entries.
            Assert.Contains(reply["data"]["DN"], d => (string)d["OIDCODE"] == "commonName" && (string)d["VALUE"] == Samples.UserName);
            Assert.Equal("mp-load", (string)Host.Call(session, "get-loaded-key")["data"]["USER_ID"]);

            // The cached password opens the key again without a dialog.
            Host.NoError(Host.Call(session, "load-key", new { GARDELIX_USER_ID = "mp-load" }));
        }

        [Fact]
        public void SignSignsContentAndFilesAfterThePreview()
        {
            BrowserSession session = LoadedKey("mp-sign", "sign-pass");
            byte[] content = Encoding.UTF8.GetBytes("Платежное поручение № 42");
            // The second file has the bytes 0 and 255, so the file data must travel as binary.
            byte[][] files = { Encoding.ASCII.GetBytes("first file"), new byte[] { 0, 1, 2, 255 } };
            var data = new
            {
                GARDELIX_CONTENT = Convert.ToBase64String(content),
                GARDELIX_CONTEXT = "ctx",
                GARDELIX_FILES = files.Select((f, i) => new { FILE_NAME = "f" + i, FILE_DATA = new[] { Convert.ToBase64String(f.Take(2).ToArray()), Convert.ToBase64String(f.Skip(2).ToArray()) } })
            };

            var preview = Host.Preview(true);
            JObject reply = Host.Call(session, "sign", data);
            preview.Wait();
            Host.NoError(reply);
            // GARDELIX_CONTEXT comes back as it was sent.
            Assert.Equal("ctx", (string)reply["data"]["GARDELIX_CONTEXT"]);
            Assert.Equal(Listed(session, "mp-sign")["keyId"], reply["data"]["GARDELIX_KEY_ID"]);
            TestCA.Verify(Convert.FromBase64String((string)reply["data"]["GARDELIX_SIGNATURE"]), content);
            JToken[] signatures = reply["data"]["GARDELIX_FILE_SIGNATURES"].ToArray();
            for (int i = 0; i < files.Length; i++)
            {
                // FILE_ID is the fingerprint of the whole file, in the order the files were sent.
                Assert.Equal(Utils.Fingerprint(files[i]), (string)signatures[i]["FILE_ID"]);
                TestCA.Verify(Convert.FromBase64String((string)signatures[i]["FILE_SIGNATURE"]), files[i]);
            }

            preview = Host.Preview(false);
            reply = Host.Call(session, "sign", data);
            preview.Wait();
            Assert.True((bool)reply["hasError"]);
            // A refused preview gives hasError with data as a plain string, not an object.
            Assert.Equal(Shared.STR_USER_REFUSED_TO_SIGN, (string)reply["data"]);
        }

        [Fact]
        public void SignAsyncPostsTheSignaturesOfABatch()
        {
            BrowserSession session = LoadedKey("mp-async", "async-pass");
            string[] documents = { "документ 1", "документ 2" };
            List<string> posted = new List<string>();
            // A plain HTTP server on this machine: the program posts with no body and no length.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // Port 0 lets the system choose a free port, read back from LocalEndpoint.
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = server.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            StreamReader reader = new StreamReader(stream);
                            // The request line's target, path and query, is joined onto the
                            // server's base URL.
                            Uri url = new Uri($"http://127.0.0.1:{port}" + reader.ReadLine().Split(' ')[1]);
                            // Header lines are skipped up to the blank line that ends them.
                            while (reader.ReadLine() != "") { }
                            var query = System.Web.HttpUtility.ParseQueryString(url.Query);
                            string answer = "";
                            if (url.AbsolutePath == "/get")
                            {
                                // /get answers with the document at GARDELIX_DOCUMENT_INDEX, as
                                // UTF-8 bytes in base64.
                                answer = Convert.ToBase64String(Encoding.UTF8.GetBytes(documents[int.Parse(query["GARDELIX_DOCUMENT_INDEX"])]));
                            }
                            else
                            {
                                lock (posted)
                                {
                                    // Any other path is recorded as five space-separated fields:
                                    // path, batch id, document index, error code and signature. A
                                    // missing value leaves its field empty.
                                    posted.Add(url.AbsolutePath + " " + query["GARDELIX_BATCH_ID"] + " " + query["GARDELIX_DOCUMENT_INDEX"] + " " + query["GARDELIX_ERROR_CODE"] + " " + query["GARDELIX_SIGNATURE"]);
                                }
                            }
                            // Connection: close with an exact Content-Length, so each request is
                            // complete once its connection closes.
                            byte[] response = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {answer.Length}\r\nConnection: close\r\n\r\n{answer}");
                            stream.Write(response, 0, response.Length);
                        }
                    }
                }
                catch (Exception) { }
            });
            thread.Start();
            try
            {
                // Each URL ends in "?", so the parameters the program adds form its query.
                var batch = new { GARDELIX_DOCUMENT_COUNT = 2, GARDELIX_GET_URL = $"http://127.0.0.1:{port}/get?", GARDELIX_PUT_URL = $"http://127.0.0.1:{port}/put?", GARDELIX_CANCEL_URL = $"http://127.0.0.1:{port}/cancel?" };
                var preview = Host.Preview(true);
                Host.NoError(Host.Call(session, "sign-async", new { GARDELIX_BATCH_ID = "b1", batch.GARDELIX_DOCUMENT_COUNT, batch.GARDELIX_GET_URL, batch.GARDELIX_PUT_URL, batch.GARDELIX_CANCEL_URL }));
                preview.Wait();
                // Polls for up to 30 seconds until both documents have been posted.
                for (int i = 0; i < 300 && posted.Count < 2; i++) Thread.Sleep(100);
                Assert.True(posted.Count == 2, string.Join(" | ", posted));
                for (int i = 0; i < 2; i++)
                {
                    string[] parts = posted[i].Split(' ');
                    // A signed document has an empty error code, and its signature is the fifth
                    // field.
                    Assert.Equal(new[] { "/put", "b1", i.ToString(), "" }, parts.Take(4));
                    TestCA.Verify(Convert.FromBase64String(parts[4]), Encoding.UTF8.GetBytes(documents[i]));
                }

                preview = Host.Preview(false);
                Host.NoError(Host.Call(session, "sign-async", new { GARDELIX_BATCH_ID = "b2", batch.GARDELIX_DOCUMENT_COUNT, batch.GARDELIX_GET_URL, batch.GARDELIX_PUT_URL, batch.GARDELIX_CANCEL_URL }));
                preview.Wait();
                for (int i = 0; i < 300 && posted.Count < 3; i++) Thread.Sleep(100);
                // The cancel of batch b2 has no document index and the error code 2, and no
                // signature.
                Assert.Equal("/cancel b2  2 ", posted[2]);

                // Neither the document nor the cancel request reaches the server; the next batch is still handled.
                Host.NoError(Host.Call(session, "sign-async", new { GARDELIX_BATCH_ID = "b3", batch.GARDELIX_DOCUMENT_COUNT, GARDELIX_GET_URL = "http://127.0.0.1:1/get?", batch.GARDELIX_PUT_URL, GARDELIX_CANCEL_URL = "http://127.0.0.1:1/cancel?" }));
                preview = Host.Preview(false);
                Host.NoError(Host.Call(session, "sign-async", new { GARDELIX_BATCH_ID = "b4", batch.GARDELIX_DOCUMENT_COUNT, batch.GARDELIX_GET_URL, batch.GARDELIX_PUT_URL, batch.GARDELIX_CANCEL_URL }));
                preview.Wait();
                for (int i = 0; i < 300 && posted.Count < 4; i++) Thread.Sleep(100);
                Assert.Equal("/cancel b4  2 ", posted[3]);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void DeleteKeyRemovesTheContainerAndItsFolder()
        {
            BrowserSession session = LoadedKey("mp-delete", "delete-pass");
            // The folder path is taken before delete-key, while the registry still lists the
            // container.
            string pse = PsePath("mp-delete");

            var answer = Host.Password("delete-pass");
            JObject reply = Host.Call(session, "delete-key", new { GARDELIX_USER_ID = "mp-delete" });
            answer.Wait();
            Host.NoError(reply);
            // The user's key is no longer in the static BrowserSession.keys.
            Assert.False(BrowserSession.keys.ContainsKey("mp-delete"));
            Assert.Null(Host.Call(session, "get-loaded-key")["data"]["USER_ID"]);
            Assert.False(Directory.Exists(pse));
            Assert.Null(Listed(session, "mp-delete"));
            // The container is gone from what EnumerateAll lists, not only from the session's key
            // list.
            Assert.DoesNotContain(CryptoContainer.EnumerateAll(), c => c.UserId == "mp-delete");
        }

        [Fact]
        public void ImportLegacyKeyTakesAKeyFolderOnce()
        {
            BrowserSession session = LoadedKey("mp-legacy-source", "legacy-pass");
            string source = PsePath("mp-legacy-source");
            // The import dialog opens at the keys folder of the user's application data.
            string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gardelix", "keys");
            Directory.CreateDirectory(legacy);
            var folder = Host.Folder("Импорт ключа ЭП");
            // At the first attempt the folder is empty: the chooser is accepted at that folder and
            // the import is refused.
            Assert.Equal("В выбранном каталоге нет ключа ЭП", Host.Error(Host.Call(session, "import-legacy-key")));
            folder.Wait();

            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(legacy, Path.GetFileName(file)));
            }
            // key.cfg names a new user and reuses the serial read from the source key's serial
            // file.
            File.WriteAllText(Path.Combine(legacy, "key.cfg"), "[info]\nuser_id=mp-legacy\nuser_name=Старый ключ\n[key]\nid=OLD1\ntype=MessagePro4\nlocation=disk:\nserial=" + File.ReadAllText(Path.Combine(source, "serial")) + "\nslot=0\n");
            folder = Host.Folder("Импорт ключа ЭП");
            Host.NoError(Host.Call(session, "import-legacy-key"));
            folder.Wait();
            JToken key = Listed(session, "mp-legacy");
            Assert.Equal("Старый ключ", (string)key["USER_NAME"]);
            // The imported files are those of the source key, so the same keyId is listed under
            // the new user.
            Assert.Equal(Listed(session, "mp-legacy-source")["keyId"], key["keyId"]);

            folder = Host.Folder("Импорт ключа ЭП");
            // Importing the same folder a second time is refused, because the key is already on
            // this computer.
            Assert.Equal("Выбранный ключ уже доступен для использования на этом компьютере", Host.Error(Host.Call(session, "import-legacy-key")));
            folder.Wait();
        }
    }
}
