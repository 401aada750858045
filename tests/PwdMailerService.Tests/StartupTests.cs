/*
 * Runs the mailer service's startup paths as xUnit tests. The cases cover hosting the service
 * under mono-service without a licence, writing configuration while the database is unreachable,
 * registering this host's IP, and running the request polling loop. Private members are driven by
 * name through the Harness helpers. Results are checked in the error log, event log, database
 * tables and a captured SMTP inbox. Most tests call Reset first, and the database test calls it
 * again at the end so its altered connection settings don't carry into later tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FT.NetNetLicenseBL;
using Xunit;
using static PwdMailerService.Tests.Harness;
using Service = PwdMailerService.PwdMailerService;

namespace PwdMailerService.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Starts the real service host in a separate process, so the licence check runs inside
        /// OnStart rather than through a direct call.
        /// </summary>
        [Fact]
        public void ServiceStartedUnderMonoServiceRefusesWithoutLicence()
        {
            string strLock = Path.Combine(OutDir, "mailer.lock");
            // Removes a lock file left by an earlier run, so the host starts from a clean state.
            File.Delete(strLock);
            File.Copy("/usr/lib/mono/4.5/mono-service.exe", Path.Combine(OutDir, "mono-service.exe"), true);
            // -l names the lock file and -d the working directory that mono-service uses.
            Process host = Process.Start(new ProcessStartInfo("mono", "mono-service.exe -l:" + strLock + " -d:" + OutDir + " PwdMailerService.exe") { WorkingDirectory = OutDir, UseShellExecute = false });
            try
            {
                // Polls before asserting, because the host writes its logs from another process at
                // its own pace.
                WaitFor(() => ErrorLogText().Contains("License doesn't verified. Service is going to STOP..."));
                Assert.Contains("License could not be verified", ErrorLogText());
                Assert.Contains(EventLogMessages(), m => m.Contains("OnStart : License doesn't verified. Service is going to STOP..."));
            }
            finally
            {
                // SIGTERM asks mono-service to stop the service, and the 20-second wait asserts
                // that the host really exits. This runs even if an assertion above failed.
                Process.Start("kill", "-TERM " + host.Id).WaitForExit();
                Assert.True(host.WaitForExit(20000));
            }
        }

        [Fact]
        public void ConfigurationLoadsIntoDatFileAndGivesUpWhileDatabaseIsDown()
        {
            Reset();
            File.Delete(Path.Combine(OutDir, "SingleConStrings.DAT"));
            Service service = LicensedService();
            // By this point LicensedService has written the configuration file, including the SMTP
            // address.
            Assert.Contains("SMTP_SERVER_IPADDR=127.0.0.1", File.ReadAllText(Service.sConfigPath));

            // Targets a port where no server is expected, with 2 checks 1 second apart. The
            // elapsed time of at least 2 × 1 = 2 seconds shows that the retries waited before
            // returning false.
            SetConnectionString("Server=127.0.0.1;Port=3399;Database=WebAdmin;Uid=webadmin;Pwd=webadmin;");
            SetAppSetting("DBCheckCount", "2");
            SetAppSetting("DBCheckRetryDuration", "1");
            Stopwatch watch = Stopwatch.StartNew();
            Assert.False((bool)Call(service, "EnsureDBConnectionAndPopulateConfig", Service.sConfigPath, new List<Feature>()));
            Assert.InRange(watch.Elapsed.TotalSeconds, 2, 30);
            // Restores the default settings so later tests reach the working database.
            Reset();
        }

        [Fact]
        public void IPCheckRegistersThisHostAndRefusesAnotherOneWithAnAlertMail()
        {
            Reset();
            Service service = LicensedService();
            // A successful check records this host's IP with nStatus 1, and OnStop clears it from
            // the running list.
            Assert.True((bool)Call(service, "EnableIPCheck"));
            string strIP = Get<string>(service, "sMailerServiceIP");
            Assert.Equal(1, Convert.ToInt32(Sql("SELECT nStatus FROM tbl_WAMailerService WHERE sMailerServiceIP = @p0", strIP).Rows[0][0]));
            Call(service, "OnStop");
            Assert.Equal(0, Sql("CALL stp_WAGetRunningMailerService()").Rows.Count);

            // Another host's running row makes EnableIPCheck fail and sends an alert mail naming
            // that host.
            Sql("INSERT INTO tbl_WAMailerService (sMailerServiceIP, nStatus) VALUES ('203.0.113.7', 1)");
            Assert.False((bool)Call(LicensedService(), "EnableIPCheck"));
            WaitFor(() => Smtp.Messages.Any(m => m.Contains("Mailer Service is already running at : 203.0.113.7")));
        }

        [Fact]
        public void PollingLoopResetsWorkInProgressAndProcessesPendingRowsWithTheirStatus()
        {
            Reset();
            Service service = LicensedService();
            int iUserId = AddUser("poller");
            // A request left at status 1 is put back to 0 by UpdateWIPRequests before polling
            // starts.
            int iLeftInProgress = AddRequest(iUserId, OperationId.SendPassword, iStatus: 1);
            Call(service, "UpdateWIPRequests");
            Assert.Equal(0, Convert.ToInt32(Request(iLeftInProgress)["nStatus"]));
            int iOld = AddRequest(iUserId, OperationId.SendPassword, iAgeMinutes: 200);
            int iPrintLater = AddRequest(iUserId, OperationId.SendPassword, iPrintMode: 0);

            Thread thStart = new Thread(() => Call(service, "StartMailerService")) { IsBackground = true };
            // Sets the service's private thStart field to this thread so the service refers to the
            // running loop.
            service.GetType().GetField("thStart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(service, thStart);
            thStart.Start();
            try
            {
                // Finishes once no request is left at status 0 or 1. OnStop in finally stops the
                // loop even if the wait fails.
                WaitFor(() => Sql("SELECT * FROM tbl_WAServiceRequest WHERE nStatus IN (0, 1)").Rows.Count == 0);
            }
            finally
            {
                Call(service, "OnStop");
            }
            // Inside the retry window the retry flag is set; outside it, cleared.
            Assert.Equal(new[] { 4, 1 }, new[] { Convert.ToInt32(Request(iLeftInProgress)["nStatus"]), Convert.ToInt32(Request(iLeftInProgress)["nRetryFlag"]) });
            Assert.Equal(new[] { 4, 0 }, new[] { Convert.ToInt32(Request(iOld)["nStatus"]), Convert.ToInt32(Request(iOld)["nRetryFlag"]) });
            Assert.Equal(3, Convert.ToInt32(Request(iPrintLater)["nStatus"]));
            // Each of the three requests produces one mail carrying the password text.
            Assert.Equal(3, Smtp.Messages.Count(m => m.Contains("Password: Secret12")));
        }
    }
}
