/*
 * Runs the built service in console mode, through its install and uninstall options, and under
 * mono-service. Through its log or printed output, it checks that the service starts, stops and
 * reports bad settings.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FactoryTalk2Nimbus.Tests
{
    // Start, install, uninstall and the service run.
    public class ServiceTests
    {
        [Fact]
        public void ConsoleModeReadsTheIniBesideTheExeAndEnterStopsIt()
        {
            using (var db = new AlarmDatabase())
            using (var service = new ServiceRun("SQLScanRate=1000", "SQLConnectionString=" + db.ConnectionString))
            {
                service.Start();
                service.WaitForLog("FactoryTalk2Nimbus is starting, using " + Path.Combine(service.Dir, "FactoryTalk2Nimbus.INI"));
                service.StopConsole();
            }
        }

        [Fact]
        public void InstallAndUninstallOnceEach()
        {
            using (var service = new ServiceRun())
            {
                // Installing twice or uninstalling twice is expected to fail the second time, when
                // the dash form of the option is used.
                Assert.Contains("FactoryTalk2Nimbus installerades som tjänst", service.Command("/i"));
                Assert.Contains("Could not install service", service.Command("-i"));
                Assert.Contains("FactoryTalk2Nimbus avinstallerades som tjänst", service.Command("/u"));
                Assert.Contains("Could not uninstall service", service.Command("-u"));
            }
        }

        [Fact]
        public void InstalledItRunsUnderMonoServiceAndSigtermStopsIt()
        {
            using (var db = new AlarmDatabase())
            using (var service = new ServiceRun("SQLScanRate=1000", "SQLConnectionString=" + db.ConnectionString))
            {
                service.Command("/i");
                // With --no-daemon, mono-service stays in the foreground, so the started Process
                // is the service itself, and the SIGTERM sent below must end it within 30 seconds.
                Process process = service.Start("mono-service", "--no-daemon -l:service.lock FactoryTalk2Nimbus.exe");
                service.WaitForLog("FactoryTalk2Nimbus was started as a Service");
                service.WaitForLog("FactoryTalk2Nimbus is starting, using");
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                service.WaitForLog("FactoryTalk2Nimbus was stopped (was run as Service)");
                Assert.True(process.WaitForExit(30000));
            }
        }

        [Theory]
        [InlineData("SQLConnectionString=", "SQL Connection string is missing!")]
        [InlineData("SQLTable=AllEvent;--", "SQL Table name is invalid!")]
        [InlineData("ExportMethod=9", "Unknown connection method")]
        public void ABadSettingIsLoggedAndTheServiceStillStops(string setting, string message)
        {
            // Each bad setting is written over its line in the shipped INI. The run must still log
            // the problem and exit on Enter.
            using (var service = new ServiceRun("SQLScanRate=1000", setting))
            {
                service.Start();
                service.WaitForLog(message);
                service.StopConsole();
            }
        }
    }
}
