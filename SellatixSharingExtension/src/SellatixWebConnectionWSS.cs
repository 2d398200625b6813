/*
 * Runs a secure WebSocket server on the loopback address, trying ports 8180 to 8182 in turn, and
 * wraps each incoming socket in a SellatixWebClient. JSON messages from clients are routed by
 * their "method" field: some are answered directly, and the rest are passed on as events to
 * whatever has subscribed. Connected clients are kept in a list that every access locks, and one
 * of them may be recorded as the sharing client, which decides who receives sharing-state
 * broadcasts. The expected order is to construct the object, call StartWaitingForConnections,
 * react to events, and call CloseAllConnections to stop.
 */
using Fleck;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;

namespace Sellatix.SharingExtension
{
    /*
     * This object handle websocket connection between SELLATIX Sharing Server and SELLATIX Web
     */

    public class SellatixWebConnectionWSS : ISellatixWebConnection
    {
        /// <summary>
        /// Replaced on each port attempt and set to null when an attempt fails or the server is
        /// shut down.
        /// </summary>
        private WebSocketServer _webSocketServer;
        /// <summary>
        /// Also serves as its own lock object, so additions, removals, searches and broadcasts
        /// never overlap.
        /// </summary>
        private IList<SellatixWebClient> _otcwebClientList;
        /// <summary>
        /// Set by SetSharingStarted and cleared by SetSharingStopped. HasSharingOngoing only tests
        /// it for null.
        /// </summary>
        private SellatixWebClient _sharingOtcwebClient;

        /// <summary>
        /// Both bounds are inclusive, so exactly three ports are tried: 8180, 8181 and 8182.
        /// </summary>
        private static readonly int[] RANGE_PORT_TO_CONNECT = {8180,8182};

        /*************************************************************************
         * EVENTS 
         *************************************************************************/

        public event ClientConnectionHandler ClientConnectedEvent;
        /// <summary>
        /// Each event is raised by the matching Notify method only when it has subscribers. With
        /// none, the request is logged and dropped.
        /// </summary>
        public event GetMonitorsRequestHandler  GetMonitorsRequestEvent;
        public event StartSharingRequestHandler StartSharingRequestEvent;
        public event StopSharingRequestHandler StopSharingRequestEvent;
        public event PauseSharingRequestHandler PauseSharingRequestEvent;
        public event ClientConnectionHandler ClientDisconnectedEvent;
        public event AskDesktopSharingAuthorizationRequestHandler AskDesktopSharingAuthorizationRequestEvent;

