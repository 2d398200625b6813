/*
 * Drives a real SharingServer over wss with WebApp clients on port 8180 unless the port is taken.
 * Authorization popups are answered with xdotool by window name. xUnit builds a new instance for
 * each test, so each test gets its own connection, server and client list, and Dispose stops the
 * server. Dispose also resets the static UserSessions values that one test changes. ConsoleOutput
 * captures fd 1, which the SharingRunner processes started by ProcessRunner inherit, because
 * ProcessRunner starts them without redirecting their output.
 */
using Newtonsoft.Json.Linq;
using ProcessRunner;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Sellatix.SharingExtension.Tests
{
    /// <summary>
    /// SharingServer with SellatixWebConnectionWSS, as the service joins them, with web apps over wss, the named
    /// pipe, and SharingRunner.exe started by ProcessRunner.
    /// </summary>
    public class SharingServerTests : IDisposable
    {
        /// <summary>
        /// These are substrings for Receive to find, not whole messages. MONITORS matches any
        /// monitor list whose first id is 1.
        /// </summary>
        private const string NOT_SHARING = "{\"isCurrentlySharing\": \"False\" }";
        private const string SHARING = "{\"isCurrentlySharing\": \"True\" }";
        private const string MONITORS = "{\"monitors\":[{\"id\":\"1\"";
        /// <summary>
        /// The pattern goes to xdotool as a regex. ^ and $ make it match the whole popup title
        /// only.
        /// </summary>
        private const string POPUP = "^Desktop sharing authorization$";

        private readonly SellatixWebConnectionWSS _connection = new SellatixWebConnectionWSS();
        private readonly SharingServer _server;
        private readonly List<SellatixWebClient> _clients = new List<SellatixWebClient>();

        public SharingServerTests()
        {
            // Clients are added in the order they connect, so _clients[1] is the second WebApp.
            _connection.ClientConnectedEvent += client => _clients.Add(client);
            _server = new SharingServer(_connection);
        }

        public void Dispose()
        {
            _server.StopServer();
            // UserSessions is static, so these values are set back to one local session so that no
            // later test sees the values set at 684.
            UserSessions.ActiveSessionCount = 1;
            UserSessions.IsActiveSessionRemote = false;
        }

        private WebApp Start()
        {
            Assert.True(_server.StartServer());
            return Connect();
        }

        private static WebApp Connect()
        {
            WebApp webApp = new WebApp();
            // NOT_SHARING is the first state the test waits for after connecting, and any messages
            // before it are dropped.
            Assert.NotNull(webApp.Receive(NOT_SHARING));
            return webApp;
        }

        private static void Ask(WebApp webApp, string language = "en", string desktopName = "Screen 1")
        {
            // JObject.FromObject uses the property names, giving
            // {"method":"askDesktopSharingAuthorization","language":"en","desktopId":"1","desktopName":"Screen
            // 1"}.
            webApp.Send(new { method = "askDesktopSharingAuthorization", language, desktopId = "1", desktopName });
        }

        /// <summary>
        /// The popup answered with the keys, the other web app told of its end; returns the token, if any.
        /// </summary>
        private static string Authorize(WebApp webApp, WebApp other, string keys = "Return")
        {
            Ask(webApp);
            Desktop.Type(POPUP, keys);
            // While the popup is open the other app sees SHARING, and it sees NOT_SHARING once the
            // popup is answered.
            Assert.NotNull(other.Receive(NOT_SHARING));
            // A refusal sends no token, so the 2-second wait returns null and Authorize returns
            // null.
            string token = webApp.Receive("authorizationToken", 2000);
            return token == null ? null : JObject.Parse(token).Value<string>("authorizationToken");
        }

        private static void StartSharing(WebApp webApp, string token, string desktopId = "1")
        {
            // A null token is serialized as JSON null.
            webApp.Send(new { method = "startDesktopSharing", language = "en", mediaUrl = "media", desktopId, desktopName = "Screen 1", authorizationToken = token });
        }

        [Fact]
        public void WebAppConnectsAndDisconnects()
        {
            using (WebApp first = Start())
            {
                Assert.NotNull(first.Receive("{\"isSharingForbidden\": \"False\" }"));
                using (WebApp second = Connect())
                {
                    // Each connect and each disconnect of another app resends isSharingForbidden
                    // to the first app.
                    Assert.NotNull(first.Receive("{\"isSharingForbidden\": \"False\" }"));
                    second.Send(new { method = "sendVersion", version = "2.5" });
                    // sendVersion gets no reply to wait for, so the test sleeps before it reads
                    // the stored version.
                    Thread.Sleep(1000);
                    Assert.Equal("2.5", _clients[1].applicationVersion);
                }
                Assert.NotNull(first.Receive("{\"isSharingForbidden\": \"False\" }"));
            }
        }

        [Fact]
        public void TakenPortMakesTheServerListenOnTheNext()
        {
            // Holding 8180 on loopback makes StartServer fall back to 8181. The finally frees the
            // port even when an assert fails.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 8180);
            taken.Start();
            try
            {
                Assert.True(_server.StartServer());
                using (WebApp webApp = new WebApp(8181))
                    Assert.NotNull(webApp.Receive(NOT_SHARING));
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void GetMonitorsReachesEveryWebApp()
        {
            using (WebApp first = Start())
            using (WebApp second = Connect())
            {
                // A runner that ends before it writes its result leaves the pipe listening.
                using (NamedPipeClientStream runner = new NamedPipeClientStream(".", "sharingPipe", PipeDirection.Out))
                    runner.Connect(3000);
                first.Send(new { method = "getMonitors" });
                Assert.NotNull(first.Receive(MONITORS));
                // The monitor list reaches every connected app, not only the one that asked.
                Assert.NotNull(second.Receive(MONITORS));
            }
        }

        [Fact]
        public void AuthorizationPopupGivesATokenOnYesOnly()
        {
            using (WebApp asking = Start())
            using (WebApp other = Connect())
            {
                Ask(asking, "fr", "Écran 1");
                Assert.NotNull(other.Receive(SHARING));
                // The pattern uses .* in place of the accented letters. It waits up to 20 s for
                // the French window whose name carries the monitor name.
                Desktop.Run("timeout", "20 xdotool search --sync --name \"l'.*cran .* .*cran 1 .* ?\"");
                // Escape triggers CancelButton (No), so no token is sent.
                Desktop.Type("^Autorisation de partage d'.*cran$", "Escape");
                Assert.NotNull(other.Receive(NOT_SHARING));
                Assert.Null(asking.Receive("authorizationToken", 2000));

                // Return triggers AcceptButton (Yes).
                Assert.NotNull(Authorize(asking, other));
                // The checkbox has TabIndex 0 and so holds focus: space ticks it, then Return
                // answers Yes.
                Assert.NotNull(Authorize(asking, other, "space Return"));
                // With "don't ask" ticked, this request gets a token without any popup, so nothing
                // is typed.
                Ask(asking);
                Assert.NotNull(asking.Receive("authorizationToken", 2000));
            }
        }

        [Fact]
        public void SharingStartsWithItsTokenOnlyPausesAndStops()
        {
            using (WebApp sharing = Start())
            using (WebApp other = Connect())
            using (ConsoleOutput console = new ConsoleOutput())
            {
                string token = Authorize(sharing, other);
                // A null token and a wrong token must both fail to start a sharing. The other app
                // seeing no SHARING within 3 s proves it.
                StartSharing(sharing, null);
                StartSharing(sharing, "wrong");
                Assert.Null(other.Receive(SHARING, 3000));

                StartSharing(sharing, token);
                Assert.NotNull(other.Receive(SHARING));
                Assert.True(console.WaitFor("SharingApiWrapper: sharing started of monitor 1 (Screen 1) to media"));
                Assert.True(console.WaitFor("SharingApiWrapper: monitor 1 highlighted"));

                sharing.Send(new { method = "pauseDesktopSharing" });
                Assert.True(console.WaitFor("SharingApiWrapper: sharing paused"));

                // Stopping resends the monitor list to both apps and NOT_SHARING to the other.
                sharing.Send(new { method = "stopDesktopSharing" });
                Assert.NotNull(sharing.Receive(MONITORS));
                Assert.NotNull(other.Receive(MONITORS));
                Assert.NotNull(other.Receive(NOT_SHARING));
            }
        }

        [Fact]
        public void EngineErrorReachesTheAskingWebAppAlone()
        {
            using (WebApp sharing = Start())
            using (WebApp other = Connect())
            {
                // No monitor has id 9, so the runner reports ERROR_UNKNOWN_MONITOR 9.
                StartSharing(sharing, Authorize(sharing, other), "9");
                Assert.NotNull(sharing.Receive("ERROR_UNKNOWN_MONITOR 9"));
                Assert.Null(other.Receive("ERROR_UNKNOWN_MONITOR", 2000));
            }
        }

        [Fact]
        public void TrayStopItemEndsTheSharing()
        {
            using (WebApp sharing = Start())
            using (WebApp other = Connect())
            using (ConsoleOutput console = new ConsoleOutput())
            using (System.Diagnostics.Process tray = System.Diagnostics.Process.Start("trayer", "--edge top --align left --widthtype pixel --width 100 --height 24"))
            {
                try
                {
                    StartSharing(sharing, Authorize(sharing, other));
                    Assert.True(console.WaitFor("SharingApiWrapper: monitor 1 highlighted"));
                    Desktop.Run("timeout", "20 xdotool search --sync --name \"^Desktop sharing in progress$\"");
                    // 12,12 falls inside that tray. A right click there opens the menu, and the
                    // left click one second later picks its item.
                    Desktop.Run("xdotool", "mousemove 12 12 click 3 sleep 1 mousemove 50 24 click 1");
                    Assert.NotNull(other.Receive(MONITORS));
                    Assert.NotNull(other.Receive(NOT_SHARING));
                }
                finally
                {
                    // The finally kills the tray even when an assert fails, so it does not outlive
                    // the test.
                    tray.Kill();
                }
            }
        }

        [Fact]
        public void DisconnectOfTheSharingWebAppStopsTheSharing()
        {
            using (WebApp other = Start())
            using (ConsoleOutput console = new ConsoleOutput())
            {
                // Disposing this WebApp closes its socket while it is sharing, which must end the
                // sharing for the other app.
                using (WebApp sharing = Connect())
                {
                    StartSharing(sharing, Authorize(sharing, other));
                    Assert.True(console.WaitFor("SharingApiWrapper: monitor 1 highlighted"));
                }
                Assert.NotNull(other.Receive(MONITORS));
                Assert.NotNull(other.Receive(NOT_SHARING));

                using (WebApp asking = Connect())
                {
                    Ask(asking);
                    Assert.NotNull(other.Receive(SHARING));
                    // The popup must be open before the asking app disconnects. That disconnect
                    // then has to bring back NOT_SHARING.
                    Desktop.Run("timeout", "20 xdotool search --sync --name \"" + POPUP + "\"");
                }
                Assert.NotNull(other.Receive(NOT_SHARING));
            }
        }

        [Fact]
        public void SharingIsForbiddenWithSeveralOrRemoteSessions()
        {
            // Two active sessions make sharing forbidden.
            UserSessions.ActiveSessionCount = 2;
            using (WebApp webApp = Start())
            {
                Assert.NotNull(webApp.Receive("{\"isSharingForbidden\": \"True\" }"));
                webApp.Send(new { method = "getMonitors" });
                Ask(webApp);
                // "{" matches any JSON message, so this asserts that neither getMonitors nor the
                // request got any reply within 3 s.
                Assert.Null(webApp.Receive("{", 3000));

                UserSessions.ActiveSessionCount = 1;
                UserSessions.IsActiveSessionRemote = true;
                // A remote active session is also forbidden. The new connection makes the server
                // resend isSharingForbidden to the first app.
                using (Connect())
                    Assert.NotNull(webApp.Receive("{\"isSharingForbidden\": \"True\" }"));
            }
        }
    }
}
