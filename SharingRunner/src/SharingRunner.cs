/*
 * Carries out each command and writes its outcome as one text write to the local named pipe
 * "sharingPipe". Errors and authorization answers are sent as JSON objects keyed by RequesterId,
 * and the monitor list is sent as the string the API wrapper returns. Starting a share first opens
 * the shared stop and pause events, then starts the share and runs a message loop with a tray icon
 * until the user or a stop signal ends it. After that the share is stopped and the monitor list is
 * sent again.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.IO.Pipes;
using System.IO;
using System.Security.Principal;
using System.Diagnostics;
using Sellatix.SharingExtension;
using SharingApiWrapper;

namespace SharingRunner
{
    class SharingRunner
    {
        private static string LOGTAG = "SharningRunner" + Process.GetCurrentProcess().Id;
        private SharingApplicationContext _sharingApplicationContext;

        /// <summary>
        /// The result is delivered only if a pipe server is listening within 3000 ms; if connecting
        /// or writing fails, the failure is logged and the result is dropped without a retry.
        /// </summary>
        private void SendResultToSharingServer(string result)
        {
            var pipeClient = new NamedPipeClientStream(".", "sharingPipe", PipeDirection.Out,
                PipeOptions.None, TokenImpersonationLevel.Impersonation);
            try
            {
                pipeClient.Connect(3000);
            }
            catch (TimeoutException e)
            {
                Console.WriteLine("ERROR TimeoutException on pipeclient.Connect : " +
                                  e.Message);
                Logger.Error(LOGTAG, "ERROR TimeoutException on pipeclient.Connect", e);
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR Exception on pipeclient.Connect : " + e.Message);
                Logger.Error(LOGTAG, "ERROR Exception on pipeclient.Connect", e);
                return;
            }
            using (var sWriter = new StreamWriter(pipeClient))
            {
                // AutoFlush pushes the written text into the pipe straight away, without waiting
                // for the writer to be disposed.
                sWriter.AutoFlush = true;
                try
                {
                    sWriter.WriteLine(result);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error:" + e.Message);
                    Logger.Error(LOGTAG, "ERROR Exception on pipe write", e);
                    return;
                }
            }
            pipeClient.Close();
        }

        public void SendError(string requesterId, string error)
        {
            JObject result = new JObject();
            // For example, SendError("-1", "ERROR_BAD_ARG_IN_SHARING_RUNNER") sends an object
            // whose RequesterId is "-1" and whose Error is that code.
            result["RequesterId"] = requesterId;
            result["Error"] = error;
            SendResultToSharingServer(result.ToString());
        }

        public void GetMonitors()
        {
            // The wrapper's string is forwarded unchanged, without being parsed.
            var result = _sharingApiWrapper.getMonitors();
            SendResultToSharingServer(result);
            Console.WriteLine("getMonitors:" + result);
            Logger.Info(LOGTAG, "getMonitors:" + result);
        }

        public void AskDesktopSharingAuthorization(string requesterId, string language, string monitorId, string monitorName)
        {
            Logger.Info("SharingRunner", "AskDesktopSharingAuthorization");
            var authorizationPopup = new AuthorizationPopup(monitorName,language);
            // ShowDialog blocks until the user closes the popup.
            DialogResult authorizationPopupResult = authorizationPopup.ShowDialog();
            Logger.Info("SharingRunner", "Authorization result : " + authorizationPopupResult.ToString());
            JObject result = new JObject();
            result["RequesterId"] = requesterId;
            // Any result other than Yes, including closing the popup, is sent as a refusal.
            if (authorizationPopupResult == DialogResult.Yes)
            {
                result["DesktopSharingAuthorizationResult"] = true;
            }
            else
            {
                result["DesktopSharingAuthorizationResult"] = false;
            }
            // The checkbox state is sent whatever the answer was.
            result["DontAstMeAgainCheckBoxResult"] = authorizationPopup.isDontAskCheckboxChecked();
            
            SendResultToSharingServer(result.ToString());
        }

        /// <summary>
        /// One wrapper instance serves monitor listing, sharing and the pause handling in
        /// SharingStateMonitor.
        /// </summary>
        private SharingApiWrapper.SharingApiWrapperClass _sharingApiWrapper = new SharingApiWrapperClass();

        public void StartDesktopSharing(string requesterId, string language, string mediaUrl, string monitorId, string monitorName)
        {
            var sharingStateMonitor = new SharingStateMonitor();
            // If the stop and pause events cannot be opened, the method returns without sending
            // anything.
            if (!sharingStateMonitor.Initialize(_sharingApiWrapper))
            {
                return;
            }

            var error = _sharingApiWrapper.startDesktopSharing(mediaUrl, monitorId, monitorName);
            // A stop event that is already signaled means the share was cancelled, so it is undone
            // and nothing is reported.
            if (sharingStateMonitor.IsNoSharingOngoing())
            {
                _sharingApiWrapper.stopDesktopSharing();
                return;
            }
            // An empty or null error from the wrapper means the share started.
            if (string.IsNullOrEmpty(error))
            {
                //asynchronous event to stop the sharing when asked by the sharingserver
                sharingStateMonitor.StartWaitingForEndSignalInBackground();
                sharingStateMonitor.StartWaitingForPauseSignalInBackground();

                // The handler is first set to null so the lambda can refer to itself and
                // unsubscribe, which makes the highlight run only once, at the first idle of the
                // message loop.
                EventHandler onIdleEventHandler = null;
                onIdleEventHandler = (sender, eventargs) =>
                {
                    Application.Idle -= onIdleEventHandler;
                    _sharingApiWrapper.highlightDesktopArea(monitorId);
                };

                Application.Idle += onIdleEventHandler;

                _sharingApplicationContext = new SharingApplicationContext(language);
                // This blocks until the tray menu item or the stop signal ends the loop.
                Application.Run(_sharingApplicationContext);

                _sharingApiWrapper.stopDesktopSharing();
                _sharingApplicationContext.HideSystrayIcon();
                
                //Refresh screenList
                GetMonitors();
            }
            else
            {
                SendError(requesterId, error);
            }
        }
    }
}