        /// <summary>
        /// FleckLog is static, so the level and log routing set here apply to every Fleck server in
        /// the process, not just this instance.
        /// </summary>
        public SellatixWebConnectionWSS()
        {
      
			Logger.Debug ("SellatixWebConnection", "Instanciation");

            // Debug lets every Fleck message reach LogAction, which then forwards it at its own
            // level.
            FleckLog.Level = LogLevel.Debug;
            _otcwebClientList = new List<SellatixWebClient>();

            // Maps each Fleck level to the matching Logger method. When an exception is attached,
            // each of its properties is written as a separate line.
            FleckLog.LogAction = (level, message, ex) =>
            {
                // logs created by SELLATIX also create trash in the debug logs.
                // you can disable debug logs only for Fleck if you need it.
                switch (level)
                {
                    case LogLevel.Debug:
                        Logger.Debug("SellatixWebConnection - Fleck", message);
                        if (ex != null)
                        {
                            Logger.Debug("SellatixWebConnection - Fleck", "Message: " + ex.Message);
                            Logger.Debug("SellatixWebConnection - Fleck", "HelpLink: " + ex.HelpLink);
                            Logger.Debug("SellatixWebConnection - Fleck", "Source: " + ex.Source);    
                            Logger.Debug("SellatixWebConnection - Fleck", "StackTrace: " + ex.StackTrace);
                            Logger.Debug("SellatixWebConnection - Fleck", "TargetSite: " + ex.TargetSite);
                            Logger.Debug("SellatixWebConnection - Fleck", "ToString: " + ex.ToString());
                        }
                        break;
                    case LogLevel.Error:
                        Logger.Error("SellatixWebConnection - Fleck", message);
                        if (ex != null)
                        {
                            Logger.Error("SellatixWebConnection - Fleck", "Message: " + ex.Message);
                            Logger.Error("SellatixWebConnection - Fleck", "HelpLink: " + ex.HelpLink);
                            Logger.Error("SellatixWebConnection - Fleck", "Source: " + ex.Source);
                            Logger.Error("SellatixWebConnection - Fleck", "StackTrace: " + ex.StackTrace);
                            Logger.Error("SellatixWebConnection - Fleck", "TargetSite: " + ex.TargetSite);
                            Logger.Error("SellatixWebConnection - Fleck", "ToString: " + ex.ToString());
                        }
                        break;
                    case LogLevel.Warn:
                        Logger.Warn("SellatixWebConnection - Fleck", message);
                        if (ex != null)
                        {
                            Logger.Warn("SellatixWebConnection - Fleck", "Message: " + ex.Message);
                            Logger.Warn("SellatixWebConnection - Fleck", "HelpLink: " + ex.HelpLink);
                            Logger.Warn("SellatixWebConnection - Fleck", "Source: " + ex.Source);
                            Logger.Warn("SellatixWebConnection - Fleck", "StackTrace: " + ex.StackTrace);
                            Logger.Warn("SellatixWebConnection - Fleck", "TargetSite: " + ex.TargetSite);
                            Logger.Warn("SellatixWebConnection - Fleck", "ToString: " + ex.ToString());
                        }
                        break;
                    // Info and any other level not matched above end up here.
                    default:
                        Logger.Info("SellatixWebConnection - Fleck", message);
                        if (ex != null)
                        {
                            Logger.Info("SellatixWebConnection - Fleck", "Message: " + ex.Message);
                            Logger.Info("SellatixWebConnection - Fleck", "HelpLink: " + ex.HelpLink);
                            Logger.Info("SellatixWebConnection - Fleck", "Source: " + ex.Source);
                            Logger.Info("SellatixWebConnection - Fleck", "StackTrace: " + ex.StackTrace);
                            Logger.Info("SellatixWebConnection - Fleck", "TargetSite: " + ex.TargetSite);
                            Logger.Info("SellatixWebConnection - Fleck", "ToString: " + ex.ToString());
                        }
                        break;

                }

            };
        }

        /// <summary>
        /// Returns true once a port binds. For example, if 8180 and 8181 fail and 8182 succeeds, it
        /// logs 8182 and returns true. If 8182 fails as well, the counter reaches 8183, which
        /// exceeds the bound, and it returns false. Exceptions other than SocketException are not
        /// caught here or in TryStartWebSocketServer, so they reach the caller.
        /// </summary>
        public Boolean StartWaitingForConnections()
        {

			Logger.Info ("SellatixWebConnection", "Start waiting for WebSocket connections of SELLATIXWeb client" );


			int currentPortToConnect = RANGE_PORT_TO_CONNECT[0];
			int lastPortToConnect = RANGE_PORT_TO_CONNECT [1];
			while (!TryStartWebSocketServer (currentPortToConnect))
			{
				currentPortToConnect++;
				if (currentPortToConnect > lastPortToConnect)
				{
					Logger.Error ("SellatixWebConnection", "ERROR when trying to start the webSocketConnection server : No ports available");
					return false;
				}
			}
			Logger.Info ("SellatixWebConnection", "Websocket server started, listening on port " + currentPortToConnect);
            return true; 
        }

        /// <summary>
        /// Closes every client socket first and then disposes the server. Afterwards
        /// _webSocketServer is null, as it was before the server started.
        /// </summary>
        public void CloseAllConnections()
        {
            Logger.Info("SellatixWebConnection", "Close all connections to SELLATIXWeb clients");
            // Each client that closes is removed from the list on its own thread, once this loop is done.
            lock (_otcwebClientList)
                foreach ( SellatixWebClient otcwebClient in _otcwebClientList)
                {
                    otcwebClient.CloseConnection();
                }

            // Null if the server never started or every port failed.
            if ( _webSocketServer != null)
            {
                _webSocketServer.Dispose();
                _webSocketServer = null;
            }
        }

