using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sellatix.SharingExtension.Tests
{
    /// <summary>
    /// The web app: a wss client with the sub-protocol otcweb that keeps every message it receives.
    /// </summary>
    class WebApp : IDisposable
    {
        private readonly WebSocket _socket;
        private readonly BlockingCollection<string> _received = new BlockingCollection<string>();
        public readonly ManualResetEventSlim Closed = new ManualResetEventSlim();

        public WebApp(int port = 8180)
        {
            _socket = new WebSocket("wss://127.0.0.1:" + port, "otcweb");
            _socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            _socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            _socket.OnMessage += (sender, e) => _received.Add(e.Data);
            _socket.OnClose += (sender, e) => Closed.Set();
            _socket.Connect();
            Assert.Equal(WebSocketState.Open, _socket.ReadyState);
        }

        public void Send(object message)
        {
            _socket.Send(JObject.FromObject(message).ToString());
        }

        /// <summary>
        /// The next message that holds the text, the ones before it dropped; null when none comes in time.
        /// </summary>
        public string Receive(string text, int timeoutMs = 20000)
        {
            Stopwatch waited = Stopwatch.StartNew();
            string message;
            while (_received.TryTake(out message, Math.Max(0, timeoutMs - (int)waited.ElapsedMilliseconds)))
            {
                if (message.Contains(text))
                    return message;
            }
            return null;
        }

        public void Dispose()
        {
            _socket.Close();
        }
    }

    /// <summary>
    /// The person at the screen, on the display that the tests run on.
    /// </summary>
    static class Desktop
    {
        /// <summary>
        /// Waits for the window whose name matches, then types the keys into it.
        /// </summary>
        public static void Type(string windowName, string keys)
        {
            string window = Run("timeout", "20 xdotool search --sync --name \"" + windowName + "\"").Split('\n')[0];
            Thread.Sleep(500);
            Run("xdotool", "windowfocus --sync " + window + " key --delay 100 " + keys);
        }

        public static string Run(string program, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " " + arguments + " failed");
                return output.Trim();
            }
        }
    }

    /// <summary>
    /// Sends what this process and the processes that it starts write to the console to a file, while it lives.
    /// </summary>
    class ConsoleOutput : IDisposable
    {
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags, int mode);

        private const int O_WRONLY_CREAT_TRUNC = 0x1 | 0x40 | 0x200;
        private readonly string _path = Path.GetTempFileName();
        private readonly int _savedStdout;

        public ConsoleOutput()
        {
            Console.Out.Flush();
            _savedStdout = dup(1);
            int file = open(_path, O_WRONLY_CREAT_TRUNC, Convert.ToInt32("644", 8));
            dup2(file, 1);
            close(file);
        }

        public bool WaitFor(string text, int timeoutMs = 20000)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!File.ReadAllText(_path).Contains(text))
            {
                if (waited.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            Console.Out.Flush();
            dup2(_savedStdout, 1);
            close(_savedStdout);
        }
    }
}
