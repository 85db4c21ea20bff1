/*
 * Drives the native messaging host through a browser session against simulated hardware tokens.
 * Each token is a text state file whose name gives its serial and provider, and whose lines list
 * objects as space-separated number=hex attributes. A test plugs a token by writing such a file
 * and polls the shared token manager until it reports the serial. It then sends host calls and
 * reads the file's objects and deflated JSON metadata to see what the provider wrote. PIN, preview
 * and insert prompts are answered by tasks set up before a call and awaited after it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Keys on Rutoken ECP 2 and JaCarta-2 tokens through the token stand-in, behind open-session.
    /// A token is plugged while its state file is in $HOME/.gardelix/tokens; each test unplugs its
    /// tokens when done, so that create-csr of the next test finds one token and asks nothing.
    /// </summary>
    public class TokenTests : IDisposable
    {
        /// <summary>
        /// PINs handed to the Rutoken and JaCarta calls respectively, through CallWithPin and the
        /// CreateCsr, Finalize and LoadedKey helpers.
        /// </summary>
        const string RtPin = "12345678", JcPin = "1234567890";
        static readonly string Dir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".gardelix", "tokens");
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own session.
        /// </summary>
        readonly BrowserSession session = Host.Open();

        public TokenTests()
        {
            // Recreates the folder in case an earlier run or test removed it.
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            foreach (string file in Directory.GetFiles(Dir))
            {
                File.Delete(file);
            }
            // Deleting the files unplugs the tokens asynchronously, so the test waits for the
            // manager's list to empty before the next test plugs its own token.
            Until(() => NativeMessagingHost.tokenManager.PluggedTokens.Count == 0);
        }

        internal static void Until(Func<bool> condition)
        {
            // Polls at most 100 times with 200 ms pauses, about 20 seconds, and stops as soon as
            // the condition holds.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            // Re-evaluates the condition so that a timeout surfaces as a failed assertion rather
            // than a silent return.
            Assert.True(condition());
        }

        static bool Plugged(string serial) => NativeMessagingHost.tokenManager.GetPhysicalToken(serial) != null;

        /// <summary>
        /// Plugs the token SERIAL.ext with the given state and waits until TokenManager has it.
        /// </summary>
        internal static string Plug(string name, string state = "")
        {
            // CreateDirectory returns the folder whether or not it already exists, so plugging
            // works even if the folder was removed.
            string file = Path.Combine(Directory.CreateDirectory(Dir).FullName, name);
            File.WriteAllText(file, state);
            // The serial is the file name without its extension, so 5A000001.rutoken waits for
            // 5A000001.
            Until(() => Plugged(Path.GetFileNameWithoutExtension(name)));
            return file;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so bytes 0x0A, 0xFF give "0aff". Comparisons with
        /// state-file text, such as the search for slot[0] after a delete, assume this same form.
        /// </summary>
        static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        /// <summary>
        /// Text is encoded as UTF-8 first, so "GARDELIX" becomes the hex of its eight ASCII bytes.
        /// </summary>
        static string Hex(string text) => Hex(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// CKA_VALUE, in hex, of the one object of the token's state file that has all the given
        /// attribute texts.
        /// </summary>
        static string Value(string file, params string[] attributes)
        {
            // Single throws when no line or several lines match, so a missing or duplicated object
            // fails the test. Callers start attribute texts with a space so " 3=" cannot match
            // inside "103=". A line "obj 0=... 11=abcd" yields "abcd".
            return File.ReadAllLines(file).Single(l => attributes.All(l.Contains)).Split(' ').Single(a => a.StartsWith("11=")).Substring(3);
        }

        /// <summary>
        /// The metadata the token holds: the deflated JSON of its data object GARDELIX.
        /// </summary>
        static JObject Metadata(string file)
        {
            string hex = Value(file, " 3=" + Hex("GARDELIX"));
            // Each pair of hex digits becomes one byte, so "78da" gives 0x78, 0xda; integer
            // division drops an odd final digit.
            byte[] data = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            // DeflateStream reads raw deflate data with no zlib or gzip header, the same format
            // the first test writes.
            using (StreamReader reader = new StreamReader(new DeflateStream(new MemoryStream(data), CompressionMode.Decompress)))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        static JObject CallWithPin(BrowserSession session, string method, string userId, string pin)
        {
            // The PIN answer is set up before the call because the reply arrives only once the
            // call, prompt included, has finished. It is awaited after the reply.
            var answer = Host.Password(pin);
            JObject reply = Host.Call(session, method, new { GARDELIX_USER_ID = userId });
            answer.Wait();
            return reply;
        }

        static void Signs(BrowserSession session)
        {
            byte[] content = Encoding.UTF8.GetBytes("Платежное поручение № 7");
            // The preview prompt is answered with true before the call, for the same reason as the
            // PIN.
            var preview = Host.Preview(true);
            JObject reply = Host.Call(session, "sign", new { GARDELIX_CONTENT = Convert.ToBase64String(content) });
            preview.Wait();
            Host.NoError(reply);
            // The base64 signature in the reply is checked against the exact UTF-8 bytes that were
            // sent.
            TestCA.Verify(Convert.FromBase64String((string)reply["data"]["GARDELIX_SIGNATURE"]), content);
        }

        [Fact]
        public void PluggedTokenOffersItsKeysAndAnUnknownCertificateToImport()
        {
            // Only hardware providers are compared, sorted by name so the order returned by
            // get-providers does not matter.
            Assert.Equal(new[] { "JaCarta2", "RutokenECP2" }, Host.Call(session, "get-providers")["data"]["GARDELIX_CRYPTO_PROVIDERS"]
                .Where(p => (bool)p["IS_HARDWARE"]).Select(p => (string)p["PROVIDER_NAME"]).OrderBy(n => n));
            // Slots 0-2 hold requests; slot 3 a certificate without metadata, so no slot is free.
            string json = new JObject(Enumerable.Range(0, 3).Select(i => new JProperty("rt-full-" + i, new JObject { { "u", "Ключ " + i }, { "s", i }, { "r", Samples.Request } }))).ToString();
            // The deflate stream has to be disposed before ToArray so that its final block reaches
            // the memory stream. MemoryStream.ToArray still works after the stream is closed.
            MemoryStream deflated = new MemoryStream();
            using (DeflateStream zip = new DeflateStream(deflated, CompressionMode.Compress))
            {
                zip.Write(Encoding.UTF8.GetBytes(json), 0, Encoding.UTF8.GetByteCount(json));
            }
            // The state holds two objects: the data object labelled GARDELIX with the metadata,
            // and an object whose attribute 102 reads slot[3][active] and whose value is the
            // sample certificate.
            string file = Plug("5A000001.rutoken", "obj 0=0000000000000000 3=" + Hex("GARDELIX") + " 11=" + Hex(deflated.ToArray())
                + "\nobj 0=0100000000000000 102=" + Hex("slot[3][active]") + " 11=" + Hex(Convert.FromBase64String(Samples.Certificate)) + "\n");

            JToken key = MessageProTests.Listed(session, "rt-full-1");
            Assert.Equal("Ключ 1", (string)key["USER_NAME"]);
            Assert.Equal(Samples.RequestId, (string)key["requestId"]);
            // A certificate without a metadata entry is listed under an id built from the serial
            // and slot, here 5A000001 and 3, and is flagged for import.
            JToken unknown = MessageProTests.Listed(session, "isFront-5A000001-3");
            Assert.True((bool)unknown["importRequired"]);
            Assert.Equal(Samples.CertificateId, (string)unknown["keyId"]);
            Assert.Equal("SLOT_NOT_FOUND", Host.Code(Host.Call(session, "create-csr", new { GARDELIX_USER_ID = "rt-full-3", GARDELIX_USER_NAME = "x", cryptoProvider = "RT_ECP2", GARDELIX_CSR_DATA = MessageProTests.CsrData })));

            var pin = Host.Password(RtPin);
            // After the import, the certificate is listed as rt-legacy, the generated id is gone,
            // and the metadata has an rt-legacy entry.
            Host.NoError(Host.Call(session, "import-legacy-key", new { GARDELIX_USER_ID = "isFront-5A000001-3", GARDELIX_LEGACY_USER_ID = "rt-legacy", GARDELIX_LEGACY_USER_NAME = "Старый ключ" }));
            pin.Wait();
            key = MessageProTests.Listed(session, "rt-legacy");
            Assert.Equal("Старый ключ", (string)key["USER_NAME"]);
            Assert.Null(key["importRequired"]);
            Assert.Null(MessageProTests.Listed(session, "isFront-5A000001-3"));
            Assert.Equal("Старый ключ", (string)Metadata(file)["rt-legacy"]["u"]);
            Assert.Null(Metadata(file)["isFront-5A000001-3"]);

            // Once the key of slot 3 is deleted, the new key goes there.
            Host.NoError(CallWithPin(session, "delete-key", "rt-legacy", RtPin));
            // Deleting rt-legacy freed slot 3, the only slot without a request, so the new key's
            // metadata records s as 3.
            Host.NoError(MessageProTests.CreateCsr(session, "rt-full-3", RtPin, "RT_ECP2"));
            Assert.Equal(3, (int)Metadata(file)["rt-full-3"]["s"]);
        }

        [Fact]
        public void CreateCsrAndFinalizeKeyPutTheKeyOnTheRutoken()
        {
            // An empty state file stands for a blank token.
            string file = Plug("5A000002.rutoken");
            JObject reply = MessageProTests.CreateCsr(session, "rt-new", RtPin, "RT_ECP2");
            Host.NoError(reply);
            string request = (string)reply["data"]["requestPem"];
            string subject = TestCA.RequestSubject(request);
            Assert.Contains("CN=" + Samples.UserName, subject);
            Assert.Contains("O=Организация", subject);
            byte[] der = Utils.pem2der(request, "CERTIFICATE REQUEST");
            // The public key of the request is the token's new key.
            Assert.Contains(Value(file, " 0=02", Hex("slot[0][new]")), Hex(der));
            // Until finalization the metadata keeps the request as base64 DER under r.
            Assert.Equal(Convert.ToBase64String(der), (string)Metadata(file)["rt-new"]["r"]);

            string certificate = TestCA.Issue(request);
            Host.NoError(MessageProTests.Finalize(session, "rt-new", RtPin, certificate));
            byte[] cert = Utils.pem2der(certificate, "CERTIFICATE");
            // Finalize stores the certificate as the object labelled slot[0][active], records its
            // fingerprint as kid and drops r.
            Assert.Equal(Hex(cert), Value(file, " 0=01", Hex("slot[0][active]")));
            JToken meta = Metadata(file)["rt-new"];
            Assert.Equal(Utils.Fingerprint(cert), (string)meta["kid"]);
            Assert.Null((string)meta["r"]);
            Assert.Equal(Utils.Fingerprint(cert), (string)MessageProTests.Listed(session, "rt-new")["keyId"]);
        }

        [Fact]
        public void RutokenKeySignsAndIsDeleted()
        {
            string file = Plug("5A000003.rutoken");
            BrowserSession signer = MessageProTests.LoadedKey("rt-sign", RtPin, "RT_ECP2");
            Signs(signer);

            Host.NoError(CallWithPin(signer, "delete-key", "rt-sign", RtPin));
            // The hex of slot[0] is a prefix of the hex of both slot[0][new] and slot[0][active],
            // so this checks that no object of that slot is left.
            Assert.DoesNotContain(Hex("slot[0]"), File.ReadAllText(file));
            Assert.Null(Metadata(file)["rt-sign"]);
            Assert.Null(MessageProTests.Listed(signer, "rt-sign"));
        }

        [Fact]
        public void UnpluggingTheRutokenUnloadsItsKeyUntilItIsBack()
        {
            string file = Plug("5A000004.rutoken");
            BrowserSession signer = MessageProTests.LoadedKey("rt-unplug", RtPin, "RT_ECP2");

            // Renaming the file with an extra extension unplugs the token but keeps its objects;
            // moving it back plugs the same key in again.
            File.Move(file, file + ".out");
            // The loaded key is dropped asynchronously, so the test polls until get-loaded-key
            // reports no user.
            Until(() => Host.Call(signer, "get-loaded-key")["data"]["USER_ID"] == null);
            Assert.Equal("Ключ ЭП не загружен", Host.Error(Host.Call(signer, "sign", new { GARDELIX_CONTENT = "AA==" })));
            // The provider knows the token is gone and asks for it.
            var insert = Host.Choose(null);
            // The insert prompt is answered with null, after which load-key reports that the
            // carrier is not connected.
            Assert.Equal("Ключевой носитель не подключен к компьютеру", Host.Error(Host.Call(signer, "load-key", new { GARDELIX_USER_ID = "rt-unplug" })));
            insert.Wait();

            File.Move(file + ".out", file);
            Until(() => Plugged("5A000004"));
            // After replugging, the key has to be loaded again with the PIN before signing works.
            Host.NoError(CallWithPin(signer, "load-key", "rt-unplug", RtPin));
            Signs(signer);
        }

        [Fact]
        public void JaCartaKeyIsMadeAndSignsUntilTheTokenIsUnpluggedAndWhenItIsBack()
        {
            string file = Plug("3C000001.jacarta");
            JObject reply = MessageProTests.CreateCsr(session, "jc-key", JcPin, "JACARTA2");
            Host.NoError(reply);
            string request = (string)reply["data"]["requestPem"];
            Assert.Contains("CN=" + Samples.UserName, TestCA.RequestSubject(request));
            // As with the Rutoken, the value of the new public-key object appears inside the
            // request.
            Assert.Contains(Value(file, " 0=02", Hex("slot[0][new]")), Hex(Utils.pem2der(request, "CERTIFICATE REQUEST")));
            string certificate = TestCA.Issue(request);
            Host.NoError(MessageProTests.Finalize(session, "jc-key", JcPin, certificate));
            Assert.Equal(Utils.Fingerprint(Utils.pem2der(certificate, "CERTIFICATE")), (string)Metadata(file)["jc-key"]["kid"]);
            Host.NoError(CallWithPin(session, "load-key", "jc-key", JcPin));
            Signs(session);

            File.Move(file, file + ".out");
            Until(() => Host.Call(session, "get-loaded-key")["data"]["USER_ID"] == null);
            // The provider knows the token is gone and asks for it.
            var insert = Host.Choose(null);
            Assert.Equal("Ключевой носитель не подключен к компьютеру", Host.Error(Host.Call(session, "load-key", new { GARDELIX_USER_ID = "jc-key" })));
            insert.Wait();

            File.Move(file + ".out", file);
            Until(() => Plugged("3C000001"));
            // The same key, found again on the replugged JaCarta, loads and signs as before.
            Host.NoError(CallWithPin(session, "load-key", "jc-key", JcPin));
            Signs(session);
        }

        [Fact]
        public void JaCartaLeftPluggedMakesAKeyAfterAnotherIsUnplugged()
        {
            string first = Plug("3C000002.jacarta");
            Host.NoError(MessageProTests.CreateCsr(session, "jc-first", JcPin, "JACARTA2"));
            // From here two JaCarta tokens are plugged at once.
            Plug("3C000003.jacarta");
            // The removal of the first token's key releases the token the provider held.
            File.Delete(first);
            Until(() => !Plugged("3C000002"));
            // With only the second token plugged, create-csr finds one token and makes the key
            // there.
            Host.NoError(MessageProTests.CreateCsr(session, "jc-second", JcPin, "JACARTA2"));
        }

        [Fact]
        public void ProvidersWithoutATokenSayItIsUnplugged()
        {
            // The container names a JaCarta serial for which no state file is written, so no
            // plugged token backs the context.
            var context = new CryptoContext(new CryptoContainer(CryptoProviderType.JaCarta2, "3C000009", 0));
            Jacarta2 jacarta = new Jacarta2();
            jacarta.Done();
            jacarta.TokenRemoved();
            Assert.Equal("TOKEN_UNPLUGGED", Assert.Throws<GARDELIXException>(() => jacarta.DeleteKey(context)).Code);
            // A new RutokenECP2 given the same context also fails, and here the message is checked
            // rather than the code.
            Assert.Equal("Токен не подключен", Assert.Throws<GARDELIXException>(() => new RutokenECP2().DeleteKey(context)).Message);
        }

        [Fact]
        public void OneSerialOfTwoProvidersLeavesTheOtherTokensListed()
        {
            // Written without waiting, so serial 5A000005 exists under both providers. Plug's
            // assertion then fails the test if either Rutoken is not seen by the manager.
            File.WriteAllText(Path.Combine(Dir, "5A000005.jacarta"), "");
            Plug("5A000005.rutoken");
            Plug("5A000006.rutoken");
        }
    }
}
