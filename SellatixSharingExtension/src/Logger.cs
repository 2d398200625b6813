/*
 * Static wrapper over a log4net logger that prefixes every message with a bracketed tag. The
 * static constructor gets the named logger and loads its XML configuration before any method can
 * run. Only the two-argument Error also writes to the Windows event log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using log4net;
using System.IO;
using log4net.Config;

namespace Sellatix.SharingExtension
{
    public class Logger
    {
        private static readonly ILog log;

        static Logger()
        {
            log = LogManager.GetLogger("SharingExtension");
            // Built under the machine-wide common application data folder, so the file is shared
            // by all users.
            String configPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                "\\Example Vendor\\SELLATIX DesktopSharing\\sharingservicelogconfig.xml";
            XmlConfigurator.Configure(new FileInfo(configPath));
        }

        public static void Info(String tag, String message)
        {
            log.Info("[" + tag + "] " + message);
        }

        public static void Debug(String tag, String message)
        {
            log.Debug("[" + tag + "] " + message);
        }

        public static void Warn(string tag, String message)
        {
            log.Warn("[" + tag + "] " + message);
        }

        public static void Error(String tag, String message)
        {
            log.Error("[" + tag + "] " + message);
            // The logger's name is passed as the event log source.
            EventLog.WriteEntry(log.Logger.Name, "[" + tag + "] " + message);
        }

        public static void Error(String tag, String message, Exception exception)
        {
            log.Error("[" + tag + "] " + message, exception);
        }

        public static void Error(String tag, String message, int lastErrorCode)
        {
            // Win32Exception looks up the system's message text for the code.
            string lastErrorMessage = new Win32Exception(lastErrorCode).Message;
            log.Error("[" + tag + "] " + message + " : " + lastErrorMessage);
        }
    }
}
