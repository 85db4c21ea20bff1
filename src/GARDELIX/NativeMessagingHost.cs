/*
 * Runs a native messaging host that reads requests from standard input and writes replies to
 * standard output, each framed as a four-byte little-endian length followed by UTF-8 JSON. Main
 * keeps a hidden form running on the STA UI thread and does all message handling on a second
 * thread, and code there can run work on the UI thread through InvokeOnUIThread. Each request must
 * carry sessionId and hostUri, and is passed to a BrowserSession chosen by session id, created on
 * first use and kept for the life of the process. The loop ends on an unreadable message, a
 * negative length or an "exit" reply, then stops the token manager and exits the process.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Numerics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using GARDELIX.Passwords;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GARDELIX.Tokens;
using GARDELIX.Data;

namespace GARDELIX
{
    class BackForm : Form
    {
        public BackForm()
        {
            // Invisible, zero-sized and kept off the taskbar, so the form only serves as a
            // UI-thread target for Invoke.
            Opacity = 0;
            ClientSize = new System.Drawing.Size(0, 0);
            ShowInTaskbar = false;
            Activated += BackForm_Activated;
        }
        public void BackForm_Activated(object sender, EventArgs e)
        {
            // Hides itself each time it is activated so it never stays on screen.
            this.Hide();
        }
    }

    [ComVisible(false)]
    public class NativeMessagingHost
    {
        static BackForm form;
        [STAThread]
        public static void Main(string[] args)
        {
            Thread.CurrentThread.Name = "UI";
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(true);

            form = new BackForm();
            (new Thread(new ThreadStart(ThreadStart))).Start();
            Application.Run(form);
        }

        public static void InvokeOnUIThread(Delegate d) => form.Invoke(d);
        public static TokenManager tokenManager { get; private set; }

        static void ThreadStart()
        {
            (new NativeMessagingHost()).Run();
        }

        Dictionary<string, BrowserSession> sessions;

        public NativeMessagingHost()
        {
            // Names the worker thread, since the constructor runs inside ThreadStart and not on
            // the UI thread.
            Thread.CurrentThread.Name = "Main";

            // The token manager is static, so every caller shares this one instance.
            tokenManager = new TokenManager(null);
            sessions = new Dictionary<string, BrowserSession>();
            (new SelfTests()).DoTests();
        }
        public void Run()
        {
            JObject message;
            while ((message = Read()) != null)
            {
                try
                {
                    var result = ProcessMessage(message);
                    Write(result);
                    // A reply whose "data" is the string "exit" ends the loop right after it is
                    // written, through the same shutdown steps as the end of input.
                    if (result != null && result.TryGetValue("data", out JToken cmd) && cmd is JValue && "exit".Equals(((JValue)cmd).Value<string>()))
                        break;
                }
                catch (Exception ex)
                {
                    // A failure while handling one message becomes an {"error": text} reply, and
                    // the loop goes on to the next message.
                    JObject error = new JObject();
                    error.Add(new JProperty("error", ex.ToString()));
                    Write(error);
                }
            }
            // The process is exited even though Application.Exit has only been queued on the UI
            // thread.
            tokenManager.Stop();
            InvokeOnUIThread(new MethodInvoker(() => { Application.Exit(); }));
            System.Environment.Exit(0);
        }
        public JObject ProcessMessage(JObject data)
        {

            JToken sessionId = data["sessionId"];
            if (sessionId == null)
                throw new Exception("sessionId is null");
            JToken hostUri = data["hostUri"];
            if (hostUri == null)
                throw new Exception("hostUri is null");

            string sid = sessionId.Value<string>();
            string host = hostUri.Value<string>();

            BrowserSession session;
            // The hostUri of the first message for a session stays with it; later messages with
            // another hostUri do not change it.
            if (!sessions.TryGetValue(sid, out session))
            {
                session = new BrowserSession(sid);
                session.hostUri = host;
                sessions.Add(sid, session);
            }
            return session.processMessage(data);
        }

        public static JObject Read()
        {
            var input = Console.OpenStandardInput();
            Byte[] bytes = new Byte[4];
            // The header may come in more than one read.
            int headerRead = 0, count;
            // Stops early if the stream ends, leaving the rest of the header as zeros.
            while (headerRead < 4 && (count = input.Read(bytes, headerRead, 4 - headerRead)) > 0)
                headerRead += count;
            // BitConverter uses the machine's byte order, which on Windows is little-endian and
            // matches Write.
            int length = BitConverter.ToInt32(bytes, 0);
            if (length < 0)
                return null;

            BinaryReader reader;
            using (reader = new BinaryReader(input))
            using (var buffer = new MemoryStream())
            {
                var chunk = new Byte[4096];
                int remaining = length;
                while (remaining > 0)
                {
                    // Reads at most 4096 bytes per call, so a 10000-byte message takes reads of
                    // 4096, 4096 and 1808.
                    int read = reader.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    // A stream that ends early leaves a short message, which then usually fails to
                    // parse.
                    if (read <= 0)
                        break;
                    buffer.Write(chunk, 0, read);
                    remaining -= read;
                }
                bytes = buffer.ToArray();
            }
            try
            {
                string message = Encoding.UTF8.GetString(bytes);

                return (JObject)JsonConvert.DeserializeObject(message);
            }
            catch (Exception)
            {
                // Valid JSON that is not an object also lands here, since the cast throws.
                return null;
            }
        }


        public static void Write(JObject data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));
            var stdout = Console.OpenStandardOutput();
            // The length is written low byte first, so a 300-byte reply gets the header 0x2C,
            // 0x01, 0x00, 0x00.
            stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
            // Flushing sends the whole frame at once, so the reader is not left waiting for
            // buffered bytes.
            stdout.Flush();
        }

    }


}
