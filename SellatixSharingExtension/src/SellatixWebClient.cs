/*
 * Wraps one Fleck WebSocket connection from a SELLATIXWeb page, giving it a numeric string id and
 * holding its per-connection authorization state. Outgoing messages are flat one-key JSON objects
 * built by SendJsonMessage and passed to Send, which keeps messages that carry a token out of the
 * log. A token is created by GenerateAuthorizationToken, sent by SendAuthorizationToken, checked
 * later by IsAuthorisationTokenValid and discarded by Reset.
 */
using Fleck;
using System;
using System.Linq;
using System.Reflection;

namespace Sellatix.SharingExtension
{
    public class SellatixWebClient
    {
        /// <summary>
        /// Shared by all instances and seeded from the clock when the type is initialized. Each
        /// constructor pre-increments it, so with a seed of 500 the first two clients get the ids
        /// "501" and "502".
        /// </summary>
        private static long _nextClientId = DateTime.Now.Ticks;

        private IWebSocketConnection _webSocketConnection;
        private String _clientId;
        private String _authorizationToken;
        /// <summary>
        /// Starts true. When a client sets it to false, its authorization requests are granted
        /// without raising the popup event.
        /// </summary>
        private Boolean _hasToDisplayAuthorizationPopup;
        public string applicationVersion;


        public SellatixWebClient(IWebSocketConnection webSocketConnection)
        {
            _clientId = (++_nextClientId).ToString();
            _hasToDisplayAuthorizationPopup = true;
            _webSocketConnection = webSocketConnection;
			
        }

        public String getId()
        {
            return _clientId;
        }

        public Boolean HasToDisplayAuthorizationPopup { get { return _hasToDisplayAuthorizationPopup; }  set{ _hasToDisplayAuthorizationPopup = value; } }

       public void Send(String message) {
		// Any message containing this substring, as a key or inside a value, is logged without its
		// content.
		if (message.Contains("authorizationToken") == true)
			{
				Logger.Info("SellatixWebClient", "Send authorization token to SELLATIXWeb"); //Don't log authorization token in logs
			}
			else{
				Logger.Info("SellatixWebClient", "Send to SELLATIXWeb : "+ message);
			}
            _webSocketConnection.Send (message);
        }

        public void SendSharingOngoingState (Boolean isSharingOngoing) {
            Logger.Info("SellatixWebClient", "Send to SELLATIXWeb sharing ongoing : " + isSharingOngoing);
            SendJsonMessage("isCurrentlySharing", isSharingOngoing.ToString());
        }

        public void SendSharingForbiddenState(Boolean isSharingForbidden) {
            Logger.Info("SellatixWebClient", "Send to SELLATIXWeb sharing ongoing : " + isSharingForbidden);
            SendJsonMessage("isSharingForbidden", isSharingForbidden.ToString());
        }

        public void CloseConnection() {
            Logger.Info("SellatixWebClient", "Close connection");
            _webSocketConnection.Close(); 
        }

        public void GenerateAuthorizationToken() {
            Logger.Info("SellatixWebClient", "GenerateAuthorizationToken");
            _authorizationToken = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Sends nothing until GenerateAuthorizationToken has run, or after Reset has cleared the
        /// token.
        /// </summary>
        public void SendAuthorizationToken() {
            Logger.Info("SellatixWebClient", "SendAuthorizationToken");
            if (_authorizationToken != null)
            {
                SendJsonMessage("authorizationToken", _authorizationToken);
            }
        }

        public void SendAsAuthorizationToken(string str)
        {            
            SendJsonMessage("authorizationToken", str);
        }
        
        public void SendVersion()
        {
            SendJsonMessage("version", Assembly.GetEntryAssembly().GetName().Version.ToString());
        }

        /// <summary>
        /// Fails for null or empty input and whenever no token is held, for example after Reset.
        /// Otherwise the strings are compared by value.
        /// </summary>
        public Boolean IsAuthorisationTokenValid(String authorisationToken) {
            if (!String.IsNullOrEmpty(authorisationToken) && (_authorizationToken == authorisationToken))
            {
                Logger.Info("SellatixWebClient", "Valid authorization token");
                return true;
            }
            return false;
        }

        public void Reset() {
            _authorizationToken = null;
        }

        /// <summary>
        /// Builds {"key": "value" } by concatenation. SendSharingOngoingState(true) sends
        /// {"isCurrentlySharing": "True" }, because Boolean.ToString yields "True".
        /// </summary>
        private void SendJsonMessage(String key, String value)
        {
            Send("{\"" + key + "\": \"" + value + "\" }");
        }
    }
}