        /// <summary>
        /// The sharer is recorded before the broadcast, so the new sharer is skipped and only the
        /// other clients learn that sharing has started.
        /// </summary>
        public void SetSharingStarted(SellatixWebClient otcwebClient) {
            Logger.Info("SellatixWebConnection", "Set sharing STARTED");
            _sharingOtcwebClient = otcwebClient;
            SendSharingOngoingStateToAllOtcwebClientConnectedExceptCurrentClient(true);
        }

        /// <summary>
        /// The broadcast runs before the field is cleared, so the client that was sharing is still
        /// excluded. Clearing it first would send false to that client too.
        /// </summary>
        public void SetSharingStopped() {
            Logger.Info("SellatixWebConnection", "Set sharing STOPPED");
            SendSharingOngoingStateToAllOtcwebClientConnectedExceptCurrentClient(false);
            _sharingOtcwebClient = null;
        }

        public SellatixWebClient GetSharingOtcwebClient() {
            return _sharingOtcwebClient;
        }


        /************************************************************************************
         * SEND  METHODS 
         ************************************************************************************/

        public void SendMessageToAllOtcwebClientConnected(string message)
        {
            // The lock is held during each Send, so connections, removals and lookups wait until
            // the whole broadcast has finished.
            Logger.Info("SellatixWebConnection", "Send to all SELLATIXWeb client :" +message);
            lock (_otcwebClientList)
                for (int i = 0; i < _otcwebClientList.Count;i++)
                {
                    _otcwebClientList[i].Send(message);
                }
        }

        /// <summary>
        /// Does nothing when no client is sharing.
        /// </summary>
        public void SendToOtcwebClientConnectedThatIsCurrentlySharing(string message) {
            Logger.Info("SellatixWebConnection", "Send to single SELLATIXWeb client :" + message);
            if ( _sharingOtcwebClient != null)
            {
                _sharingOtcwebClient.Send(message);
            }
        }

        /// <summary>
        /// Replaces any earlier token for that client with a new GUID and sends it straight away.
        /// Unknown ids are ignored. The token can later be checked with the client's
        /// IsAuthorisationTokenValid.
        /// </summary>
        public void AuthorizeSharingForOtcwebClient(string clientId)
        {
            SellatixWebClient authorizedClient = FindSellatixWebClientById(clientId);
            if (authorizedClient != null)
            {
                authorizedClient.GenerateAuthorizationToken();
                authorizedClient.SendAuthorizationToken();
            }
        }

        /// <summary>
        /// The flag is read by ReceiveMessage on askDesktopSharingAuthorization. False makes later
        /// requests from this client authorize at once. Unknown ids are ignored.
        /// </summary>
        public void DisplaySharingPopupForOtcwebClient(string clientId, bool hasToDisplayPopup)
        {
            SellatixWebClient otcwebClient = FindSellatixWebClientById(clientId);
            if (otcwebClient != null)
            {
                otcwebClient.HasToDisplayAuthorizationPopup = hasToDisplayPopup;
            }
        }

        private void SendMessageToOtcwebClient(string clientId, string message)
        {
            SellatixWebClient otcwebClient = FindSellatixWebClientById(clientId);
            if (otcwebClient != null)
            {
                otcwebClient.Send(message);
            }
        }

        /// <summary>
        /// The error text is sent as given, without the JSON wrapping used for state messages.
        /// Unknown ids are ignored.
        /// </summary>
        public void SendErrorToOtcwebClient(string clientId, string error)
        {
            SellatixWebClient otcwebClient = FindSellatixWebClientById(clientId);
            if (otcwebClient != null)
            {
                otcwebClient.Send(error);
            }
        }

        /// <summary>
        /// Searches the list in order and returns the first client whose id string equals clientId
        /// by value. Returning from inside the lock releases it. Returns null when nothing matches.
        /// </summary>
        private SellatixWebClient FindSellatixWebClientById(String clientId)
        {
            lock (_otcwebClientList)
                foreach (SellatixWebClient otcwebClient in _otcwebClientList)
                {
                    if (otcwebClient.getId() == clientId)
                    {
                        return otcwebClient;
                    }
                }
            return null;
        }

