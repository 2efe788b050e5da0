using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith("Service.exe")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return dir;
        }

        private static Process Run(ProcessStartInfo start)
        {
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        [Fact]
        public void ServiceStartsUnderMonoServiceAndStopsOnSigterm()
        {
            string dir = CopyOfService();
            string config = Path.Combine(dir, "Service.exe.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"TCPPort\" value=\"17779\" /><add key=\"LogServer\" value=\"127.0.0.1:18779\" /></appSettings></configuration>");
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--debug -d:" + dir + " -l:" + dir + "/service.lock Service.exe");
            start.EnvironmentVariables.Remove("CID_WMI_DEVICES");
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + dir + "/eventlog";

            using (LogListener log = new LogListener("127.0.0.1:18779"))
            using (Process service = Run(start))
            {
                log.WaitFor("ServiceStartingLogEntry", e => true);
                log.WaitFor("ServiceWarningLogEntry", e => (string)e["Data"] == "NO IDENTIFIERS AT STARTUP");
                Assert.Contains("key=\"ServiceId\"", File.ReadAllText(config));
                using (TcpClient client = Wait.Connect(17779))
                    log.WaitFor("TcpClientConnectedLogEntry", e => true);

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();

                Assert.True(service.WaitForExit(15000));
                Assert.Single(log.All("ServiceStoppingLogEntry"));
            }
            string eventLog = string.Concat(Directory.GetFiles(dir + "/eventlog", "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Contains("Collecting IDentifier Service started.", eventLog);
            Assert.Contains("Collecting IDentifier Service stopped.", eventLog);
        }

        [Fact]
        public void InstallerSetsTheRecoveryOptionsThroughSc()
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe Service.exe") { WorkingDirectory = CopyOfService() };
            start.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + start.EnvironmentVariables["PATH"];

            using (Process installutil = Run(start))
            {
                string output = installutil.StandardOutput.ReadToEnd();
                installutil.WaitForExit();

                Assert.Equal(0, installutil.ExitCode);
                Assert.Contains("sc failure \"Collecting IDentifier Service\" reset= 0 actions= restart/60000", output);
            }
        }
    }
}
