// Stand-in for the WebSocket server library Fleck, which the package registry does not serve: only the
// members that SellatixWebConnectionWSS and SellatixWebClient call, handing the WebSocket work on to the
// served package WebSocketSharp-netstandard.
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;
        /// <summary>
        /// By default this stub logs nothing, while Fleck's default LogAction writes messages at or
        /// above Level to the console.
        /// </summary>
        public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) => { };

        internal static void Log(LogLevel level, string message, Exception ex = null)
        {
            if (level >= Level)
                LogAction(level, message, ex);
        }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        void Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly Uri _location;
        private WebSocketSharp.Server.WebSocketServer _server;

        public WebSocketServer(string location)
        {
            _location = new Uri(location);
            SupportedSubProtocols = new string[0];
        }

        public X509Certificate2 Certificate { get; set; }
        public string[] SupportedSubProtocols { get; set; }
        public bool IsSecure { get { return _location.Scheme == "wss" && Certificate != null; } }

        public void Start(Action<IWebSocketConnection> config)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(_location.Host), _location.Port, IsSecure);
            if (IsSecure)
            {
                _server.SslConfiguration.ServerCertificate = Certificate;
                _server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            }
            _server.Log.Output = (data, file) => FleckLog.Log(ToFleckLevel(data.Level), data.Message);
            _server.Log.Level = WebSocketSharp.LogLevel.Trace;
            _server.AddWebSocketService<Session>("/", session =>
            {
                // The stub always answers with the first supported sub-protocol, whatever the
                // client asked for, while Fleck negotiates and fails the handshake when no
                // protocol matches.
                session.Protocol = SupportedSubProtocols.Length > 0 ? SupportedSubProtocols[0] : "";
                config(session.Connection);
            });
            try
            {
                _server.Start();
            }
            catch (InvalidOperationException e) when (e.InnerException is SocketException)
            {
                // Fleck lets the listening socket's own error through, so a taken port reads as one.
                throw e.InnerException;
            }
            FleckLog.Log(LogLevel.Info, "Server started at " + _location);
        }

        public void Dispose()
        {
            if (_server != null)
                _server.Stop();
        }

        private static LogLevel ToFleckLevel(WebSocketSharp.LogLevel level)
        {
            switch (level)
            {
                case WebSocketSharp.LogLevel.Trace:
                case WebSocketSharp.LogLevel.Debug:
                    return LogLevel.Debug;
                case WebSocketSharp.LogLevel.Info:
                    return LogLevel.Info;
                case WebSocketSharp.LogLevel.Warn:
                    return LogLevel.Warn;
                default:
                    return LogLevel.Error;
            }
        }
    }

    internal class Session : WebSocketBehavior
    {
        internal readonly Connection Connection;

        public Session()
        {
            Connection = new Connection(this);
        }

        internal void SendText(string message) { Send(message); }

        internal void CloseAsync() { Context.WebSocket.CloseAsync(); }

        protected override void OnOpen() { Connection.OnOpen(); }

        protected override void OnMessage(MessageEventArgs e) { Connection.OnMessage(e.Data); }

        protected override void OnClose(CloseEventArgs e) { Connection.OnClose(); }

        protected override void OnError(ErrorEventArgs e) { Connection.OnError(e.Exception); }
    }

    internal class Connection : IWebSocketConnection
    {
        private readonly Session _session;

        internal Connection(Session session)
        {
            _session = session;
            OnOpen = () => { };
            OnClose = () => { };
            OnMessage = message => { };
            OnError = error => { };
        }

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public Action<Exception> OnError { get; set; }

        public void Send(string message) { _session.SendText(message); }

        // As in Fleck, closing returns at once and OnClose follows on the connection's own thread.
        public void Close() { _session.CloseAsync(); }
    }
}
