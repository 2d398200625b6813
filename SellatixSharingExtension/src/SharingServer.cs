/*
 * Bridges web clients and separate helper processes that run desktop sharing. Web-connection
 * events trigger ProcessRunner launches for monitor listing, sharing and an authorization popup.
 * Each launch is refused when multiple sessions or a remote active session are detected. Helper
 * processes report back over a single-instance inbound named pipe, and each JSON message is
 * broadcast, sent as an error, or turned into a sharing authorization for one client. Stop and
 * pause reach the sharing process only through SharingState's named events, and process Exited
 * handlers clear the tracked process and tell the connection that sharing ended.
 */
using Fleck;
using System;
using System.IO.Pipes;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;
using ProcessRunner;

namespace Sellatix.SharingExtension
{
    public class SharingServer
    {
        private ISellatixWebConnection _sellatixWebConnection;
        private NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Guards replacing and clearing _pipeServer between the pipe callback and
        /// DisposeNamedPipeServer, so a shutdown that lands during a read is not undone by a
        /// freshly created pipe.
        /// </summary>
        private readonly object _pipeServerLock = new object();
        private SharingState _sharingState;
        private ProcessRunner.ProcessRunner _processRunner;

        /// <summary>
        /// Non-null only while a process launched by PerformStartSharing is tracked; SharingStopped
        /// is the place that clears it.
        /// </summary>
        private Process _ongoingSharingProcess;
        /// <summary>
        /// Non-null only while an authorization popup process is tracked; it is cleared by its
        /// Exited handler or by the forced cancel.
        /// </summary>
        private Process _ongoingSharingAuthorizationProcess;

        /// <summary>
        /// Handlers are attached before StartServer, so no request raised once connections are
        /// accepted goes unhandled. The SharingState handles are created later, and its setters
        /// skip missing handles until then.
        /// </summary>
        public SharingServer(ISellatixWebConnection sellatixWebConnection)
        {
            Logger.Debug(nameof(SharingServer), "Instanciation");
            _sellatixWebConnection = sellatixWebConnection;
            _sellatixWebConnection.GetMonitorsRequestEvent += PerformGetMonitor;
            _sellatixWebConnection.StartSharingRequestEvent += PerformStartSharing;
            _sellatixWebConnection.StopSharingRequestEvent += PerformStopSharing;
            _sellatixWebConnection.PauseSharingRequestEvent += PerformPauseSharing;
            _sellatixWebConnection.ClientConnectedEvent += PerformConnectedClient;
            _sellatixWebConnection.ClientDisconnectedEvent += PerformDisconnectedClient;
            _sellatixWebConnection.AskDesktopSharingAuthorizationRequestEvent += PerformAskDesktopSharingAuthorization;
            _processRunner = new ProcessRunner.ProcessRunner();
            _sharingState = new SharingState();
        }

        /// <summary>
        /// Steps run in order: pipe, then web listener, then shared events. The first failure
        /// returns false and skips the later steps, while the earlier ones stay running.
        /// </summary>
        public bool StartServer()
        {
            Logger.Info(nameof(SharingServer), "START " + nameof(SharingServer));

            if (!initializeSharingAppEndpoint())
                return false;
            if (!initializeSellatixWebConnectionEndpoint())
                return false;
            if (!initializeSharingState())
                return false;

            return true;
        }

        private bool initializeSharingAppEndpoint()
        {
            // === Start a server on the named pipe, ready reception of OTCWEBP App Sharing messages ===
            try
            {
                InitNamedPipeServer();
            }
            catch (Exception e)
            {
                Logger.Error(nameof(SharingServer), "ERROR on named pipe init", e);
                return false;
            }
            return true;
        }

