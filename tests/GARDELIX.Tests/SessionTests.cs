/*
 * Tests that drive BrowserSession through Host: a session is opened, named jobs are sent with
 * optional arguments, and each JSON reply is checked through its data fields or through its error
 * text and code. Jobs that show a dialog have their answer arranged with Host.Choose or
 * Host.Folder before the call, and that answer is waited on after the call. Some tests touch state
 * that outlives them: the CryptoRegistry entries, persisted containers, the static
 * BrowserSession.keys, and a key under the current user's registry. The final test reads KeyConfig
 * straight from a file, with no session.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Jobs that need no key, behind open-session.
    /// </summary>
    public class SessionTests
    {
        [Fact]
        public void SessionAnswersInfoAndDispatches()
        {
            // The id passed to Open comes back as GARDELIX_SESSION_ID, which the next assertion
            // checks.
            BrowserSession session = Host.Open("info");
            JObject reply = Host.Call(session, "get-info");
            Assert.Equal("info", (string)reply["data"]["GARDELIX_SESSION_ID"]);
            Assert.Equal(Shared.Version, (string)reply["data"]["GARDELIX_VERSION"]);
            Assert.Equal(BrowserSession.keys.Count, (int)reply["data"]["GARDELIX_KEY_COUNT"]);

            // An unknown job, a second open on a session that is already open, and exit each come
            // back as replies rather than exceptions, so the session stays usable for the next
            // call.
            Assert.Equal("Неподдерживаемый метод", Host.Error(Host.Call(session, "no-such-method")));
            Assert.Equal("SESSION_ALREADY_OPEN", Host.Code(Host.Call(session, "pre-open-session")));
            Assert.Equal("exit", (string)Host.Call(session, "exit")["data"]);

            // After close-session, the same object refuses get-info with SESSION_NOT_OPENED, so
            // the close has to be the last job before that check.
            Host.NoError(Host.Call(session, "close-session"));
            Assert.Equal("SESSION_NOT_OPENED", Host.Code(Host.Call(session, "get-info")));
        }

        [Fact]
        public void MacAddressIsTheAdapterThatReachesTheHost()
        {
            // Takes the first adapter that is up, is not loopback and has an IPv4 unicast address;
            // when there is none, the test falls back to the loopback address and interface.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
            IPAddress address = adapter?.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address ?? IPAddress.Loopback;
            // Port 0 lets the system pick a free port; the listener gives hostUri a bound address
            // that belongs to the chosen adapter.
            TcpListener listener = new TcpListener(address, 0);
            listener.Start();
            try
            {
                BrowserSession session = Host.Open();
                session.hostUri = $"http://{address}:{((IPEndPoint)listener.LocalEndpoint).Port}/";
                JObject reply = Host.Call(session, "get-mac-address", new { dynamic = true });
                // BitConverter.ToString joins the bytes with dashes, and Replace turns them into
                // colons, so bytes 00 1A 2B become "00:1A:2B", the form GARDELIX_MAC_ADDRESS is
                // compared with.
                string expected = BitConverter.ToString((adapter ?? NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)).GetPhysicalAddress().GetAddressBytes()).Replace("-", ":");
                Assert.Equal(expected, (string)reply["data"]["GARDELIX_MAC_ADDRESS"]);
            }
            finally
            {
                // Stopping in finally frees the port even when the assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void ProvidersStartAndTheUserChoosesOne()
        {
            BrowserSession session = Host.Open();
            JObject reply = Host.Call(session, "get-providers");
            var names = reply["data"]["GARDELIX_CRYPTO_PROVIDERS"].Select(p => (string)p["PROVIDER_NAME"]).ToList();
            Assert.Contains("CryptoPro_40", names);
            Assert.Contains("MessagePro4", names);

            // The dialog offers the label Message-PRO, and the reply is expected to map it back to
            // the provider name MessagePro4.
            var answer = Host.Choose("Message-PRO");
            reply = Host.Call(session, "select-provider", new { GARDELIX_USER_ID = "nobody", GARDELIX_CRYPTO_PROVIDERS = new[] { "CryptoPro_40", "MessagePro4" } });
            answer.Wait();
            Assert.Equal("MessagePro4", (string)reply["data"]["cryptoProvider"]);

            // A null answer ends in the refusal error even when only one provider is offered.
            answer = Host.Choose(null);
            reply = Host.Call(session, "select-provider", new { GARDELIX_USER_ID = "nobody", GARDELIX_CRYPTO_PROVIDERS = new[] { "CryptoPro_40" } });
            answer.Wait();
            Assert.Equal(Shared.STR_USER_REFUSED_TO_SELECT, Host.Error(reply));
        }

        [Fact]
        public void EnumerateKeysListsAStoredContainer()
        {
            CryptoContainer stored = new CryptoContainer(CryptoProviderType.CryptoPro_40, "ENUM01", 0)
            {
                UserId = "enum-user",
                UserName = "Тест Ф Л",
                Certificate = Convert.FromBase64String(Samples.Certificate)
            };
            // The container is persisted and then read back through EnumerateAll before
            // registration, so enumerate-keys lists the stored form, which is what the
            // Organization check at the end depends on.
            stored.Persist();
            CryptoRegistry.AddCryptoContainer(CryptoContainer.EnumerateAll().Single(c => c.Id == stored.Id));
            // A certificate that does not parse: the key is listed with its id and no dates.
            CryptoContainer broken = new CryptoContainer(CryptoProviderType.CryptoPro_40, "ENUM02", 0) { UserId = "enum-broken", UserName = "x", Certificate = new byte[] { 1, 2, 3 } };
            broken.Persist();
            CryptoRegistry.AddCryptoContainer(broken);

            JObject reply = Host.Call(Host.Open(), "enumerate-keys");
            // Only the broken entry is removed, right after the call, so the unparseable
            // certificate does not remain in the shared registry.
            CryptoRegistry.RemoveCryptoContainer(broken);
            JToken listed = reply["data"]["KEYS"].Single(k => (string)k["USER_ID"] == "enum-broken");
            Assert.Equal(broken.KeyId, (string)listed["keyId"]);
            // notAfter is present with a JSON null value rather than missing.
            Assert.Equal(JTokenType.Null, listed["notAfter"].Type);
            JToken key = reply["data"]["KEYS"].Single(k => (string)k["USER_ID"] == "enum-user");
            Assert.Equal("Тест Ф Л", (string)key["USER_NAME"]);
            Assert.Equal("Организация", (string)key["ORGANIZATION"]);
            Assert.Equal(Samples.CertificateId, (string)key["keyId"]);
            // The parsed date is converted to UTC before the comparison, so the result does not
            // depend on the DateTime kind that the JSON read produced.
            Assert.Equal(new DateTime(2020, 4, 29, 9, 52, 1, DateTimeKind.Utc), ((DateTime)key["notBefore"]).ToUniversalTime());
            Assert.Equal("Организация", CryptoContainer.EnumerateAll().Single(c => c.Id == stored.Id).Organization);
        }

        [Fact]
        public void ExchangeFolderWith1CIsChosenAndUsed()
        {
            BrowserSession session = Host.Open();
            var user = new { GARDELIX_USER_ID = "1c-user" };
            // Until a folder is set, PATH is null, and both reading and writing fail with the same
            // message.
            Assert.Null(Host.Call(session, "get-1c-path", user)["data"]["PATH"]);
            Assert.Equal("Не установлен каталог обмена с 1С", Host.Error(Host.Call(session, "read-1c-file", user)));
            Assert.Equal("Не установлен каталог обмена с 1С", Host.Error(Host.Call(session, "write-1c-file", new { user.GARDELIX_USER_ID, DATA = "AA==" })));

            // The false answer cancels the folder dialog, and set-1c-path reports the refusal.
            var folder = Host.Folder("Каталог для обмена с 1С", false);
            Assert.Equal("Пользователь отказался от выбора каталога", Host.Error(Host.Call(session, "set-1c-path", user)));
            folder.Wait();

            // The dialog opens at the folder chosen before, and the user takes it.
            string dir = Host.TempDir();
            // The folder is written under the current user's registry, in a value named by the
            // user id, and get-1c-path reads it back from there without any dialog.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\GARDELIX\1CExchange").SetValue("1c-user", dir);
            Assert.Equal(dir, (string)Host.Call(session, "get-1c-path", user)["data"]["PATH"]);
            folder = Host.Folder("Каталог для обмена с 1С");
            Assert.Equal(dir, (string)Host.Call(session, "set-1c-path", user)["data"]["PATH"]);
            folder.Wait();

            // DATA is base64; the decoded bytes land in kl_to_1c.txt inside the chosen folder.
            Host.NoError(Host.Call(session, "write-1c-file", new { user.GARDELIX_USER_ID, DATA = Convert.ToBase64String(new byte[] { 1, 2, 3 }) }));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(dir, "kl_to_1c.txt")));
            // While 1c_to_kl.txt does not exist, read-1c-file answers with an empty DATA string
            // rather than an error; once the file exists, DATA carries its UTF-8 bytes in base64.
            Assert.Equal("", (string)Host.Call(session, "read-1c-file", user)["data"]["DATA"]);
            File.WriteAllText(Path.Combine(dir, "1c_to_kl.txt"), "от 1С");
            Assert.Equal("от 1С", Encoding.UTF8.GetString(Convert.FromBase64String((string)Host.Call(session, "read-1c-file", user)["data"]["DATA"])));
        }

        [Fact]
        public void KeyConfigIsReadFromItsIniFile()
        {
            string file = Path.Combine(Host.TempDir(), "key.cfg");
            // An INI text with [info] and [key] sections; each property of KeyConfig is read from
            // one key.
            File.WriteAllText(file, "[info]\nuser_id=000042\nuser_name=Иванов Иван\n\n[key]\nid=ABCDEF\ntype=MessagePro4\nlocation=disk:\nserial=0A1B2C\nslot=0\n");
            KeyConfig config = new KeyConfig(file);
            Assert.Equal("000042", config.UserId);
            Assert.Equal("Иванов Иван", config.UserName);
            Assert.Equal("ABCDEF", config.KeyId);
            Assert.Equal("MessagePro4", config.KeyCryptoProviderType);
            Assert.Equal("disk:", config.KeyLocation);
            Assert.Equal("0A1B2C", config.KeySerial);
            Assert.Equal("0", config.KeySlot);
            // A missing file gives empty strings rather than an exception.
            Assert.Equal("", new KeyConfig(file + ".missing").UserId);
        }
    }
}
