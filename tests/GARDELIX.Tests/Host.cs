/*
 * Starts the program once per test process in its static constructor and gives tests the means to
 * drive it. Open makes a session. Call builds a message with methodName, sessionId, hostUri and
 * optional data, and gets the reply from processMessage on the calling thread. Answer, Password,
 * Passwords, Choose and Preview find a visible dialog from a background task and act on it through
 * the UI thread. Because Call blocks until the method ends, such a task must be started before the
 * call and awaited after it. Folder and Run drive external programs for the folder chooser window,
 * which is outside this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Runs the program in this process as Main sets it up (the UI thread with its hidden form,
    /// then NativeMessagingHost with its TokenManager), without Main's standard input loop.
    /// Sessions are opened behind open-session with BrowserSession.OpenSession.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// Runs once, before a test first uses Host, so every test shares one UI thread and one
        /// NativeMessagingHost.
        /// </summary>
        static Host()
        {
            // ready is set from the form's Load event, so the constructor goes on only once the UI
            // thread's message loop is running and the form exists.
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                Thread.CurrentThread.Name = "UI";
                Application.EnableVisualStyles();
                BackForm form = new BackForm();
                // The form is written into the private static field of NativeMessagingHost by
                // reflection, before the host is built.
                typeof(NativeMessagingHost).GetField("form", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, form);
                form.Load += (s, e) => ready.Set();
                Application.Run(form);
            });
            // WinForms needs an STA thread. As a background thread it does not keep the test
            // process alive at the end.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();
            // The NativeMessagingHost constructor runs on its own thread and is joined, so it has
            // finished before any test goes on.
            Thread main = new Thread(() => new NativeMessagingHost());
            main.Start();
            main.Join();
        }

        public static BrowserSession Open(string id = null)
        {
            // The id defaults to a new GUID, and hostUri names port 1 on the loopback address.
            BrowserSession session = new BrowserSession(id ?? Guid.NewGuid().ToString()) { hostUri = "http://127.0.0.1:1/" };
            session.GenerateNewSessionToken();
            // The session token is generated first, then OpenSession opens the session with a null
            // argument.
            session.OpenSession(null);
            return session;
        }

        public static JObject Call(BrowserSession session, string method, object data = null)
        {
            JObject message = new JObject { { "methodName", method }, { "sessionId", session.id }, { "hostUri", session.hostUri } };
            if (data != null)
            {
                message.Add("data", JObject.FromObject(data));
            }
            return session.processMessage(message);
        }

        public static void OnUI(Action action)
        {
            NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(action));
        }

        /// <summary>
        /// Waits for an open form of type T and runs the action on it on the UI thread.
        /// </summary>
        public static Task Answer<T>(Action<T> action) where T : Form
        {
            return Task.Factory.StartNew(() =>
            {
                // 300 polls of 100 ms each, so the wait lasts about 30 seconds before
                // TimeoutException.
                for (int i = 0; i < 300; i++)
                {
                    T form = null;
                    // OpenForms is read on the UI thread, and only a visible form of type T
                    // counts.
                    OnUI(() => form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));
                    if (form != null)
                    {
                        // A short pause after the form is found, before it is acted on.
                        Thread.Sleep(100);
                        OnUI(() => action(form));
                        return;
                    }
                    Thread.Sleep(100);
                }
                throw new TimeoutException("Нет окна " + typeof(T).Name);
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Types the password into each box of the password form, as key presses, and presses OK;
        /// a null password presses Cancel.
        /// </summary>
        public static Task Password(string password)
        {
            return Answer<Forms.PasswordForm>(form =>
            {
                if (password == null)
                {
                    ((Button)form.CancelButton).PerformClick();
                    return;
                }
                // OnKeyPress is invoked by reflection so that each character goes through the
                // box's own key handling, the same as typing. Every TextBox gets the same text, so
                // both boxes of a new-password form are filled.
                MethodInfo keyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (TextBox box in form.Controls.OfType<TextBox>())
                {
                    foreach (char c in password)
                    {
                        keyPress.Invoke(box, new object[] { new KeyPressEventArgs(c) });
                    }
                }
                ((Button)form.AcceptButton).PerformClick();
            });
        }

        /// <summary>
        /// Answers successive password dialogs in order.
        /// </summary>
        public static Task Passwords(params string[] passwords)
        {
            return Task.Factory.StartNew(() =>
            {
                foreach (string password in passwords)
                {
                    // Each dialog is waited for in turn, with a pause before the next one is
                    // looked for.
                    Password(password).Wait();
                    Thread.Sleep(300);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Picks the item of the choice form whose text contains the given text; null cancels.
        /// </summary>
        public static Task Choose(string item)
        {
            return Answer<Forms.ChoiceForm>(form =>
            {
                if (item == null)
                {
                    ((Button)form.CancelButton).PerformClick();
                    return;
                }
                ListBox list = form.Controls.OfType<ListBox>().First();
                // The first item whose ToString contains the given text is selected.
                list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(o => o.ToString().Contains(item));
                ((Button)form.AcceptButton).PerformClick();
            });
        }

        public static Task Preview(bool sign)
        {
            return Answer<Forms.PreviewForm>(form => ((Button)(sign ? form.AcceptButton : form.CancelButton)).PerformClick());
        }

        public static void NoError(JObject reply)
        {
            // Success means the reply has no hasError key at all.
            Assert.True(reply["hasError"] == null, reply.ToString());
        }

        public static string Error(JObject reply)
        {
            // An error reply must carry hasError true. Its data.message is returned, and Code also
            // returns data.code.
            Assert.True((bool?)reply["hasError"] == true, reply.ToString());
            return (string)reply["data"]["message"];
        }

        public static string Code(JObject reply)
        {
            Error(reply);
            return (string)reply["data"]["code"];
        }

        public static string TempDir()
        {
            // A new, empty folder under the temporary path, with a unique name from a GUID.
            string dir = Path.Combine(Path.GetTempPath(), "gardelix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Answers the folder chooser window of the shell32 stand-in (zenity) as a user does:
        /// Return takes the folder it opened at, Escape cancels.
        /// </summary>
        public static Task Folder(string title, bool accept = true)
        {
            // The title is anchored with ^ and $, so the xdotool name search matches only that
            // exact window name.
            string search = "search --onlyvisible --name \"^" + title + "$\"";
            return Task.Factory.StartNew(() =>
            {
                // "search --sync" waits until the window appears, and timeout stops that wait
                // after 60 seconds.
                Run("timeout", "60 xdotool " + search.Replace("search", "search --sync"));
                // For up to 10 rounds a second apart, the window is focused and sent the key while
                // it is still found.
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(1000);
                    // When no window matches, the search fails and Run with check false gives
                    // null, which ends the loop.
                    string window = Run("xdotool", search, check: false)?.Split('\n')[0];
                    if (window == null)
                    {
                        return;
                    }
                    Run("xdotool", "windowfocus --sync " + window, check: false);
                    Thread.Sleep(500);
                    Run("xdotool", accept ? "key Return" : "key Escape", check: false);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Runs a program and returns its output; with check false a failed run gives null.
        /// </summary>
        public static string Run(string file, string args, string stdin = null, bool check = true)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = stdin != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                if (stdin != null)
                {
                    p.StandardInput.Write(stdin);
                    p.StandardInput.Close();
                }
                // Standard output and then standard error are read to the end before WaitForExit.
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // With check true, a non-zero exit code fails the test, and the message shows the
                // command with its error and output.
                Assert.True(p.ExitCode == 0 || !check, file + " " + args + ": " + error + output);
                return p.ExitCode == 0 ? output : null;
            }
        }
    }
}
