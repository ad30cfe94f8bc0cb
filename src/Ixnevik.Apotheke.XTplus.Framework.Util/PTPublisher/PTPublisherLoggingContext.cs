/*
 * Passes the publisher's info and error messages on to two delegates supplied by the caller; each
 * Log method just invokes its matching delegate.
 */
using System;

namespace Ixnevik.Apotheke.XTplus.Framework.Util.PTPublisher
{
    /// <summary>
    /// Leitet die Log-Ausgaben des PTPublishers an den Aufrufer (Bootstrapper) weiter.
    /// </summary>
    public class PTPublisherLoggingContext
    {
        private readonly Action<string> _logInfo;
        private readonly Action<string, Exception> _logError;

        /// <summary>
        /// The delegates are stored unchecked, so a null delegate only fails when its Log method is
        /// called.
        /// </summary>
        public PTPublisherLoggingContext(Action<string> logInfo, Action<string, Exception> logError)
        {
            _logInfo = logInfo;
            _logError = logError;
        }

        public void LogInfo(string message)
        {
            _logInfo(message);
        }

        public void LogError(string message, Exception exception)
        {
            _logError(message, exception);
        }
    }
}
