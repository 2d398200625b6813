/*
 * Contract between the web-client side and the sharing server. Requests from connected web clients
 * arrive as the seven events below, and the server answers through the send and sharing-tracking
 * methods. SharingServer subscribes to every event in its constructor and calls the methods from
 * its handlers and helper-process callbacks.
 */
namespace Sellatix.SharingExtension
{
    public interface ISellatixWebConnection
    {
        event ClientConnectionHandler ClientConnectedEvent;
        event GetMonitorsRequestHandler GetMonitorsRequestEvent;
        event StartSharingRequestHandler StartSharingRequestEvent;
        event StopSharingRequestHandler StopSharingRequestEvent;
        event PauseSharingRequestHandler PauseSharingRequestEvent;
        event ClientConnectionHandler ClientDisconnectedEvent;
        event AskDesktopSharingAuthorizationRequestHandler AskDesktopSharingAuthorizationRequestEvent;

        /// <summary>
        /// Returning false makes SharingServer.StartServer return false and skip creating the
        /// shared stop and pause events.
        /// </summary>
        bool StartWaitingForConnections();
        void CloseAllConnections();
        void SendMessageToAllOtcwebClientConnected(string message);
        void SendToOtcwebClientConnectedThatIsCurrentlySharing(string message);
        void SendSharingForbiddenStateToAllOtcwebClientConnected(bool isSharingForbidden);
        void SendErrorToOtcwebClient(string otcwebClientId, string error);
        void AuthorizeSharingForOtcwebClient(string clientId);
        void DisplaySharingPopupForOtcwebClient(string clientId, bool hasToDisplayPopup);
        /// <summary>
        /// SharingServer calls this both after a sharing process starts and after an authorization
        /// popup process starts. The recorded client therefore covers either phase, and
        /// GetSharingOtcwebClient returns it to the disconnect handler.
        /// </summary>
        void SetSharingStarted(SellatixWebClient otcwebClient);
        void SetSharingStopped();
        SellatixWebClient GetSharingOtcwebClient();
        void RemoveDisconnectedOtcwebClient(SellatixWebClient disconnectedClient);
        bool HasSharingOngoing();
    }

    public delegate void ClientConnectionHandler(SellatixWebClient otcwebClient);
    public delegate void GetMonitorsRequestHandler();
    /// <summary>
    /// authorizationToken is checked on the client with IsAuthorisationTokenValid before any
    /// sharing process is launched.
    /// </summary>
    public delegate void StartSharingRequestHandler(SellatixWebClient otcwebClient, string language, string mediaUrl, string desktopId, string desktopName, string authorizationToken);
    public delegate void StopSharingRequestHandler();
    public delegate void PauseSharingRequestHandler();
    public delegate void AskDesktopSharingAuthorizationRequestHandler(SellatixWebClient otcwebClient, string language, string desktopId, string desktopName);
}