        /// <summary>
        /// Clients are compared by reference. When no client is sharing, the field is null and
        /// every client receives the state.
        /// </summary>
        private void SendSharingOngoingStateToAllOtcwebClientConnectedExceptCurrentClient( Boolean isSharingOngoing)
        {
            Logger.Info("SellatixWebConnection", "Send sharing ongoing state to all SELLATIXWeb clients except current client :" + isSharingOngoing);
            lock (_otcwebClientList)
                foreach (SellatixWebClient otcwebClient in _otcwebClientList)
                {
                    if (otcwebClient != _sharingOtcwebClient)
                    {
                        otcwebClient.SendSharingOngoingState(isSharingOngoing);
                    }
                }
        }

        /// <summary>
        /// Unlike the ongoing-state broadcast, this one also reaches the sharing client.
        /// </summary>
        public void SendSharingForbiddenStateToAllOtcwebClientConnected (Boolean isSharingForbidden) {
            Logger.Info("SellatixWebConnection", "Send sharing ongoing state to all SELLATIXWeb clients except current client :" + isSharingForbidden);
            lock (_otcwebClientList)
                foreach (SellatixWebClient otcwebClient in _otcwebClientList)
                {
                        otcwebClient.SendSharingForbiddenState(isSharingForbidden);
                }

        }

        /**************************************************************************************
        * PRIVATE METHODS 
        **************************************************************************************/

