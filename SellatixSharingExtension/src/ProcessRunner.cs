using Sellatix.SharingExtension;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProcessRunner
{
    /// <summary>
    /// Starts SharingRunner.exe, from the service's own folder, for each request of the web client.
    /// </summary>
    public class ProcessRunner
    {
        private static readonly string SHARING_RUNNER_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SharingRunner.exe");

        public int RunGetMonitors()
        {
            return RunSharingRunner("getMonitors");
        }

        public int RunAskDesktopSharingAuthorization(string clientId, string language, string desktopId, string desktopName)
        {
            return RunSharingRunner("askDesktopSharingAuthorization", clientId, language, desktopId, desktopName);
        }

        public int RunStartSharing(string clientId, string language, string mediaUrl, string desktopId, string desktopName)
        {
            return RunSharingRunner("startDesktopSharing", clientId, language, mediaUrl, desktopId, desktopName);
        }

        public bool IsInMultipleSessionMode()
        {
            return UserSessions.ActiveSessionCount > 1;
        }

        public bool IsActiveUserSessionARemote()
        {
            return UserSessions.IsActiveSessionRemote;
        }

        /// <summary>
        /// Returns the started process's id, or 0 when it could not start.
        /// </summary>
        private int RunSharingRunner(params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(SHARING_RUNNER_PATH, string.Join(" ", arguments.Select(QuoteArgument)));
            startInfo.UseShellExecute = false;
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    Logger.Info(nameof(ProcessRunner), "Started SharingRunner " + arguments[0] + " : " + process.Id);
                    return process.Id;
                }
            }
            catch (Exception e)
            {
                Logger.Error(nameof(ProcessRunner), "ERROR when starting SharingRunner " + arguments[0] + " : " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Makes one command-line argument of a value, also when it holds spaces or quotes or is empty.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
            return "\"" + Regex.Replace(escaped, @"(\\+)$", @"$1$1") + "\"";
        }
    }
}
