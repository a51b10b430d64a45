using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DalneNor;
using Xunit;

namespace EvroVio.Tests
{
    // The one UI thread of the test run: Mono's WinForms sends every await continuation to the
    // thread that made the first control, so all windows of the tests live on this thread.
    public static class UiThread
    {
        private static readonly Control Invoker = Start();

        private static Control Start()
        {
            Control invoker = null;
            Exception failed = null;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                try
                {
                    invoker = new Control();
                    invoker.CreateControl();
                }
                catch (Exception ex) { failed = ex; }
                ready.Set();
                if (failed == null) Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            if (!ready.Wait(30000)) throw new TimeoutException("the UI thread did not start");
            if (failed != null) throw new InvalidOperationException("WinForms could not start", failed);
            return invoker;
        }

        public static T Run<T>(Func<T> f)
        {
            return (T)Invoker.Invoke(f);
        }

        public static void Run(Action a)
        {
            Invoker.Invoke(a);
        }

        // Clicks a control the way a user's click reaches its Click handlers; without waiting when
        // the click opens a modal window.
        public static void Click(Control c, bool wait = true)
        {
            Action click = () => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
            if (wait) Run(click);
            else Invoker.BeginInvoke(click);
        }
    }

    // Shows MainForm working in the given client folder (the program takes its folder from the
    // exe's location; here the test sets it before the window is shown) and waits for its start-up.
    public sealed class LauncherWindow : IDisposable
    {
        public readonly MainForm Form;

        public LauncherWindow(string clientDir)
        {
            Form = UiThread.Run(() =>
            {
                var f = new MainForm();
                Field("_baseDir").SetValue(f, clientDir);
                Field("_cfg").SetValue(f, LauncherConfig.Load(clientDir));
                f.Show();
                return f;
            });
            // The start-up work (status, then the patch check) has run once the process timer exists.
            WaitFor(() => Get<object>("_procTimer") != null && !Get<bool>("_isPatching"));
        }

        private static FieldInfo Field(string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public T Get<T>(string field)
        {
            return (T)Field(field).GetValue(Form);
        }

        public T Ui<T>(Func<T> f)
        {
            return UiThread.Run(f);
        }

        public void Ui(Action a)
        {
            UiThread.Run(a);
        }

        public string Log { get { return Ui(() => Get<TextBox>("_txtLog").Text); } }

        public void Click(Control c)
        {
            UiThread.Click(c);
        }

        // The first control, in the window's order, that shows this text.
        public Control Find(string text)
        {
            return Ui(() => Find(Form, text));
        }

        private static Control Find(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                Control hit = c.Text == text ? c : Find(c, text);
                if (hit != null) return hit;
            }
            return null;
        }

        public void Click(string field)
        {
            Click(Ui(() => Get<Control>(field)));
        }

        public void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Ui(condition))
            {
                Assert.True(DateTime.UtcNow < end, "timed out; log:\n" + Log);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Ui(() => { if (!Form.IsDisposed) Form.Close(); });
        }
    }
}
