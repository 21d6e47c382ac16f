using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts a device stand-in of stubs/ on its own loopback address, and ends it.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public readonly string Ip;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "standin_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// What the stand-in printed, a line each: the servo drive prints each shell command it ran.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        private readonly Process process;

        public static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up parent folders from the test binaries until one holds the solution file.
            while (!File.Exists(Path.Combine(dir, "FirmwareUpdate.sln"))) { dir = Path.GetDirectoryName(dir); }
            return dir;
        }

        /// <summary>
        /// Runs the command; {root} in the arguments is the stand-in's own folder.
        /// </summary>
        public StandIn(string ip, string fileName, string arguments, params int[] ports)
        {
            Ip = ip;
            // Redirecting standard output requires UseShellExecute to be false.
            process = Process.Start(new ProcessStartInfo(fileName, arguments.Replace("{root}", Root)) { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) { Output.Enqueue(e.Data); } };
            process.BeginOutputReadLine();
            var deadline = DateTime.Now.AddSeconds(30);
            // Polls every 200 ms, and the test fails if the ports are not all open within 30
            // seconds.
            while (!ports.All(Listening))
            {
                Assert.True(DateTime.Now < deadline, fileName + " stand-in did not start");
                Thread.Sleep(200);
            }
        }

        public static StandIn ServoDrive(string ip, string options)
        {
            // Picks the build of the test run itself, relying on '/'-separated paths.
            string configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            string dll = Path.Combine(RepoRoot(), "stubs", "ServoDrive", "bin", configuration, "net10.0", "ServoDrive.dll");
            // {{root}} yields a literal {root}, which the constructor fills in.
            return new StandIn(ip, "dotnet", $"\"{dll}\" --ip {ip} --root {{root}} {options}", 502, 22, 21);
        }

        public static StandIn EthernetDrive(string ip, string options = "")
        {
            return new StandIn(ip, "bash", $"\"{Path.Combine(RepoRoot(), "stubs", "EthernetDrive", "ethernet_drive.sh")}\" {ip} {{root}} {options}", 21);
        }

        private bool Listening(int port)
        {
            // A completed connect counts as listening, and the client is closed at once.
            try { using (var c = new TcpClient(Ip, port)) { return true; } }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// Trimming the leading slash stops Path.Combine from discarding Root, so /a/b.bin becomes
        /// Root/a/b.bin.
        /// </summary>
        public string DevicePath(string devicePath) => Path.Combine(Root, devicePath.TrimStart('/'));

        public void Dispose()
        {
            // SIGTERM, so the stand-in ends its FTP server too.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            // Waits at most 10 seconds for the process to exit.
            process.WaitForExit(10000);
        }
    }
}
