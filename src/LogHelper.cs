/*
 * Writes non-null messages at Info level through a log4net logger named for LogHelper, and drops
 * them whenever Info is disabled.
 */
namespace sydenor.printhub.notify
{
    using System;
    using System.Windows.Forms;

    public static class LogHelper
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(LogHelper));
        public static void WriteLog(String msg)
        {
            if (msg != null && log.IsInfoEnabled)
            {
                log.Info(msg);
            }
        }
    }
}