        private bool initializeSellatixWebConnectionEndpoint()
        {
            // === Start a server, ready to accept connections from OTCWEB client ===
            try
            {
                if (!_sellatixWebConnection.StartWaitingForConnections())
                {
                    Logger.Error(nameof(SharingServer), "ERROR on WebSocketServer initialization");
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error(nameof(SharingServer), "ERROR on OncWebConnection " + nameof(_sellatixWebConnection.StartWaitingForConnections), e);
                return false;
            }
            return true;
        }

        private bool initializeSharingState()
        {
            // === Create an event that will be used to advertize that there has been a request to stop the sharing ===
            try
            {
                _sharingState.Initialize();
            }
            catch (Exception e)
            {
                Logger.Error(nameof(SharingServer), "ERROR on SharingStatus initialization", e);
                return false;
            }
            return true;
        }

        public void StopServer()
        {
            Logger.Info(nameof(SharingServer), "STOP " + nameof(SharingServer));

            _sellatixWebConnection.CloseAllConnections();
            _sharingState.SetSharingStateStopped();
            DisposeNamedPipeServer();
        }

        private void InitNamedPipeServer()
        {
            Logger.Info(nameof(SharingServer), "Initialize named pipe server");
            // One instance and inbound only, so one helper process at a time can write a message.
            // PipeOptions.Asynchronous is required for BeginWaitForConnection.
            _pipeServer = new NamedPipeServerStream("sharingPipe", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The callback runs on a thread-pool thread once a client connects or the pipe is
            // disposed.
            _pipeServer.BeginWaitForConnection(new AsyncCallback(ReceiveDataFromNamedPipe), null);
        }

        /// <summary>
        /// Handles exactly one connection per pipe instance. It reads until the writer closes,
        /// joins the lines into one JSON text and forwards it. It then disposes this instance and
        /// creates a fresh one for the next helper process. The local copy keeps working on the
        /// instance that completed, even if _pipeServer is cleared concurrently.
        /// </summary>
        private void ReceiveDataFromNamedPipe(IAsyncResult result)
        {
            NamedPipeServerStream pipeServer = _pipeServer;
            if (pipeServer == null)
                return; // this is the server shutdown, no need to do anything.

            StringBuilder receivedData = new StringBuilder();

            try
            {
                // Throws if the wait completed because the pipe was disposed; the catch logs it,
                // and the instance check below then skips recreating the pipe.
                pipeServer.EndWaitForConnection(result);

                StreamReader sRead = new StreamReader(pipeServer);
                string readLine;
                // Line breaks are dropped without a separator, so the lines {"a": and 1} become
                // {"a":1}.
                while ((readLine = sRead.ReadLine()) != null)
                    receivedData.Append(readLine);

                // Send received data to the broadcasted OTCWEB
                string receivedDataStr = receivedData.ToString();
                Logger.Info(nameof(SharingServer), "Received from sharing runner process : " + receivedDataStr);
                // Any parse or send failure inside is caught below, so a bad message is only
                // logged and the pipe is still recreated.
                TransmitDataToOtcwebClients(receivedDataStr);
            }
            catch (Exception e)
            {
                Logger.Error(nameof(SharingServer), "ReceiveDataFromNamedPipe ERROR", e);
            }

            pipeServer.Dispose();
            lock (_pipeServerLock)
            {
                // No new pipe once the server was shut down meanwhile.
                if (_pipeServer == pipeServer)
                    InitNamedPipeServer();
            }
        }

        /// <summary>
        /// Routes one helper message. With RequesterId missing or empty, the raw text is broadcast.
        /// Otherwise a non-empty Error goes to that client alone and ends the call. Failing that,
        /// the authorization result is checked, and a message with neither an error nor a true
        /// result is dropped. Text that is not a JSON object throws and is handled by the caller's
        /// catch.
        /// </summary>
        private void TransmitDataToOtcwebClients(string dataStr)
        {
            JObject data = JsonConvert.DeserializeObject<JObject>(dataStr);
            string clientId = data.Value<string>("RequesterId");

            if (string.IsNullOrEmpty(clientId))
            {
                // If clientId is null, we send to every one connected
                _sellatixWebConnection.SendMessageToAllOtcwebClientConnected(dataStr);
            }
            else
            {
                string errorMessage = data.Value<string>("Error");
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    _sellatixWebConnection.SendErrorToOtcwebClient(clientId, errorMessage);
                    return;
                }

                string desktopSharingAuthorizationResult = data.Value<string>("DesktopSharingAuthorizationResult");
                if (IsSharingAuthorized(desktopSharingAuthorizationResult))
                {
                    // A missing checkbox field reads as false, so the popup stays enabled by
                    // default. For example, DontAstMeAgainCheckBoxResult true sends false, and
                    // only then is sharing authorized.
                    bool shouldDisplaySharingPopup = !data.Value<bool>("DontAstMeAgainCheckBoxResult");
                    _sellatixWebConnection.DisplaySharingPopupForOtcwebClient(clientId, shouldDisplaySharingPopup);
                    _sellatixWebConnection.AuthorizeSharingForOtcwebClient(clientId);
                }
            }
        }

        /// <summary>
        /// Boolean.Parse accepts "true" or "false" in any case, with surrounding whitespace. Null
        /// or any other text throws and counts as not authorized.
        /// </summary>
        private bool IsSharingAuthorized(string authorisationResult)
        {
            try
            {
                return Boolean.Parse(authorisationResult);
            }
            catch
            {
                // Nothing to do
            }
            return false; // default
        }

        private void DisposeNamedPipeServer()
        {
            lock (_pipeServerLock)
            {
                if (_pipeServer != null)
                {
                    // Cleared first: disposing completes the pending wait, whose callback then sees the shutdown.
                    NamedPipeServerStream pipeServer = _pipeServer;
                    _pipeServer = null;
                    pipeServer.Dispose();
                }
            }
        }

        /// <summary>
        /// Evaluated on every call rather than cached, so it follows session changes between
        /// requests. A true result blocks every process launch in this class.
        /// </summary>
        public bool isSharingForbidden()
        {
            return _processRunner.IsInMultipleSessionMode() || _processRunner.IsActiveUserSessionARemote();
        }

        /// <summary>
        /// When forbidden, the request is dropped with only a debug log and no reply to the client.
        /// </summary>
        private void PerformGetMonitor()
        {
            if (isSharingForbidden())
            {
                Logger.Debug(nameof(SharingServer), "Multi active sessions : process is not running");
            }
            else
            {
                Logger.Info(nameof(SharingServer), "PerformGetMonitor");

                _processRunner.RunGetMonitors();
            }
        }

        /// <summary>
        /// Steps: validate the token, then synchronously stop any tracked sharing, waiting up to 5
        /// s. Next check the session rule, launch, resolve the Process and mark the state ongoing.
        /// Finally record the client and hook Exited, which needs EnableRaisingEvents set to fire.
        /// </summary>
        private void PerformStartSharing(SellatixWebClient otcwebClient, string language, string mediaUrl, string desktopId, string desktopName, string authorizationToken)
        {
            Logger.Info(nameof(SharingServer), "PerformStartSharing " + language + " " + mediaUrl + " " + desktopId + " " + desktopName);

            if (!otcwebClient.IsAuthorisationTokenValid(authorizationToken))
            {
                Logger.Warn(nameof(SharingServer), "Ask to start a desktop sharing with invalid authorization token ; abort");
                return;
            }

            if (_ongoingSharingProcess != null)
            {
                Logger.Warn(nameof(SharingServer), "Ask to start a desktop sharing while another sharing is ongoing ; should not happen: stop ongoing sharing");
                ForceStopSharingProcessAndWaitForExit();
            }

            if (isSharingForbidden())
            {
                Logger.Debug(nameof(SharingServer), "Multi active sessions : process is not running");
            }
            else
            {
                Logger.Info(nameof(SharingServer), "Run sharing process...");

                int processId = _processRunner.RunStartSharing(otcwebClient.getId(), language, mediaUrl, desktopId, desktopName);

                // Zero is treated as a launch failure; the shared state and the connection are
                // left untouched.
                if (processId == 0)
                {
                    Logger.Error(nameof(SharingServer), "Unexpected error : process seems not running");
                    return;
                }

                // GetProcessById fails if the process has already ended, leaving the field null.
                _ongoingSharingProcess = GetRunningProcessById(processId);
                if (_ongoingSharingProcess == null)
                {
                    Logger.Error(nameof(SharingServer), "Unexpected error : unable to find runned process");
                    return;
                }

                // Resets both events together, clearing any earlier stop or pause signal.
                _sharingState.SetSharingStateOngoing();
                _sellatixWebConnection.SetSharingStarted(otcwebClient);

                _ongoingSharingProcess.EnableRaisingEvents = true;
                // On exit, OnSharingProcessExited runs the same cleanup as a forced stop through
                // SharingStopped.
                _ongoingSharingProcess.Exited += new EventHandler(OnSharingProcessExited);
            }
        }

        /// <summary>
        /// Only signals the stop event and leaves the tracked process and client alone. Those are
        /// cleared when the process exits and its Exited handler runs.
        /// </summary>
        private void PerformStopSharing()
        {
            Logger.Info(nameof(SharingServer), "PerformStopSharing");
            _sharingState.SetSharingStateStopped();
        }

        /// <summary>
        /// Sets the pause event; in this class only SetSharingStateOngoing resets it.
        /// </summary>
        private void PerformPauseSharing()
        {
            Logger.Info(nameof(SharingServer), "PerformPauseSharing");
            _sharingState.SetSharingStatePaused();
        }

        /// <summary>
        /// Only one popup process is tracked, so an earlier one is killed first. The requester is
        /// recorded through SetSharingStarted before any sharing runs, so its disconnect cancels
        /// the popup. A zero or unresolvable process id returns without any notice.
        /// </summary>
        private void PerformAskDesktopSharingAuthorization(SellatixWebClient otcwebClient, string language, string desktopId, string desktopName)
        {
            Logger.Info(nameof(SharingServer), "PerformAskDesktopSharingAuthorization");

            // Cancel previous authorization request if exists
            if (_ongoingSharingAuthorizationProcess != null)
            {
                Logger.Info(nameof(SharingServer), "Ask the autorization to start a desktop sharing while another popup is ongoing");
                ForceCancelAuthorizationSharingProcessAndWaitForExit();
            }

            if (isSharingForbidden())
            {
                Logger.Debug(nameof(SharingServer), "Multi active sessions : process is not running");
            }
            else
            {
                int processId = _processRunner.RunAskDesktopSharingAuthorization(otcwebClient.getId(), language, desktopId, desktopName);
                if (processId == 0)
                {
                    return;
                }

                _ongoingSharingAuthorizationProcess = GetRunningProcessById(processId);
                if (_ongoingSharingAuthorizationProcess == null)
                {
                    return;
                }

                _sellatixWebConnection.SetSharingStarted(otcwebClient);
                _ongoingSharingAuthorizationProcess.EnableRaisingEvents = true;
                _ongoingSharingAuthorizationProcess.Exited += new EventHandler(OnSharingAuthorizationProcessExited);
            }
        }

        /// <summary>
        /// The new client alone gets the ongoing flag, while the forbidden flag is re-sent to every
        /// connected client.
        /// </summary>
        private void PerformConnectedClient(SellatixWebClient connectedClient)
        {
            connectedClient.SendSharingOngoingState(_sellatixWebConnection.HasSharingOngoing());
            _sellatixWebConnection.SendSharingForbiddenStateToAllOtcwebClientConnected(isSharingForbidden());
        }

        private void PerformDisconnectedClient(SellatixWebClient disconnectedClient)
        {
            _sellatixWebConnection.RemoveDisconnectedOtcwebClient(disconnectedClient);
            _sellatixWebConnection.SendSharingForbiddenStateToAllOtcwebClientConnected(isSharingForbidden());

            // If the disconnected client is the one currently sharing, stop the sharing
            if (disconnectedClient == _sellatixWebConnection.GetSharingOtcwebClient())
            {
                PerformStopSharing();
                ForceCancelAuthorizationSharingProcessAndWaitForExit();
            }
        }

        /// <summary>
        /// Exited is raised on a thread-pool thread, so this can interleave with web-request
        /// handlers.
        /// </summary>
        private void OnSharingProcessExited(object sender, EventArgs e)
        {
            SharingStopped();
        }

        private void OnSharingAuthorizationProcessExited(object sender, EventArgs e)
        {
            // Unsubscribing here keeps a later raise from running this cleanup again on a null
            // field.
            _ongoingSharingAuthorizationProcess.Exited -= new EventHandler(OnSharingAuthorizationProcessExited);
            _ongoingSharingAuthorizationProcess.Dispose();
            _ongoingSharingAuthorizationProcess = null;
            _sellatixWebConnection.SetSharingStopped();
        }

        /// <summary>
        /// The process part runs only when a process is tracked, but the stop event and the
        /// connection notice are sent on every call.
        /// </summary>
        private void SharingStopped()
        {
            if (_ongoingSharingProcess != null)
            {
                // Unsubscribing before Dispose keeps a late Exited raise from calling back into
                // this cleanup for a process no longer tracked.
                _ongoingSharingProcess.Exited -= new EventHandler(OnSharingProcessExited);
                _ongoingSharingProcess.Dispose();
                _ongoingSharingProcess = null;
            }
            _sharingState.SetSharingStateStopped();
            _sellatixWebConnection.SetSharingStopped();
        }

        /// <summary>
        /// Throws when no process with that id is running; every failure becomes null.
        /// </summary>
        private Process GetRunningProcessById(int processId)
        {
            try
            {
                return Process.GetProcessById(processId);
            }
            catch (Exception e)
            {
                Logger.Error(nameof(SharingServer), "GetProcessById ERROR", e);
            }
            return null;
        }

        /// <summary>
        /// Signals stop and gives the process up to 5000 ms to exit on its own. It kills the
        /// process only if WaitForExit returns false after that wait. Cleanup then runs
        /// synchronously so the caller can start a new sharing. Its one caller checks the field
        /// first, and any error is logged without skipping cleanup.
        /// </summary>
        private void ForceStopSharingProcessAndWaitForExit()
        {
            PerformStopSharing();
            try
            {
                if (!_ongoingSharingProcess.WaitForExit(5000))
                {
                    _ongoingSharingProcess.Kill();
                }
            }
            catch (Exception e)
            {
                Logger.Error(nameof(SharingServer), "ForceStopSharingProcessAndWaitForExit ERROR", e);
            }
            SharingStopped();
        }

        private void ForceCancelAuthorizationSharingProcessAndWaitForExit()
        {
            if (_ongoingSharingAuthorizationProcess == null)
                return;
            try
            {
                // The handler is removed before Kill so the exit does not also trigger
                // OnSharingAuthorizationProcessExited.
                _ongoingSharingAuthorizationProcess.Exited -= new EventHandler(OnSharingAuthorizationProcessExited);
                _ongoingSharingAuthorizationProcess.Kill();
            }
            catch (Exception e)
            {
                // Kill fails if the process already exited; the error is logged and cleanup
                // continues.
                Logger.Error(nameof(SharingServer), "ForceCancelAuthorizationSharingProcessAndWaitForExit killing ERROR", e);
            }
            _ongoingSharingAuthorizationProcess.Dispose();
            _ongoingSharingAuthorizationProcess = null;
            // Its Exited handler, removed above, no longer tells the other web apps.
            _sellatixWebConnection.SetSharingStopped();
        }
    }
}
