/*
 * Runs the splash screen through two start/stop cycles. In the first, Stop may come before the
 * window has a handle; the second uses a fully created form whose title is checked after Product
 * is set. GetWindow returning null after Stop shows the window is gone.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Ixnevik.Apotheke.XTplus.Framework.Util.PTPublisher;
using Xunit;

namespace Ixnevik.Apotheke.XTplus.Framework.Util.Tests
{
    /// <summary>
    /// Braucht ein Display (xvfb-run -a).
    /// </summary>
    public class PTPublishSplashScreenDlgTests
    {
        [Fact]
        public void StartShowsProductAndStopCloses()
        {
            PTPublishSplashScreenDlg.Start(new byte[0]);
            // Waits at most 10 seconds for a window object to exist, then stops at once to cover
            // an early stop.
            for (var sw = Stopwatch.StartNew(); PTPublishSplashScreenDlg.GetWindow() == null && sw.Elapsed < TimeSpan.FromSeconds(10);)
                Thread.Yield();
            PTPublishSplashScreenDlg.Stop(); //das Fenster hat noch kein Handle
            Assert.Null(PTPublishSplashScreenDlg.GetWindow());

            PTPublishSplashScreenDlg.Start(new byte[0]);
            Form form = null;
            for (var i = 0; i < 100 && !(form?.IsHandleCreated ?? false); i++)
            {
                Thread.Sleep(100);
                form = PTPublishSplashScreenDlg.GetWindow() as Form;
            }
            Assert.NotNull(form);

            PTPublishSplashScreenDlg.Product = "Demo App";
            Thread.Sleep(1000); //der Timer aktualisiert alle 250 ms
            // The title is read through Invoke because the form runs on the splash screen's own UI
            // thread.
            Assert.Equal("Demo App", (string)form.Invoke((Func<string>)(() => form.Text)));

            PTPublishSplashScreenDlg.Stop();
            Assert.Null(PTPublishSplashScreenDlg.GetWindow());
        }
    }
}
