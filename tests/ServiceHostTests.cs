using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The built Service.exe in a folder of its own, run as the README runs it.
    /// </summary>
    public class ServiceHostTests
    {
        private static string CopyOfService()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cid-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only .dll files and Service.exe are copied. The config is therefore the one
            // RunService writes, and whatever the service writes lands in this folder.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith("Service.exe")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return dir;
        }

        private static Process Run(ProcessStartInfo start)
        {
            // Redirecting standard output needs UseShellExecute set to false.
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        private static Process RunService(string dir)
        {
            File.WriteAllText(Path.Combine(dir, "Service.exe.config"), "<configuration><appSettings><add key=\"TCPPort\" value=\"17779\" /><add key=\"LogServer\" value=\"127.0.0.1:18779\" /></appSettings></configuration>");
            // -d sets the working folder and -l the lock file, both inside the copy.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--debug -d:" + dir + " -l:" + dir + "/service.lock Service.exe");
            // ServiceFixture may have set CID_WMI_DEVICES in this process. With it removed, the
            // service's WMI queries find no devices, which leads to the "NO IDENTIFIERS AT
            // STARTUP" warning.
            start.EnvironmentVariables.Remove("CID_WMI_DEVICES");
            // Mono's EventLog then writes entries as files under the copy's eventlog folder, which
            // EventLog reads back.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + dir + "/eventlog";
            return Run(start);
        }

        private static string EventLog(string dir)
        {
            // Gives an empty string while the folder does not exist yet, so polling callers simply
            // see no match.
            return Directory.Exists(dir + "/eventlog") ? string.Concat(Directory.GetFiles(dir + "/eventlog", "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
        }

        [Fact]
        public void ServiceStartsUnderMonoServiceAndStopsOnSigterm()
        {
            string dir = CopyOfService();
            string config = Path.Combine(dir, "Service.exe.config");

            using (LogListener log = new LogListener("127.0.0.1:18779"))
            using (Process service = RunService(dir))
            {
                log.WaitFor("ServiceStartingLogEntry", e => true);
                log.WaitFor("ServiceWarningLogEntry", e => (string)e["Data"] == "NO IDENTIFIERS AT STARTUP");
                // The running service adds this key to its own config file.
                Assert.Contains("key=\"ServiceId\"", File.ReadAllText(config));
                using (TcpClient client = Wait.Connect(17779))
                    log.WaitFor("TcpClientConnectedLogEntry", e => true);

                // mono-service treats SIGTERM as a service stop. The stop must log exactly one
                // ServiceStoppingLogEntry and end the process within 15 s.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();

                Assert.True(service.WaitForExit(15000));
                Assert.Single(log.All("ServiceStoppingLogEntry"));
            }
            Assert.Contains("Collecting IDentifier Service started.", EventLog(dir));
            Assert.Contains("Collecting IDentifier Service stopped.", EventLog(dir));
        }

        [Fact]
        public void ServiceWithItsTcpPortInUseRunsOn()
        {
            string dir = CopyOfService();
            // Holding 17779 on every address keeps the service's own TCP listener from binding it.
            TcpListener taken = new TcpListener(IPAddress.Any, 17779);
            taken.Start();
            try
            {
                using (LogListener log = new LogListener("127.0.0.1:18779"))
                using (Process service = RunService(dir))
                {
                    // A heartbeat, and the process still running a second later, show that the
                    // service carries on without its TCP server.
                    log.WaitFor("ServiceHeartbeatLogEntry", e => true);
                    Assert.False(service.WaitForExit(1000));
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(15000));
                    Assert.Single(log.All("ServiceStoppingLogEntry"));
                }
            }
            finally
            {
                // Frees the port even when an assertion fails, so later tests can use it.
                taken.Stop();
            }
        }

        [Fact]
        public void ServiceStoppedBeforeItHasStartedStopsCleanly()
        {
            string dir = CopyOfService();
            using (Process service = RunService(dir))
            {
                // This text is logged during the delay before start, so the SIGTERM lands before
                // the service has started.
                Assert.True(Wait.Until(() => EventLog(dir).Contains("starting in 5000 ms")));
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(15000));
            }
            Assert.Contains("Collecting IDentifier Service stopped.", EventLog(dir));
            Assert.DoesNotContain("Collecting IDentifier Service started.", EventLog(dir));
        }

        [Fact]
        public void InstallerSetsTheRecoveryOptionsThroughSc()
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the build folder until it finds a folder that holds a stubs subfolder.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe Service.exe") { WorkingDirectory = CopyOfService() };
            // With stubs first on PATH, the sc the installer runs is the one in that folder.
            start.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + start.EnvironmentVariables["PATH"];

            using (Process installutil = Run(start))
            {
                string output = installutil.StandardOutput.ReadToEnd();
                installutil.WaitForExit();

                Assert.Equal(0, installutil.ExitCode);
                // sc's actions are in milliseconds, so this line means restart after 60000 ms,
                // with reset= 0.
                Assert.Contains("sc failure \"Collecting IDentifier Service\" reset= 0 actions= restart/60000", output);
            }
        }
    }
}
