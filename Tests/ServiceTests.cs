/*
 * Runs the built programs as separate processes and checks what they print and send. The first
 * test starts the service under mono-service and reads its output until it logs its port. It then
 * connects a WebApp there, asks for the version, sends SIGTERM and checks the socket closing, the
 * exit code and the log. The other tests create the "sharingPipe" server first, start
 * SharingRunner.exe with their arguments, and parse the JSON it writes to the pipe.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Sellatix.SharingExtension.Tests
{
    /// <summary>
    /// The two programs as they are started: the service under mono-service, SharingRunner from a command line.
    /// </summary>
    public class ServiceTests
    {
        private static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public async Task ServiceStartsServesItsVersionAndStopsOnSigterm()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono-service", "--no-daemon SellatixSharingExtension.exe");
            startInfo.WorkingDirectory = BuildFolder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process service = Process.Start(startInfo))
            {
                string log = "";
                Match started;
                // Group 1 captures the port, so "listening on port 8181" connects the WebApp to
                // 8181. At end of output ReadLine keeps returning null, so the NotNull check ends
                // the test instead of looping forever.
                while (!(started = Regex.Match(log, @"\[SellatixWebConnection\] Websocket server started, listening on port (\d+)")).Success)
                {
                    string line = service.StandardOutput.ReadLine();
                    Assert.NotNull(line);
                    log += line + "\n";
                }
                // Draining the remaining output in the background keeps the service from blocking
                // on a full output pipe, and keeps the later lines for the checks after exit.
                Task<string> rest = service.StandardOutput.ReadToEndAsync();

                using (WebApp webApp = new WebApp(int.Parse(started.Groups[1].Value)))
                {
                    // Receive drops every message before the one it finds, so these two checks
                    // also require the service to send isCurrentlySharing before
                    // isSharingForbidden.
                    Assert.NotNull(webApp.Receive("{\"isCurrentlySharing\": \"False\" }"));
                    Assert.NotNull(webApp.Receive("{\"isSharingForbidden\": \"False\" }"));
                    webApp.Send(new { method = "getVersion" });
                    Assert.NotNull(webApp.Receive("{\"version\": \"" + typeof(SharingServer).Assembly.GetName().Version + "\" }"));

                    // SIGTERM must make the service close the socket on its own side (Closed is
                    // set) and exit with 0.
                    Desktop.Run("kill", "-TERM " + service.Id);
                    Assert.True(webApp.Closed.Wait(20000));
                }
                Assert.True(service.WaitForExit(20000));
                Assert.Equal(0, service.ExitCode);
                // The read task completes only when the service's output ends, so this wait comes
                // after WaitForExit.
                log += await rest;
                Assert.Contains("[SharingState] Set sharing state stopped", log);
                Assert.Contains("[SharingApp] <<<<<<<<<<<<<<<<<<<<<<<<< Sharing service EXIT", log);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("unknownCommand")]
        public void SharingRunnerWithoutAKnownCommandSendsBadArgument(string arguments)
        {
            // With no action while running, the runner must reject the arguments, write its error
            // to the pipe and exit on its own.
            string message = RunSharingRunner(arguments, sharingRunner => { });
            Assert.Equal("-1", JObject.Parse(message).Value<string>("RequesterId"));
            Assert.Equal("ERROR_BAD_ARG_IN_SHARING_RUNNER", JObject.Parse(message).Value<string>("Error"));
        }

        [Fact]
        public void SharingRunnerJustHighlightStartsASharingUntilStopped()
        {
            // The test process sets the shared sharing state to ongoing before the runner starts,
            // and sets it to stopped only after both output lines. The runner's result is then
            // read from the pipe.
            SharingState sharingState = new SharingState();
            sharingState.Initialize();
            sharingState.SetSharingStateOngoing();
            // The inner quotes pass CMD JUSTHIGHLIGHT to the runner as a single argument that
            // holds a space.
            string message = RunSharingRunner("\"CMD JUSTHIGHLIGHT\"", sharingRunner =>
            {
                ReadUntil(sharingRunner, "SharingApiWrapper: sharing started of monitor 1 (JUSTHIGHLIGHT) to mediaurl");
                ReadUntil(sharingRunner, "SharingApiWrapper: monitor 1 highlighted");
                sharingState.SetSharingStateStopped();
            });
            Assert.Equal("1", JObject.Parse(message)["monitors"][0].Value<string>("id"));
        }

        private static void ReadUntil(Process process, string line)
        {
            string read;
            // A line must match exactly. A null read means the runner's output ended first, and
            // the assert fails the test rather than spinning.
            while ((read = process.StandardOutput.ReadLine()) != line)
                Assert.NotNull(read);
        }

        /// <summary>
        /// Runs SharingRunner.exe as from a command line, and returns what it sends over the named pipe.
        /// </summary>
        private static string RunSharingRunner(string arguments, Action<Process> whileRunning)
        {
            // The pipe server must exist before the runner starts so that the runner can connect
            // to it. Only one server of this name can listen, and Helpers turns off parallel
            // tests.
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("sharingPipe", PipeDirection.In))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(BuildFolder, "SharingRunner.exe"), arguments);
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                using (Process sharingRunner = Process.Start(startInfo))
                {
                    // The action runs before the wait for the pipe connection, because the
                    // JUSTHIGHLIGHT runner writes to the pipe only after the action has stopped
                    // the sharing.
                    whileRunning(sharingRunner);
                    Assert.True(pipe.WaitForConnectionAsync().Wait(20000));
                    // ReadToEnd returns once the runner closes its end of the pipe, which gives
                    // the whole message.
                    string message = new StreamReader(pipe).ReadToEnd();
                    Assert.True(sharingRunner.WaitForExit(20000));
                    return message;
                }
            }
        }
    }
}
