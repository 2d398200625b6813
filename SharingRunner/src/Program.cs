/*
 * Runs exactly one command from the command line against a SharingRunner: list monitors, ask the
 * user to allow desktop sharing, or start a sharing session. No arguments and unknown commands are
 * both reported back as the same error. The start and the end of the run are logged with the
 * process id, and a sharing session keeps the process alive until that session ends.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Windows.Forms;

namespace SharingRunner
{

    internal static class Program
    {
        /// <summary>
        /// The process id is appended so that log lines from separate runner processes carry
        /// different tags.
        /// </summary>
        public static readonly string LOGTAG = "SharningRunner" + Process.GetCurrentProcess().Id;

        /// <summary>
        /// Windows Forms dialogs and the tray icon used by the commands need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Sellatix.SharingExtension.Logger.Info(LOGTAG, ">>>>>>>>>> Process Start " + Process.GetCurrentProcess().Id);
            var sharingRunner = new SharingRunner();

            if (args.Length < 1)
            {
                Console.WriteLine("Are you missing some arguments ?");
                Sellatix.SharingExtension.Logger.Error(LOGTAG, "No arguments in command line");
                // "-1" is the requester id used when no real requester is known.
                sharingRunner.SendError("-1", "ERROR_BAD_ARG_IN_SHARING_RUNNER");
                return;
            }

            var command = args[0];

            if (command.Equals("getMonitors"))
            {
                Sellatix.SharingExtension.Logger.Debug(LOGTAG, "CMD getMonitors");
                sharingRunner.GetMonitors();
            }
            else if (command.Equals("startDesktopSharing"))
            {
                Sellatix.SharingExtension.Logger.Debug(LOGTAG, "startDesktopSharing");

                // Argument layout is command, requester id, language, media URL and monitor id,
                // with an optional sixth argument for the monitor name that otherwise stays empty.
                var requesterId = args[1];
                var language = args[2];
                var mediaurl = args[3];
                var monitorid = args[4];
                var monitorName = "";

                if (args.Length == 6)
                {
                    monitorName = args[5];
                }

                sharingRunner.StartDesktopSharing(requesterId, language, mediaurl, monitorid, monitorName);
            }
            else if (command.Equals("CMD JUSTHIGHLIGHT"))
            {
                Sellatix.SharingExtension.Logger.Debug(LOGTAG, "JUSTHIGHLIGHT");
                // Fixed values are passed, with "JUSTHIGHLIGHT" as the monitor name and "1" as the
                // monitor id.
                sharingRunner.StartDesktopSharing("requesterId", "fr", "mediaurl", "1", "JUSTHIGHLIGHT");
            }
            else if (command.Equals("askDesktopSharingAuthorization"))
            {
                Sellatix.SharingExtension.Logger.Debug(LOGTAG, "CMD askDesktopSharingAuthorization: ");
                // This command has no media URL, so the monitor id is at args[3] and the optional
                // monitor name is at args[4].
                var requesterId = args[1];
                var language = args[2];
                var monitorid = args[3];
                var monitorName = "";
                if (args.Length == 5)
                {
                    monitorName = args[4];
                }
                Sellatix.SharingExtension.Logger.Debug(LOGTAG,
                    "CMD askDesktopSharingAuthorization: " + requesterId + " " + language + " " + monitorid + " " +
                    monitorName);
                sharingRunner.AskDesktopSharingAuthorization(requesterId, language, monitorid, monitorName);
            }
            else
            {
                Sellatix.SharingExtension.Logger.Debug(LOGTAG,
                   "CDM unknown" );
                // An unknown command sends the same error as a missing argument.
                sharingRunner.SendError("-1", "ERROR_BAD_ARG_IN_SHARING_RUNNER");
            }

            Sellatix.SharingExtension.Logger.Info(LOGTAG, "<<<<<<<<<< Process End " + Process.GetCurrentProcess().Id);
        }
    }



}
