/*
 * Starts GARDELIX.exe under mono as a separate process and talks to it as a browser does over
 * native messaging: each message is a 4-byte length in the machine's byte order, then that many
 * bytes of UTF-8 JSON. Send and Receive do this framing. Message fills in the fields of a session
 * message, including a requestId the reply echoes. The single test shows what the program answers
 * before any session is opened, and that it ends with exit code 0 when its standard input closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// The program started as a browser starts it: framed JSON in on standard input, framed
    /// replies out on standard output.
    /// </summary>
    public class HostProcessTests
    {
        private static void Send(Stream input, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // BitConverter writes the length in the machine's byte order, which is the order the
            // framing uses.
            input.Write(BitConverter.GetBytes(body.Length), 0, 4);
            input.Write(body, 0, body.Length);
            input.Flush();
        }

        private static JObject Receive(Stream output)
        {
            byte[] length = new byte[4];
            // Read may return fewer bytes than asked, so the loop repeats until all 4 length bytes
            // are in.
            for (int n = 0; n < 4; n += output.Read(length, n, 4 - n)) { }
            byte[] body = new byte[BitConverter.ToInt32(length, 0)];
            // The body is read the same way, until its full length has arrived.
            for (int n = 0; n < body.Length; n += output.Read(body, n, body.Length - n)) { }
            return JObject.Parse(Encoding.UTF8.GetString(body));
        }

        private static JObject Message(string method, object data = null)
        {
            JObject message = new JObject { { "methodName", method }, { "sessionId", "s1" }, { "hostUri", "http://127.0.0.1:1/" }, { "requestId", "r-" + method } };
            if (data != null)
            {
                message.Add("data", JObject.FromObject(data));
            }
            return message;
        }

        [Fact]
        public void HostAnswersFramedMessagesAndEndsWithItsInput()
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "GARDELIX.exe")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process host = Process.Start(psi))
            {
                Stream input = host.StandardInput.BaseStream;
                Stream output = host.StandardOutput.BaseStream;

                Send(input, Message("get-info").ToString());
                JObject reply = Receive(output);
                // Before any session is open, get-info is refused with SESSION_NOT_OPENED, and the
                // reply carries the requestId of the message.
                Assert.Equal("SESSION_NOT_OPENED", (string)reply["data"]["code"]);
                Assert.Equal("r-get-info", (string)reply["requestId"]);

                Send(input, Message("pre-open-session").ToString());
                reply = Receive(output);
                // pre-open-session works without a session and gives a GUID token and the
                // program's version.
                string token = (string)reply["data"]["token"];
                Assert.True(Guid.TryParse(token, out _));
                Assert.Equal(Shared.Version, (string)reply["data"]["version"]);

                // A well-formed signature made with a key that is not one of the program's.
                string signedData = new JObject { { "token", token }, { "isccdef", "e30=" } }.ToString();
                EllipticCurve.Signature signature = EllipticCurve.Ecdsa.sign(signedData, new EllipticCurve.PrivateKey());
                string b64 = Convert.ToBase64String(signature.toDer());
                foreach (string method in new[] { "open-session", "update-ca", "update-crl" })
                {
                    Send(input, Message(method, new { signedData, signature = b64 }).ToString());
                    reply = Receive(output);
                    Assert.True((bool)reply["hasError"], reply.ToString());
                    // Each method refuses the signature with its own message: one for
                    // open-session, one shared by update-ca and update-crl.
                    Assert.Equal(method == "open-session" ? "Ошибка установления сессии" : "Ошибка обновления ключей УЦ", (string)reply["data"]["message"]);
                }
                Send(input, Message("get-info").ToString());
                // The refusals opened no session: get-info is still refused.
                Assert.Equal("SESSION_NOT_OPENED", (string)Receive(output)["data"]["code"]);
                Send(input, Message("exit").ToString());
                // exit without a session is refused too, and the process keeps answering.
                Assert.Equal("SESSION_NOT_OPENED", (string)Receive(output)["data"]["code"]);

                Send(input, "{\"methodName\":\"get-info\"}");
                // A message without sessionId gets a top-level error field naming the null
                // sessionId.
                Assert.Contains("sessionId is null", (string)Receive(output)["error"]);

                input.Close();
                // Closing standard input ends the process within 30 seconds with exit code 0.
                Assert.True(host.WaitForExit(30000));
                Assert.Equal(0, host.ExitCode);
            }
        }
    }
}
