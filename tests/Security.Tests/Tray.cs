using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Styx.Token.UserManager;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("Security.Tests.ByName", "Security.Tests")]

namespace Security.Tests
{
    /// <summary>
    /// TorraVio's tests share one running program, so they run in the order of their names.
    /// </summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// TorraVio started as its start script does: a SoftHSM2 token (user PIN 1234, an AFRL object)
    /// behind the hot-plug token stand-in, linked as \eTPKCS11.dll in the working folder, and the
    /// first login answered with the default PIN.
    /// </summary>
    public class Tray : IDisposable
    {
        public const string Pin = "1234";
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "torravio-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Flag = Path.Combine(Dir, "token-present");
        public static readonly string Log = Path.GetTempPath() + "TorraVio.log";
        public Main Program { get; private set; }
        public Control Ui { get; private set; }
        public readonly Thread UiThread;

        public Tray()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "tokens"));
            string conf = Path.Combine(Dir, "softhsm2.conf");
            File.WriteAllText(conf, "directories.tokendir = " + Path.Combine(Dir, "tokens") + "\nobjectstore.backend = file\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
            Environment.SetEnvironmentVariable("STYX_TOKEN_FLAG", Flag);
            Environment.SetEnvironmentVariable("STYXEXT_PIN_DIR", Path.Combine(Dir, "pins"));
            Run("softhsm2-util", "--init-token --free --label TorraVio --pin " + Pin + " --so-pin 12345678");
            File.WriteAllBytes(Path.Combine(Dir, "afrl.bin"), Enumerable.Repeat((byte)0x5A, 64).ToArray());
            Run("pkcs11-tool", "--module /usr/lib/softhsm/libsofthsm2.so --login --pin " + Pin + " --write-object " +
                Path.Combine(Dir, "afrl.bin") + " --type data --label AFRL --private");
            File.WriteAllText(Flag, "");
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Run("ln", "-sf hotplug-pkcs11.so '" + Path.Combine(bin, "\\eTPKCS11.dll") + "'");
            Environment.CurrentDirectory = bin;

            // As Program.Main does, on a thread of its own that is the first to use WinForms (Mono
            // posts Application.Exit's quit to that thread).
            System.Threading.Tasks.Task login = null, advice = null;
            var started = new ManualResetEvent(false);
            UiThread = new Thread(() =>
            {
                Ui = new Control();
                Ui.CreateControl();
                login = Answer<LoginForm>(f => { f.tbPassword.Text = Pin; f.DialogResult = DialogResult.OK; });
                advice = AnswerMessage(DialogResult.OK);
                Program = new Main();
                started.Set();
                // Mono's X11 driver can go through this thread's timers while a module thread's
                // dialog starts or stops one of them, and then throws "Collection was modified"
                // out of the loop: the loop is started again.
                for (bool running = true; running;)
                {
                    try { Application.Run(Program); running = false; }
                    catch (InvalidOperationException) { }
                }
            });
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.IsBackground = true;
            UiThread.Start();
            Assert.True(started.WaitOne(TimeSpan.FromMinutes(1)));
            login.Wait();
            advice.Wait();
        }

        /// <summary>
        /// Main's refreshMenuItems, run on the program's thread.
        /// </summary>
        public void Refresh()
        {
            Ui.Invoke(new Action(() => Call("refreshMenuItems")));
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        private static void Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(file + " " + arguments + ": " + output);
            }
        }

        private static readonly HashSet<Form> answered = new HashSet<Form>();

        /// <summary>
        /// The first open form of type T that no one has answered yet, once one is shown (a minute
        /// at most).
        /// </summary>
        public static T WaitForm<T>(Func<T, bool> match = null) where T : Form
        {
            for (int i = 0; i < 1200; i++)
            {
                try
                {
                    lock (answered)
                    {
                        T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.IsHandleCreated &&
                            !answered.Contains(f) && (match == null || match(f)));
                        if (form != null)
                        {
                            answered.Add(form);
                            return form;
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException(typeof(T).Name + " was not shown");
        }

        /// <summary>
        /// Acts on the next form of type T on its own thread, as a user would.
        /// </summary>
        public static System.Threading.Tasks.Task Answer<T>(Action<T> act) where T : Form
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                T form = WaitForm<T>();
                Thread.Sleep(100);
                form.Invoke(new Action(() => act(form)));
            });
        }

        /// <summary>
        /// Answers the next message box and hands back its text.
        /// </summary>
        public static System.Threading.Tasks.Task<string> AnswerMessage(DialogResult answer)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                Form box = WaitForm<Form>(f => f.GetType().Name == "MessageBoxForm");
                Thread.Sleep(100);
                string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                box.Invoke(new Action(() => box.DialogResult = answer));
                return text;
            });
        }

        public static object Field(string name)
        {
            return typeof(Main).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        internal static SlotDataList Slots
        {
            get { return (SlotDataList)Field("m_slotDataList"); }
        }

        public static NotifyIcon TrayIcon
        {
            get { return (NotifyIcon)Field("m_tray"); }
        }

        public void Call(string method, params object[] arguments)
        {
            typeof(Main).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(Program, arguments);
        }

        /// <summary>
        /// The log as it stands; read letting Main go on writing it (under Mono a reader that
        /// shares reading only makes a writer's open fail, and Main drops that line).
        /// </summary>
        public static string LogText()
        {
            using (var stream = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Waits until the log holds text after the given length (a minute at most).
        /// </summary>
        public static void WaitLog(int from, string text)
        {
            for (int i = 0; i < 1200; i++)
            {
                string log = LogText();
                if (log.Length > from && log.IndexOf(text, from, StringComparison.Ordinal) >= 0)
                    return;
                Thread.Sleep(50);
            }
            throw new TimeoutException("the log never said: " + text);
        }

        public static bool SameIcon(Icon a, Icon b)
        {
            var x = new MemoryStream();
            var y = new MemoryStream();
            a.Save(x);
            b.Save(y);
            return x.ToArray().SequenceEqual(y.ToArray());
        }

        public static bool SameImage(Image a, Image b)
        {
            return ((Bitmap)a).GetPixel(0, 0) == ((Bitmap)b).GetPixel(0, 0);
        }

        public static List<string> MenuTexts()
        {
            return TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "-" : i.Text).ToList();
        }
    }
}
