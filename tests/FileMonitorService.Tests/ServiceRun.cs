/*
 * Builds a home folder with copies of the service and its libraries and a config pointing at the
 * watched folder, the site, an empty web and the Monitor list. The constructor then starts
 * mono-service and returns only once the start message is in the event log. Tests check results
 * through List, Items and Logged, send raw commands to port 9096 with Send, and end the process
 * with Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.SharePoint;
using Xunit;

namespace FileMonitorService.Tests
{
    /// <summary>Tests that open port 9096 run one at a time.</summary>
    [CollectionDefinition("Port 9096")]
    public class Port9096
    {
    }

    /// <summary>FileMonitorService.exe under mono-service, with its own folder, site and event log.</summary>
    sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Home exists when Folder, Site and
        /// the log path are derived from it.
        /// </summary>
        public readonly string Home = Wait.FreshFolder(), Folder, Site;
        private readonly string log;
        private readonly Process process;

        public ServiceRun(string site = null)
        {
            Folder = Directory.CreateDirectory(Path.Combine(Home, "watched")).FullName;
            // By default the site URL ends in the home folder's name, so runs with different homes
            // get different lists.
            Site = site ?? "http://localhost/" + Path.GetFileName(Home);
            log = Path.Combine(Home, "log");
            // The service gets the same Microsoft.SharePoint.dll the tests load, so both sides
            // read and write the same list.
            foreach (string file in new[] { "FileMonitorService.exe", "FileMonitor.dll", "Microsoft.SharePoint.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Home, file));
            File.WriteAllText(Path.Combine(Home, "FileMonitorService.exe.config"), string.Format(
                "<configuration><appSettings><add key='FileMonitorDirectory' value='{0}'/><add key='MossSite' value='{1}'/>"
                + "<add key='MossWeb' value=''/><add key='MonitorList' value='Monitor'/><add key='MonitorHost' value='localhost'/></appSettings></configuration>",
                Folder, Site));
            // --no-daemon keeps the service in this process, so Kill stops it; -l puts its lock
            // file in Home.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock FileMonitorService.exe")
            {
                WorkingDirectory = Home,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Has Mono map Windows-style paths, with backslashes and any letter case, onto the
            // file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Has Mono's EventLog write its entries as files under log, which Logged searches.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + log;
            process = Process.Start(start);
            // Output is drained into an empty handler so the service never blocks on a full output
            // pipe.
            process.OutputDataReceived += delegate { };
            process.BeginOutputReadLine();
            Wait.Until(() => Logged("Monitor Started successfully"), "service started");
        }

        public SPList List
        {
            get { return new SPSite(Site).OpenWeb("").Lists["Monitor"]; }
        }

        /// <summary>Each item of the list as "folder|title|type".</summary>
        public string[] Items()
        {
            // The folder part of each URL, for example "Lists/Monitor/sub" for
            // "Lists/Monitor/sub/b.txt"; sorting keeps the order fixed for comparisons.
            return List.Items.Select(i => Path.GetDirectoryName(i.Url) + "|" + i["标题"] + "|" + i.FileSystemObjectType).OrderBy(s => s).ToArray();
        }

        public bool Logged(string text)
        {
            // GetFiles throws on a missing folder, so a missing log folder counts as nothing
            // logged yet.
            return Directory.Exists(log) && Directory.GetFiles(log, "*.log", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains(text));
        }

        /// <summary>Sends command from the address from; with reset, the connection ends in a reset.</summary>
        public static void Send(string command, string from = "127.0.0.1", bool reset = false)
        {
            Wait.Until(() =>
            {
                using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    client.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
                    client.Connect(IPAddress.Loopback, 9096);
                    // Lingering with a zero timeout makes the close reset the connection instead
                    // of ending it normally.
                    client.LingerState = new LingerOption(reset, 0);
                    client.Send(Encoding.UTF8.GetBytes(command));
                }
                return true;
            }, "sent " + command);
        }

        public void Dispose()
        {
            // Waiting for the exit ensures the port and files are free before the next run.
            process.Kill();
            process.WaitForExit();
        }
    }
}