        private bool TryStartWebSocketServer(int currentPortToConnect)
        {
            // Returns false when the server could not be built, because CreateWebSocketServer
            // returned null, or when starting it throws a SocketException, for example because the
            // port is already in use.
            Logger.Debug("SellatixWebConnection", "Try listening on port " + currentPortToConnect);

			try
            {
                _webSocketServer = CreateWebSocketServer(currentPortToConnect);
				if (_webSocketServer == null){
					Logger.Error ("SellatixWebConnection", "Can't start WSS server");
                    return false;
                }
                else
                {
                 StartWebSocketServer();
                }

            }
            catch (SocketException socket_ex)
            {
                Logger.Error("SellatixWebConnection", "Exception on WebSocket creation", socket_ex);
                // Disposes the half-started server before the caller moves on to the next port.
                if (_webSocketServer != null)
                {
                    _webSocketServer.Dispose();
                    _webSocketServer = null;
                }
                return false;
             }

            return true;
        }
        private WebSocketServer CreateWebSocketServer(int currentPortToConnect)
        {
            // The certificate file is looked up in the application's base directory, not in the
            // current working directory.
            string certificatefile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wss-signed.pfx");

            WebSocketServer webSocketServer = new WebSocketServer("wss://127.0.0.1:"+ currentPortToConnect);

            // test permission to access File pfx
            try
            {
                // The result is discarded. The call serves only as a probe that throws if the file
                // is missing or its access rules cannot be read.
                File.GetAccessControl(certificatefile, AccessControlSections.Access);
                Logger.Info("SellatixWebConnection", "PFX certificate file may be read");
            }
            catch (Exception ex)
            {
                Logger.Error("SellatixWebConnection - CreateWebSocketServer", "Exception in trying to access wss-signed.pfx");
                if (ex != null)
                {
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "Message: " + ex.Message);
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "HelpLink: " + ex.HelpLink);
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "Source: " + ex.Source);
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "StackTrace: " + ex.StackTrace);
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "TargetSite: " + ex.TargetSite);
                }
                return null;
            }

            // try to load pfx 
            try
            {  
                // Loading fails with a CryptographicException for a wrong password or an
                // unreadable file. Other exceptions are not caught here.
                webSocketServer.Certificate = new X509Certificate2(certificatefile, "<PFX_PASSWORD>");
            }
            catch (System.Security.Cryptography.CryptographicException c_ex)
            {
                Logger.Error("SellatixWebConnection - CreateWebSocketServer", "CryptographicException with wss-signed.pfx");
                if (c_ex != null)
                {
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "Message: " + c_ex.Message);
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "HelpLink: " + c_ex.HelpLink);
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "Source: " + c_ex.Source);
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "StackTrace: " + c_ex.StackTrace);
                    Logger.Error("SellatixWebConnection - CreateWebSocketServer", "TargetSite: " + c_ex.TargetSite);
                }
                return null;
            }

            // Only the otcweb subprotocol is offered to clients during the handshake.
            webSocketServer.SupportedSubProtocols = new[] { "otcweb" };

            // Logged so the log shows whether the wss scheme and the certificate both took effect.
            Logger.Info ("SellatixWebConnection", "Is server secured :" + webSocketServer.IsSecure);

            return webSocketServer;
        }

        private void StartWebSocketServer()
        {

            Logger.Debug("SellatixWebConnection", "Start webSocketConnection server");

            // Fleck calls this once for each new socket. A single SellatixWebClient is created per
            // socket and captured by all four handlers, so its id and token stay the same for the
            // life of the connection.
            _webSocketServer.Start(socket =>
            {
                SellatixWebClient otcwebClient = new SellatixWebClient(socket);
                socket.OnOpen = () =>
                {
                    Logger.Info("SellatixWebClient", "Open!");
                    // The client is added before the event is raised, so handlers can already find
                    // it by id.
                    AddConnectedOtcwebClient(otcwebClient);
                    NotifyConnectedEvent(otcwebClient);
                };
                // Closing does not remove the client from the list; only
                // RemoveDisconnectedOtcwebClient does that. Reset clears the token, so it can no
                // longer be validated.
                socket.OnClose = () =>
                {
                    Logger.Info("SellatixWebClient", "Close!");
                    NotifyDisconnectedEvent(otcwebClient);
                    otcwebClient.Reset();
               };
                socket.OnMessage = message =>
                {
                    ReceiveMessage(message,otcwebClient);
                };
                // Same cleanup as OnClose, but the token is cleared before the disconnect is
                // announced.
                socket.OnError = error =>
                {
                    Logger.Error("SellatixWebClient", "socket ERROR", error);
                    otcwebClient.Reset();
                    NotifyDisconnectedEvent(otcwebClient);
                };
            });

        }

        /// <summary>
        /// JObject.Parse throws on text that is not valid JSON. Methods that are not recognized are
        /// ignored. For example, {"method":"getVersion"} is answered with {"version": "&lt;entry
        /// assembly version&gt;" } on the same socket, while getMonitors, startDesktopSharing,
        /// stopDesktopSharing and pauseDesktopSharing are turned into events.
        /// </summary>
        private void ReceiveMessage(string message, SellatixWebClient otcwebClient)
        {
            // Messages that carry a token are logged without their content.
            if (message != null && message.Contains("authorizationToken"))
            {
                Logger.Info("SellatixWebClient", "Received authorization token from SELLATIXWeb");
            }
            else
            {
                Logger.Info("SellatixWebClient", "Received from SELLATIXWeb :" + message);
            }
            JObject json = JObject.Parse(message);

            string method = json.Value<string>("method");

            if (method.Equals("getMonitors"))
            {
                NotifyGetMonitorEvent();
            }
            else if (method.Equals("startDesktopSharing"))
            {
                NotifyStartSharingEvent(otcwebClient,json);     
            }
            else if (method.Equals("stopDesktopSharing"))
            {
                NotifyStopSharingEvent();
            }
            else if (method.Equals("pauseDesktopSharing"))
            {
                NotifyPauseSharingEvent();
            } 
            else if (method.Equals("getVersion"))
            {
                otcwebClient.SendVersion();
            }
            else if (method.Equals("askDesktopSharingAuthorization"))
            {
                // With the popup flag set, subscribers decide. Otherwise the client is authorized
                // directly: a new token is generated and sent back to it.
                if (otcwebClient.HasToDisplayAuthorizationPopup)
                {
                    NotifyAskDesktopSharingAuthorizationEvent(otcwebClient, json);
                }
                else
                {
                    AuthorizeSharingForOtcwebClient(otcwebClient.getId());
                }
            }
            else if (method.Equals("sendVersion")) {
                // Value<string> returns null when the message has no "version" field.
                otcwebClient.applicationVersion = json.Value<string>("version");
            } 
        }


        private void AddConnectedOtcwebClient(SellatixWebClient otcwebClient)
        {
            Logger.Debug("SellatixWebConnection", "Add connected client");
            lock (_otcwebClientList)
                _otcwebClientList.Add(otcwebClient);
        }

        /// <summary>
        /// The only place a client leaves the list. It is public, and nothing in this class calls
        /// it when a socket closes.
        /// </summary>
        public void RemoveDisconnectedOtcwebClient(SellatixWebClient disconnectedClient)
        {
            Logger.Debug("SellatixWebConnection", "Remove disconnected client");
            lock (_otcwebClientList)
                _otcwebClientList.Remove(disconnectedClient);
        }

        public Boolean HasSharingOngoing()
        {
            Logger.Debug("SellatixWebConnection", "Has sharing ongoing : " + (_sharingOtcwebClient != null) );
            return _sharingOtcwebClient != null;
        }

        /***********************************************************************************
         * NOTIFIER METHODS
         **********************************************************************************/

        internal void NotifyConnectedEvent(SellatixWebClient connectedOtcwebClient) {
            Logger.Info("SellatixWebConnection", "NOTIFY Connected");
            if (ClientConnectedEvent != null) {
                ClientConnectedEvent(connectedOtcwebClient);
            }
        }
        internal void NotifyStopSharingEvent() {
            Logger.Info("SellatixWebConnection", "NOTIFY Stop");
            if (StopSharingRequestEvent != null)
            {
                StopSharingRequestEvent();
            }
        }
        internal void NotifyPauseSharingEvent()
        {
            Logger.Info("SellatixWebConnection", "NOTIFY Pause");
            if (PauseSharingRequestEvent != null)
            {
                PauseSharingRequestEvent();
            }
        }

        /// <summary>
        /// The fields are read only when someone has subscribed, and each missing field becomes
        /// null. Note that language is passed before mediaUrl.
        /// </summary>
        internal void NotifyStartSharingEvent(SellatixWebClient otcwebClient, JObject json)
        {
            Logger.Info("SellatixWebConnection", "NOTIFY Start sharing");
            if(StartSharingRequestEvent!=null) {
                string mediaUrl = json.Value<string>("mediaUrl");
                string desktopId = json.Value<string>("desktopId");
                string desktopName = json.Value<string>("desktopName");
                string authorizationToken = json.Value<string>("authorizationToken");
                string language = json.Value<string>("language");
                StartSharingRequestEvent(otcwebClient, language,mediaUrl, desktopId, desktopName, authorizationToken);
            }
        }
        internal void NotifyGetMonitorEvent()
        {
			Logger.Info ("SellatixWebConnection", "NOTIFY Get monitor");
            if (GetMonitorsRequestEvent!=null){
                GetMonitorsRequestEvent();
           }
        }

        /// <summary>
        /// As with start sharing, fields are read only when there are subscribers, and missing ones
        /// are passed as null.
        /// </summary>
        internal void NotifyAskDesktopSharingAuthorizationEvent(SellatixWebClient otcwebClient, JObject json)
        {
            Logger.Info("SellatixWebConnection", "NOTIFY Ask Desktop Sharing Authorization");
             if (AskDesktopSharingAuthorizationRequestEvent != null)
            {
                string desktopId = json.Value<string>("desktopId");
                string desktopName = json.Value<string>("desktopName");
                string language = json.Value<string>("language");
                AskDesktopSharingAuthorizationRequestEvent(otcwebClient,language, desktopId, desktopName);
            }
       }

        /// <summary>
        /// Reached from both OnClose and OnError, so a single connection may raise it twice.
        /// </summary>
        internal void NotifyDisconnectedEvent(SellatixWebClient disconnectedClient)
        {
            Logger.Info("SellatixWebConnection", "NOTIFY Disconnected");
            if (ClientDisconnectedEvent != null)
            {
                ClientDisconnectedEvent(disconnectedClient);
            }
        }

    }
}
