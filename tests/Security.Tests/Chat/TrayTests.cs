using System;
using System.Threading;
using System.Windows.Forms;

using Applications.Chat.App;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// The tray program's own windows: the Status form as the host writes to it, and the window search
    /// that View uses before it launches a browser.
    /// </summary>
    public class TrayTests
    {
        /// <summary>
        /// Runs <paramref name="test"/> with a StatusForm created on its own UI thread (as the application
        /// context creates it), the test itself standing for the host's pool thread.
        /// </summary>
        private static void WithStatusForm(Action<StatusForm> test)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // Windows Forms under Mono needs an X display: .ci/run runs the tests under xvfb-run.
                Console.WriteLine("SKIPPED: StatusForm test needs DISPLAY (run under xvfb-run -a).");
                return;
            }

            StatusForm form = null;
            ApplicationContext context = null;
            Exception uierror = null;
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                try
                {
                    form = new StatusForm();
                    context = new ApplicationContext();
                }
                catch (Exception x)
                {
                    uierror = x;
                }
                ready.Set();
                if (form != null) Application.Run(context);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.Wait();
            Assert.Null(uierror);
            try
            {
                test(form);
            }
            finally
            {
                form.Invoke(new Action(() =>
                {
                    context.ExitThread();
                    form.Dispose();
                }));
                ui.Join(5000);
            }
        }

        private static T OnUI<T>(Control control, Func<T> f) => (T)control.Invoke(f);

        [Fact]
        public void StatusShowsTheTextsTheHostWritesFromItsThread()
        {
            WithStatusForm(form =>
            {
                form.appVersion.Text = "1.2.3.4";
                form.appurl.Text = "http://127.0.0.1:11901/";
                form.browserName.Text = "chromium";

                // Invoke runs after the marshalled writes, which were queued first.
                Assert.Equal("1.2.3.4", OnUI(form, () => form.appVersion.Text));
                Assert.Equal("http://127.0.0.1:11901/", OnUI(form, () => form.appurl.Text));
                Assert.Equal("chromium", OnUI(form, () => form.browserName.Text));
            });
        }

        [Fact]
        public void ClosingStatusHidesItSoItCanBeShownAgain()
        {
            WithStatusForm(form =>
            {
                OnUI(form, () => { form.Show(); return 0; });
                Assert.True(OnUI(form, () => form.Visible));

                OnUI(form, () => { form.Close(); return 0; });
                Assert.False(OnUI(form, () => form.Visible));
                Assert.False(form.IsDisposed);

                // The tray's second "Status" click.
                OnUI(form, () => { form.Show(); return 0; });
                Assert.True(OnUI(form, () => form.Visible));
            });
        }

        [Fact]
        public void ActivateWindowIsFalseForATitleNoWindowHas()
        {
            Assert.False(WindowEnumerator.ActivateWindow("SyroTix no such window " + Guid.NewGuid()));
        }
    }
}
