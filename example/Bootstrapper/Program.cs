/*
 * Launches an already installed version of an app, or installs it for the first time behind a
 * splash screen. The command-line arguments become an IxosBootstrapperParameter, which is resolved
 * to a publish location. That location's AppID and AppInstance are used to look for an installed
 * version, and the install path runs only if none was started. Any exception ends with a message
 * on standard error and exit code 1.
 */
using System;
using System.Linq;
using Ixnevik.Apotheke.XTplus.Framework.Util.PTPublisher;

namespace Bootstrapper
{
    /// <summary>
    /// Beispiel-Bootstrapper: startet die installierte App oder installiert sie (mit Splash-Screen) und startet sie dann.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Without an AppID there is nothing to resolve, so the usage text is printed and 1 is
            // returned.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Bootstrapper.exe <AppID> [<updateUrl> ...] [--location <publishLocationUrl>]");
                return 1;
            }
            // Info messages go to standard output; errors go to standard error with the exception
            // message appended, and e?.Message tolerates a null exception.
            var logger = new PTPublisherLoggingContext(Console.WriteLine, (message, e) => Console.Error.WriteLine(message + ": " + e?.Message));
            try
            {
                // Every argument after the AppID starts out as an update URL; e.g. args A u1
                // --location L u2 give [u1, --location, L, u2], index 1, location L and finally
                // [u1, u2].
                var updateUrls = args.Skip(1).ToList();
                var locationIndex = updateUrls.IndexOf("--location");
                var parameter = new IxosBootstrapperParameter { AppID = args[0] };
                if (locationIndex >= 0)
                {
                    // If --location is the last argument, index + 1 is out of range and the
                    // exception lands in the catch below with exit code 1.
                    parameter.DynamicPublishLocationUrl = updateUrls[locationIndex + 1];
                    updateUrls.RemoveRange(locationIndex, 2);
                }
                parameter.StaticUpdateUrls = updateUrls.ToArray();

                var location = PTPublishManager.CreatePTPublishLocation(parameter, logger);
                // When an installed version was started, the bootstrapper returns 0 at once and
                // skips both the splash screen and the install.
                if (PTPublishManager.StartNewestVersionIfInstalled(location.AppID, location.AppInstance, logger))
                {
                    return 0;
                }
                PTPublishSplashScreenDlg.Start(new byte[0]);
                try
                {
                    // The progress callback ignores the percentage and shows only the state text;
                    // the descriptor callback puts product name and version on the splash screen.
                    PTPublishManager.DownloadAndInstallInitially(location, logger,
                        (progress, state) => PTPublishSplashScreenDlg.Status = state,
                        descriptor =>
                        {
                            PTPublishSplashScreenDlg.Product = descriptor.ProductName;
                            PTPublishSplashScreenDlg.Version = descriptor.Version;
                        });
                }
                finally
                {
                    // Stop runs in finally so the splash window is closed even when the install
                    // throws; the exception still reaches the outer catch.
                    PTPublishSplashScreenDlg.Stop();
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Fehler: " + e.Message);
                return 1;
            }
        }
    }
}
