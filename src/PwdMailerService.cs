/*
 * Runs a Windows service that polls the WebAdmin database for pending service requests and handles
 * each row on the thread pool, choosing the work by the row's operation id. OnStart verifies the
 * license and writes the configuration file, can claim this host's IPv4 address as the single
 * running instance, then starts a polling thread and, outside PRINT mode, a task that reads ODIN
 * responses from a message queue. Rows that must wait for an ODIN reply park their User in
 * dcUserObjects and their transaction id in a per-manager list. A response completes a parked
 * request, and a keep-alive from that manager resends it. A shared counter and a ManualResetEvent
 * make each poll wait until every queued row has finished.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Data;
using FT.GenericBL;
using FT.NetNetLicenseBL;
using FT.UserBL;
using System.Collections.Concurrent;
using System.Messaging;
using System.Linq;
using System.Net.Sockets;

namespace PwdMailerService
{
    public partial class PwdMailerService : ServiceBase
    {

        /// <summary>
        /// Event log writer created first thing in OnStart. VerifyLicense,
        /// EnsureDBConnectionAndPopulateConfig and most catch blocks write through it, so it must
        /// exist before any of them runs.
        /// </summary>
        private LogWriter logwriter;
        private Thread thStart;
        /// <summary>
        /// Loop flag shared by the polling thread and the ODIN queue reader. StartMailerService
        /// sets it true on entry and OnStop sets it false, after which each loop exits at its next
        /// check.
        /// </summary>
        private bool bContinue;
        /// <summary>
        /// Path of SingleConStrings.DAT in the startup folder. The constructor sets it and
        /// VerifyLicense passes it to the config population step.
        /// </summary>
        public static string sConfigPath = "";
        /// <summary>
        /// Users whose requests await an ODIN response, keyed by transaction id. ProcessWebRequest
        /// adds them, a password response takes them out with TryRemove, and a keep-alive reads
        /// them with TryGetValue so it can resend without removing them.
        /// </summary>
        private static ConcurrentDictionary<string, User> dcUserObjects = new ConcurrentDictionary<string, User>();
        /// <summary>
        /// Number of queued ProcessWebRequest items not yet finished. It is raised with
        /// Interlocked.Add before the items are queued and lowered once per item in that item's
        /// finally block.
        /// </summary>
        private int iTotalMailCount;
        private DataSet dsService;
        /// <summary>
        /// IPv4 addresses of this host, filled by EnableIPCheck. The first entry is the address
        /// registered at start and deregistered in OnStop.
        /// </summary>
        private List<IPAddress> IPList;
        /// <summary>
        /// Prefix for the stop log lines. It stays null until OnShutdown sets it, and concatenating
        /// null adds nothing, so a normal stop logs only the base message.
        /// </summary>
        protected string strErrorMsgOnShutdown;
        /// <summary>
        /// True only after EnableIPCheck registered this host as the running instance. OnStop
        /// deregisters only in that case, so an instance refused because another host is registered
        /// leaves that host's record alone.
        /// </summary>
        private bool IsThisServiceRunning = false;
        /// <summary>
        /// Set by the item that drops iTotalMailCount to zero. The polling loop resets it before
        /// queueing a batch and then blocks on it.
        /// </summary>
        private ManualResetEvent oPendingReqCompletion = new ManualResetEvent(false);

        /// <summary>
        /// Maps a manager IP to the transaction ids waiting for that manager's keep-alive. Appends
        /// and snapshot-and-clear both run under SynchronousReadLock, because the List values
        /// themselves are not thread-safe.
        /// </summary>
        private static ConcurrentDictionary<string, List<string>> dcManagerWiseTransactionIdList = new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// Token passed to every task this class starts. OnStart assigns a default
        /// CancellationToken, which cannot be cancelled, so the tasks end only when their own code
        /// returns.
        /// </summary>
        System.Threading.CancellationToken cancelToken;

        /// <summary>
        /// Window in minutes within which a finished request counts as sent in time (isSendStatus
        /// 1). It is 120 unless the RetryTimeout setting parses as an integer.
        /// </summary>
        private int iRetryTimeout = 120;

        /// <summary>
        /// Guards the List values in dcManagerWiseTransactionIdList. ConcurrentDictionary protects
        /// only the mapping from key to list, not appends to or clears of a stored list.
        /// </summary>
        private static readonly object SynchronousReadLock = new object();

        /// <summary>
        /// Action codes passed to stp_WAAddServiceInDB: Start when EnableIPCheck registers this
        /// host and Stop when OnStop deregisters it.
        /// </summary>
        private enum MailerServiceActions
        {
            Start = 1,
            Stop = 2
        }
        /// <summary>
        /// First local IPv4 address, set by EnableIPCheck. It is passed to stp_WAAddServiceInDB and
        /// to stp_WAGetPendingServiceReq on every poll.
        /// </summary>
        private string sMailerServiceIP = "";

        public PwdMailerService()
        {
            InitializeComponent();
            // Set in the constructor, before OnStart runs, because VerifyLicense passes this path
            // to the configuration step.
            sConfigPath = System.Windows.Forms.Application.StartupPath + "\\SingleConStrings.DAT";
            string strRetryTimeout = ConfigurationManager.AppSettings["RetryTimeout"];
            int iTimeout = 120;
            // Keeps 120 when the setting is missing, empty or not an integer. TryParse writes 0
            // into iTimeout on failure, but iRetryTimeout is assigned only on success. For
            // example, "45" gives 45 and "abc" leaves 120.
            if (strRetryTimeout != null && string.Empty != strRetryTimeout)
                if (int.TryParse(strRetryTimeout, out iTimeout))
                    iRetryTimeout = iTimeout;
        }

        /// <summary>
        /// Starts in a fixed order. The license and config file come first, because later steps
        /// read GenericConfigManager and AdminConfigManager values. Then come the optional
        /// single-instance IP claim and the WIP update, and last the worker thread and the queue
        /// reader. A failed license or IP claim calls Stop before any worker starts.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            logwriter = new LogWriter("PasswordMailer", "PwdMailerService", ".");

            if (VerifyLicense())
            {
                ErrorLog.WriteLog("PwdMailerService.cs", "OnStart", "License verified. Service is going to start...");
                logwriter.WriteLog("MailerService", "MailerService", "OnStart", "License verified. Service is going to start...", EventType.Information);

                //Service IP check facility
                if (ConfigurationManager.AppSettings["ServiceMode"] != "PRINT" && ConfigurationManager.AppSettings["EnableIPCheck"] == "ON")
                {
                    // Applies only outside PRINT mode with EnableIPCheck ON. If this host cannot
                    // claim the single-instance slot, the service stops here, before
                    // UpdateWIPRequests or any polling.
                    if (!EnableIPCheck())
                    {
                        Stop();
                        return;
                    }
                }
                // Runs once, before the polling thread starts, so whatever
                // stp_WAUpdateWIPStatusforPM changes is already in place for the first fetch. A
                // failure is only logged.
                UpdateWIPRequests();
                // Caps the pool at 100 worker and 100 completion-port threads, which limits how
                // many ProcessWebRequest items run at once. Rows queued beyond that wait their
                // turn.
                ThreadPool.SetMaxThreads(100, 100);

                // The polling loop runs on a dedicated thread, not a pool thread. It therefore
                // does not count against the 100-thread cap and can block in WaitOne while pool
                // threads do the work.
                thStart = new Thread(new ThreadStart(StartMailerService));
                thStart.Start();
                cancelToken = new CancellationToken();
                // PRINT mode reads no ODIN responses. This matches ProcessWebRequest, whose PRINT
                // branch never parks a user for a reply.
                if (ConfigurationManager.AppSettings["ServiceMode"] != "PRINT")
                {
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        this.ProcessODINResponseQueue();
                    }, cancelToken, System.Threading.Tasks.TaskCreationOptions.LongRunning,
              System.Threading.Tasks.TaskScheduler.Current);
                }
            }
            else
            {
                ErrorLog.WriteLog("PwdMailerService.cs", "OnStart", "License doesn't verified. Service is going to STOP...");
                logwriter.WriteLog("MailerService", "MailerService", "OnStart", "License doesn't verified. Service is going to STOP...", EventType.Information);
                // Stop leads the service controller to OnStop. No worker was started, so OnStop's
                // catch absorbs the failure on the null thread after the stop messages are logged.
                Stop();
            }
        }

        /// <summary>
        /// Claims the single-instance slot for this host. The procedure returns the registered
        /// mailer IP. If that IP is one of this host's addresses, or no row exists, the first local
        /// address is registered with Start and true is returned. If another address is stored, a
        /// warning is logged and mailed and false is returned. No tables, no local IPv4 address or
        /// any exception also give false.
        /// </summary>
        private bool EnableIPCheck()
        {
            dsService = new DataSet();
            bool retVal;
            try
            {
                Database WebAdminDatabase;
                WebAdminDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);

                IPList = GetLocalIPAddress();

                if (IPList.Count > 0)
                {
                    // Only the first address serves as this instance's identity, and DNS list
                    // order decides which one that is. The check below accepts a match on any
                    // local address.
                    sMailerServiceIP = IPList[0].ToString();
                    dsService = WebAdminDatabase.ExecuteDataSet("stp_WAGetRunningMailerService");
                    if (dsService != null && dsService.Tables.Count > 0)
                    {
                        if (dsService.Tables[0].Rows.Count > 0)
                        {
                            // Only the first returned row is compared. IPAddress.Parse throws on
                            // an empty or malformed stored value, which lands in the catch below
                            // and returns false.
                            if (IPList.Contains(IPAddress.Parse(Convert.ToString(dsService.Tables[0].Rows[0]["sMailerServiceIP"]))))
                            {
                                string strMessage = "Service running...";
                                // Registration runs in the matching case too, not only when no row
                                // exists.
                                WebAdminDatabase.ExecuteNonQuery("stp_WAAddServiceInDB", sMailerServiceIP, MailerServiceActions.Start);
                                Log("PwdMailerService.cs", "PwdMailerService", "EnableIPCheck", strMessage, EventType.Information);
                                IsThisServiceRunning = true;
                                retVal = true;
                            }
                            else
                            {
                                string strMessage = "Mailer Service is already running at : " + Convert.ToString(dsService.Tables[0].Rows[0]["sMailerServiceIP"]) + ". hence can not be started from " + IPList[0].ToString();
                                Log("PwdMailerService.cs", "PwdMailerService", "EnableIPCheck", strMessage, EventType.Warning);
                                // The mail goes through SendMail, which only logs its own
                                // failures, so this path returns false whether or not the mail was
                                // sent.
                                SendMail(new StringBuilder(strMessage));
                                IsThisServiceRunning = false;
                                retVal = false;
                            }
                        }
                        else
                        {
                            string strMessage = "Adding mailer service ip " + sMailerServiceIP + " in Database";
                            Log("PwdMailerService.cs", "PwdMailerService", "EnableIPCheck", strMessage, EventType.Information);
                            WebAdminDatabase.ExecuteNonQuery("stp_WAAddServiceInDB", sMailerServiceIP, MailerServiceActions.Start);
                            IsThisServiceRunning = true;
                            retVal = true;
                        }
                    }
                    else
                    {
                        Log("PwdMailerService.cs", "PwdMailerService", "EnableIPCheck", "Kindly check if EnableIPCheck mode is supported", EventType.Error);
                        retVal = false;
                    }
                }
                else
                {
                    Log("PwdMailerService.cs", "PwdMailerService", "EnableIPCheck", "Local IP Address not found. Kindly contact your Administrator.", EventType.Error);
                    retVal = false;
                }
            }
            catch (Exception ex)
            {
                // Any failure here, including a database or parse error, returns false, so OnStart
                // stops the service.
                ErrorLog.WriteLog("PwdMailerService.cs", "EnableIPCheck", ex.ToString());
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Sends strMailBody from SMTP_RESETPASSMAIL_FROM to APPLICATIONERROR_TO_MAILADDR with a
        /// fixed subject. Every exception is logged and swallowed, so callers never see a mail
        /// failure.
        /// </summary>
        public void SendMail(StringBuilder strMailBody)
        {
            try
            {
                string from = GenericConfigManager.SMTP_RESETPASSMAIL_FROM;
                string to = ConfigManager.APPLICATIONERROR_TO_MAILADDR;
                string subject = "Password Mailer";
                string host = "";

                GenericMethods.SendMailToUser(from, to, subject, strMailBody, host);
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("PwdMailerService.cs", "SendMail", ex.ToString());
            }
        }

        /// <summary>
        /// Returns this host's IPv4 addresses as DNS resolves its own host name, and skips IPv6
        /// entries. A DNS failure is logged and yields an empty list, which EnableIPCheck reports
        /// as no local address.
        /// </summary>
        private List<IPAddress> GetLocalIPAddress()
        {
            List<IPAddress> IPAddressList = new List<IPAddress>();
            try
            {
                IPAddress[] addresslist = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                foreach (IPAddress theaddress in addresslist)
                {
                    if (theaddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        IPAddressList.Add(theaddress);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("PwdMailerService.cs", "GetLocalIPAddressList", ex.ToString());
            }
            return IPAddressList;
        }

        /// <summary>
        /// Writes the message to both the error log and the event log. Any exception is swallowed,
        /// so logging never interrupts the caller.
        /// </summary>
        private void Log(string strPageName, string strClassName, string strMethodName, string strLogMessage, EventType LogType)
        {
            try
            {
                ErrorLog.WriteLog(strPageName, strMethodName, strLogMessage);
                logwriter.WriteLog(strPageName, strClassName, strMethodName, strLogMessage, LogType);
            }
            catch { }
        }

        /// <summary>
        /// Verifying license file to ensure license validity
        /// </summary>
        /// <returns></returns>
        private bool VerifyLicense()
        {
            // Returns true only when the configuration was written and, on the licensed path, the
            // basic license status is not OFF. With LicensingStatus OFF the license file is not
            // verified: a feature list is built and the config file is written. A missing
            // LicensingStatus setting throws on ToString and lands in the catch, which returns
            // false.
            bool bState = false;
            try
            {

                // Convert.ToInt32 turns a missing LicenseExpiryMessageDays setting into 0 instead
                // of throwing. A non-numeric value throws and ends in the catch.
                LicenseVerifier objLicenseVerifier = new LicenseVerifier(Convert.ToString(System.Windows.Forms.Application.StartupPath + "\\NetNetLic.bin"), Convert.ToInt32(ConfigurationManager.AppSettings["LicenseExpiryMessageDays"]), "7", "");
                if (ConfigurationManager.AppSettings["LicensingStatus"].ToString() == "OFF")
                {
                    objLicenseVerifier.CreateLicesningOffFeatureList();
                    /* Populate Configuration parameters from License file and webadmin db
                       into SingleConStrings.DAT file which is used throughout the application for reading
                       configuration parameters.*/
                    if (EnsureDBConnectionAndPopulateConfig(sConfigPath, objLicenseVerifier.LicenseFeatureList))
                        bState = true;
                    else
                    {
                        ErrorLog.WriteLog("PwdMailerService.cs", "VerifyLicense", "Not able to connect Database service.Service startup failed.");
                        logwriter.WriteLog("MailerService", "MailerService", "VerifyLicense", "Not able to connect Database service.Service startup failed.", EventType.Information);

                    }
                }

                else if (objLicenseVerifier.VerifyLicense(true) == true)
                {
                    /* Populate Configuration parameters from License file and webadmin db
                       into SingleConStrings.DAT file which is used throughout the application for reading
                       configuration parameters.*/
                    if (EnsureDBConnectionAndPopulateConfig(sConfigPath, objLicenseVerifier.LicenseFeatureList))
                        bState = true;
                    else
                    {
                        ErrorLog.WriteLog("PwdMailerService.cs", "VerifyLicense", "Not able to connect Database service.Service startup failed.");
                        logwriter.WriteLog("MailerService", "MailerService", "VerifyLicense", "Not able to connect Database service.Service startup failed.", EventType.Information);

                    }
                    // The expiry notice is only logged and does not change bState.
                    if (objLicenseVerifier.LicenseExpiryMessage.Length > 0)
                    {
                        ErrorLog.WriteLog("PwdMailerService.cs", "VerifyLicense", objLicenseVerifier.LicenseExpiryMessage);
                        logwriter.WriteLog("MailerService", "MailerService", "VerifyLicense", objLicenseVerifier.LicenseExpiryMessage, EventType.Information);

                    }
                    // Checked after the config population and overrides its result: OFF fails
                    // startup even when the configuration was written.
                    if (AdminConfigManager.PASSWORDMAILER_BASIC_LICENSE_STATUS == "OFF")
                    {
                        ErrorLog.WriteLog("PwdMailerService.cs", "VerifyLicense", "Basic license of Mailer Service either expired or not activated.Kindly contact your Vendor.");
                        logwriter.WriteLog("MailerService", "MailerService", "VerifyLicense", "Basic license of Mailer Service either expired or not activated.Kindly contact your Vendor.", EventType.Error);
                        bState = false;
                    }
                }
                else
                {
                    // VerifyLicense(true) returned false, and the verifier's ErrorMessage is the
                    // only detail logged.
                    ErrorLog.WriteLog("PwdMailerService.cs", "VerifyLicense", objLicenseVerifier.ErrorMessage);
                    logwriter.WriteLog("MailerService", "MailerService", "VerifyLicense", objLicenseVerifier.ErrorMessage, EventType.Error);
                    bState = false;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("PwdMailerService.cs", "VerifyLicense", ex.ToString());
                logwriter.WriteLog("MailerService", "MailerService", "VerifyLicense", ex.Message, EventType.Error);
            }
            return bState;
        }
        /*Function to ensure that database is on nad then populate required configuration parameters from license and database
        * into SingleConStrings.DAT file*/
        private bool EnsureDBConnectionAndPopulateConfig(string sConfigPath, List<Feature> LicenseFeatureList)
        {
            // Retries the config population up to DBCheckCount times and sleeps
            // DBCheckRetryDuration seconds after each failure. Example: a count of 3 and a
            // duration of 10 give three attempts about 10 seconds apart, a final 10-second sleep,
            // then OnStop and false. A count of 0 stops before any attempt. A missing setting
            // throws here and is caught by VerifyLicense.
            bool bState = false;
            int iTryCount = 0;
            int iTotalDBCheckCount = Convert.ToInt32(ConfigurationManager.AppSettings["DBCheckCount"].ToString());
            int iDBcheckRetryDuration = Convert.ToInt32(ConfigurationManager.AppSettings["DBCheckRetryDuration"].ToString());
            while (!bState)
            {
                if (iTryCount == iTotalDBCheckCount)
                {
                    // OnStop is called directly rather than Stop, so the service controller is not
                    // asked to stop here. The false result lets OnStart call Stop.
                    OnStop();
                    break;
                }
                iTryCount = iTryCount + 1;

                try
                {
                    GenericConfigManager.PopulateConfigParamsFromLicenseAndDB(sConfigPath, LicenseFeatureList, "12");
                    bState = true;
                }
                catch (Exception)
                {
                    // Only a failure sleeps; a success sets bState and leaves the loop at once.
                    // The setting is in seconds, so 5 becomes a 5000 ms sleep.
                    Thread.Sleep(iDBcheckRetryDuration * 1000);
                }

            }
            logwriter.WriteLog("MailerService", "MailerService", "EnsureDBConnectionAndPopulateConfig", bState.ToString(), EventType.Information);
            return bState;
        }

        /// <summary>
        /// Deregisters this host only when the IP check applied and this instance had claimed the
        /// slot. It then logs, clears bContinue and aborts the polling thread. Every exception is
        /// swallowed, so a failed deregistration or a thread that never started does not block the
        /// stop.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                if (ConfigurationManager.AppSettings["ServiceMode"] != "PRINT" && ConfigurationManager.AppSettings["EnableIPCheck"] == "ON" && IsThisServiceRunning)
                {
                    Log("PwdMailerService.cs", "PwdMailerService", "OnStop", "Change service status to stopped", EventType.Information);
                    Database WebAdminDatabase;
                    WebAdminDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                    // Uses IPList[0], the same address EnableIPCheck registered as
                    // sMailerServiceIP.
                    WebAdminDatabase.ExecuteNonQuery("stp_WAAddServiceInDB", Convert.ToString(IPList[0]), MailerServiceActions.Stop);
                }

                ErrorLog.WriteLog("PwdMailerService.cs", "OnStop", strErrorMsgOnShutdown + "Service is going to STOP...");
                logwriter.WriteLog("MailerService", "MailerService", "OnStop", strErrorMsgOnShutdown + "Service is going to STOP...", EventType.Information);

                // Cleared before the abort so that the queue reader, which does not run on
                // thStart, also leaves its loop at its next check.
                bContinue = false;
                // Abort raises ThreadAbortException on the polling thread, which can interrupt it
                // inside a sleep or WaitOne. Work items already running on the pool are not
                // affected.
                thStart.Abort();
            }
            catch { }
        }

        /// <summary>
        /// Sets the shutdown prefix before Stop so that OnStop's log lines show the stop came from
        /// a system shutdown.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                this.strErrorMsgOnShutdown = "System is shutting down. Attempting to stop Mailer service...";
                Stop();
            }
            catch { }
        }

        /// <summary>
        /// Polls in cycles. After the start delay and image setup, non-PRINT mode queues unsent
        /// requests once. Each cycle then fetches pending rows for the current mode, queues each
        /// row to the pool, waits until every queued item is done and sleeps the interval. The
        /// catch sits outside the loop, so an exception escaping any step ends polling for this run
        /// of the service.
        /// </summary>
        protected void StartMailerService()
        {
            // Set here on the polling thread, not in OnStart; OnStop clearing it ends the loop
            // after the current cycle.
            bContinue = true;
            try
            {
                System.Threading.Thread.Sleep(GenericConfigManager.MAIL_SERVICE_START_TIMER);
                ServiceMethods.InitializeImages();

                // Runs once per start, before the loop, and only outside PRINT mode.
                if (ConfigurationManager.AppSettings["ServiceMode"] != "PRINT")
                    ProcessUnsentPendingServiceReq();
                while (bContinue)
                {

                    DataTable dtPendServiceReq = new DataTable();
                    // PRINT mode uses its own procedure, which takes no IP argument. Other modes
                    // pass this host's IP, and GetPendingServiceReq also runs the ODIN password
                    // step.
                    if (ConfigurationManager.AppSettings["ServiceMode"] == "PRINT")
                    {
                        dtPendServiceReq = GetPendingServiceReqPrint();
                    }
                    else
                    {
                        dtPendServiceReq = GetPendingServiceReq();
                    }

                    // A null table (fetch error) or an empty one goes straight to the interval
                    // sleep without waiting. Unsent items still running therefore keep the counter
                    // above zero into the next cycle.
                    if (dtPendServiceReq != null && dtPendServiceReq.Rows.Count > 0)
                    {
                        DataRowCollection drCollPendServiceReq = dtPendServiceReq.Rows;
                        int nCounter = 0;
                        // The count is raised before any work item is queued. Each ProcessWebRequest
                        // decrements it in its finally block, and the last one to finish releases
                        // the WaitOne below. Items queued by ProcessUnsentPendingServiceReq are
                        // counted in the same way, so the wait also covers those still running.
                        Interlocked.Add(ref iTotalMailCount, dtPendServiceReq.Rows.Count);
                        // Reset comes after the Add, so the counter is already above zero. A Set
                        // left over from an earlier batch or from unsent items is cleared and
                        // cannot release this batch's wait early.
                        oPendingReqCompletion.Reset();
                        foreach (DataRow drServiceReq in drCollPendServiceReq)
                        {
                            ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessWebRequest), drServiceReq);
                            nCounter++;
                            // Pauses after every tenth queued row. For 35 rows that gives three
                            // pauses, after the 10th, 20th and 30th.
                            if (nCounter % 10 == 0)
                            {
                                Thread.Sleep(20); // 20 -> 0.02  sec wait time added
                            }
                        }
                        oPendingReqCompletion.WaitOne();
                    }
                    // Runs after every cycle, whether or not rows were found, so an empty poll and
                    // a finished batch wait the same interval.
                    Thread.Sleep(GenericConfigManager.MAIL_SERVICE_INTERVAL_TIMER);
                }
            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "MailerService", "StartMailerService", ex.Message, EventType.Error);
            }
        }

        /// <summary>
        /// Queues the rows of stp_WAGetUnsentPendingServiceReq to ProcessWebRequest without waiting
        /// for them. Their count is added first so that each item's finally decrement has a
        /// matching increment. A fetch error is logged and nothing is queued.
        /// </summary>
        private void ProcessUnsentPendingServiceReq()
        {
            try
            {
                Database WebAdminDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                DataSet dsServiceReq = WebAdminDatabase.ExecuteDataSet("stp_WAGetUnsentPendingServiceReq");
                // Expects at least one result table; indexing a missing Tables[0] throws and the
                // catch logs it.
                if (dsServiceReq != null && dsServiceReq.Tables[0].Rows.Count > 0)
                {
                    Interlocked.Add(ref iTotalMailCount, dsServiceReq.Tables[0].Rows.Count);
                    foreach (DataRow drServiceReq in dsServiceReq.Tables[0].Rows)
                    {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessWebRequest), drServiceReq);
                    }
                }
            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "MailerService", "ProcessUnsentPendingServiceReq", ex.Message, EventType.Error);
            }
        }
        /// <summary>
        /// Returns table 0 of stp_WAGetPendingServiceReq, extended with table 1 when tables 1 and 2
        /// both have rows. Table 2 lists manager IPs. For each one, the matching rows of table 1 go
        /// to that manager's ODIN database, and the passwords it returns are copied into WebAdmin.
        /// Table 1 is then merged into the result. Any error outside the per-manager step returns
        /// null, so that cycle processes nothing.
        /// </summary>
        private DataTable GetPendingServiceReq()
        {
            DataTable dtPendingServiceReq = null;
            try
            {
                Database WebAdminDatabase;
                WebAdminDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                DataSet ds = WebAdminDatabase.ExecuteDataSet("stp_WAGetPendingServiceReq", sMailerServiceIP);
                if (ds != null)
                {
                    dtPendingServiceReq = ds.Tables[0];
                    // Tables 1 and 2 are indexed directly, so the procedure must return at least
                    // three tables. With fewer, the index throws and the catch returns null.
                    if (ds.Tables[1] != null && ds.Tables[1].Rows.Count > 0 && ds.Tables[2] != null && ds.Tables[2].Rows.Count > 0)
                    {
                        DataView dtView = ds.Tables[1].DefaultView;
                        DataTable dt = null;
                        string strManagerIp = string.Empty;
                        foreach (DataRow dr in ds.Tables[2].Rows)
                        {
                            strManagerIp = Convert.ToString(dr["sManagerIP"]);
                            // Single quotes in the IP are doubled for the filter expression, so a
                            // value a'b becomes the literal 'a''b'.
                            dtView.RowFilter = "sManagerIP = '" + strManagerIp.Replace("'", "''") + "'";
                            dt = dtView.ToTable();
                            // Each manager's step has its own empty catch, so one failing manager
                            // stops neither the others nor the merge, and its rows are still
                            // merged below.
                            try
                            {
                                DataSet dsPassword = DumpSendPasswordRecordsinODIN(GenericConfigManager.WEBADMIN_CONN_STRING, strManagerIp, dt);
                                // DumpSendPasswordRecordsinODIN returns an empty DataSet on
                                // failure, not null. The Tables.Count check is what skips the
                                // WebAdmin copy in that case.
                                if (dsPassword != null && dsPassword.Tables.Count > 0)
                                {
                                    DumpSendPasswordRecordsinWebAdmin(GenericConfigManager.WEBADMIN_CONN_STRING, dsPassword.Tables[0]);
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                        // Table 1 is merged after the ODIN step, so its rows reach
                        // ProcessWebRequest in the same cycle. AcceptChanges then marks all rows
                        // unchanged.
                        dtPendingServiceReq.Merge(ds.Tables[1]);
                        dtPendingServiceReq.AcceptChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("MailerService", "GetPendingServiceReq", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                logwriter.WriteLog("MailerService", "MailerService", "GetPendingServiceReq", ex.Message, EventType.Error);
                dtPendingServiceReq = null;
            }
            return dtPendingServiceReq;
        }

        /// <summary>
        /// Processing web request for sending new password, reset password or notification
        /// </summary>
        /// <param name="drServiceReq"></param>
        public void ProcessWebRequest(object objDataRow)
        {
            // Handles one request row on a pool thread and copies its columns into a User. Outside
            // PRINT mode it runs the operation for a new request or the retry path for a Ready
            // one. Operations that must wait for ODIN park the user; the others get their
            // transaction status set here. PRINT mode calls the print variants and sets a print
            // status. The finally block decrements the batch counter even when the cast or a
            // column read throws.
            int isSendStatus = 0;
            try
            {
                DataRow drServiceReq = (DataRow)objDataRow;
                string strOperationId = drServiceReq["nOperationId"].ToString();
                FT.UserBL.User objUser = new User();
                string strTransactionId = drServiceReq["nTransactionId"].ToString();
                string strWAUserId = drServiceReq["nWAUserId"].ToString();
                string strPrintMode = drServiceReq["PrintMode"].ToString();
                string strSmsMode = drServiceReq["SmsMode"].ToString();
                string strEmailMode = drServiceReq["EmailMode"].ToString();
                string strEnteredStatus = drServiceReq["nEnteredStatus"].ToString();
                bool bImmediatePrint = Convert.ToBoolean(drServiceReq["bImmediatePrint"].ToString());
                string ApiClientLogId = drServiceReq["sClientLogId"].ToString();
                //Added for Hashed Password
                objUser.PasswordPolicies = drServiceReq["sPasswordPolicies"].ToString();
                objUser.UserPassword = drServiceReq["sUserPassword"].ToString();
                objUser.UserPasswordExpiryDt = drServiceReq["dtUserPasswordExpiryDt"].ToString();
                objUser.ReUsePassword = drServiceReq["sReUsePassword"].ToString();
                objUser.ReUsePasswordExpiryDt = drServiceReq["dtReUsePasswordExpiryDt"].ToString();
                objUser.PasswordDays = drServiceReq["sPasswordDays"].ToString();
                objUser.BeforeResetDays = drServiceReq["sBeforeResetDays"].ToString();
                objUser.AfterResetDays = drServiceReq["sAfterResetDays"].ToString();
                objUser.AlphaPosition = drServiceReq["sAlphaPosition"].ToString();
                objUser.ExpiryDt = drServiceReq["dtExpiryDt"].ToString();
                objUser.InvalidAttempts = drServiceReq["sInvalidAttempts"].ToString();
                objUser.PWDChanged = drServiceReq["sPWDChanged"].ToString();
                objUser.IsTempPWD = drServiceReq["sIsTempPWD"].ToString();
                int nOdinTransType = 0;

                string sSourceApp = drServiceReq["sSourceApp"].ToString();
                DateTime dtCreationDate = Convert.ToDateTime(drServiceReq["dtCreationDate"].ToString());
                objUser.UserId = drServiceReq["sLoginUserId"].ToString();
                objUser.GroupId = drServiceReq["sLoginGroupId"].ToString();
                objUser.ODINGroupId = drServiceReq["sODINGroupId"].ToString();
                objUser.AddressLine1 = drServiceReq["sAddress1"].ToString();
                objUser.AddressLine2 = drServiceReq["sAddress2"].ToString();
                // DBNull converts to an empty string, so a null column is skipped and EMailId
                // stays unset. A non-empty value must be a byte array, or the cast throws.
                if (drServiceReq["sEmail"].ToString() != null && drServiceReq["sEmail"].ToString() != "")
                {
                    objUser.EMailId = (byte[])drServiceReq["sEmail"];
                }
                if (drServiceReq["sMobileNo"].ToString() != null && drServiceReq["sMobileNo"].ToString() != "")
                {
                    objUser.MobileNo = (byte[])drServiceReq["sMobileNo"];
                }
                objUser.FirstName = drServiceReq["sFName"].ToString();
                objUser.LastName = drServiceReq["sLName"].ToString();
                objUser.City = drServiceReq["sCityDesc"].ToString();
                objUser.PINCode = drServiceReq["sPIN"].ToString();
                objUser.EnteredBy = drServiceReq["sEnteredBy"].ToString();
                objUser.OdinUser = Convert.ToBoolean(drServiceReq["bODINUser"].ToString());
                objUser.ManagerIP = drServiceReq["sManagerIP"].ToString();
                objUser.Password = drServiceReq["sPassword"].ToString();
                objUser.PTN = drServiceReq["sPTN"].ToString();
                objUser.PANNo = drServiceReq["sPAN"].ToString();
                objUser.PdfPwd = GenericMethods.GetPdfPassword(drServiceReq);
                // The row stays referenced here, so WritePasswordToOdinMSMQ and the response
                // handler later read their columns from this same DataRow.
                objUser.DataRowForPM = drServiceReq;
                objUser.OdinSentStatus = Convert.ToString(drServiceReq["nOdinSentStatus"]);
                // For rows at RecToken the stored password is decrypted now. Those operations skip
                // the ODIN call below and park this user, and WritePasswordToOdinMSMQ later sends
                // objUser.Password.
                if (objUser.OdinSentStatus == Convert.ToString((int)OdinSentStatus.RecToken))
                {
                    objUser.Password = GenericMethods.DecryptPassword(objUser.Password);
                }
                // Key under which a waiting transaction is listed for keep-alive replay. It is the
                // row's manager IP by default. For ODIN users with
                // PASSWORDMAILER_RESETPWD_ON_MAPPED_MANAGER_IP ON, it is the IP that
                // GetManagerVersionNoByIP returns through its ref argument. A keep-alive replays
                // the id only if the IP in its message equals this key.
                string sQueueMgrIP = objUser.ManagerIP;
                if (objUser.OdinUser)
                {
                    string sCurScenarioMgrIP = string.Empty;
                    objUser.ManagerVersion = GenericMethods.GetManagerVersionNoByIP(objUser.ManagerIP, ref sCurScenarioMgrIP);
                    if (AdminConfigManager.PASSWORDMAILER_RESETPWD_ON_MAPPED_MANAGER_IP == "ON") sQueueMgrIP = sCurScenarioMgrIP;
                }
                ServiceMethods objServiceMethods = new ServiceMethods(objUser);
                bool bResponseToBeWaited = false;
                if (ConfigurationManager.AppSettings["ServiceMode"] != "PRINT")
                {
                    // Status Ready selects the retry branch, and any other entered status runs the
                    // operation itself. Only the reset, expire, unlock and create branches can set
                    // bResponseToBeWaited. For RecToken rows they set it without calling the
                    // service methods, and the parked user is sent later by a keep-alive replay.
                    if (Convert.ToString((int)SendStatus.Ready) != strEnteredStatus)
                    {
                        if (strOperationId.Trim() == Convert.ToString((int)OperationId.ResetPassword)) //1-Reset Password, 2-Expire Password
                        {
                            if (objUser.OdinSentStatus == Convert.ToString((int)OdinSentStatus.RecToken)) { bResponseToBeWaited = true; }
                            else
                                bResponseToBeWaited = objServiceMethods.ResetUserPwdAndNotify(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.ResetPassword, bImmediatePrint);
                        }
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.ExpirePassword))
                        {
                            if (objUser.OdinSentStatus == Convert.ToString((int)OdinSentStatus.RecToken)) { bResponseToBeWaited = true; }
                            else
                                bResponseToBeWaited = objServiceMethods.ResetUserPwdAndNotify(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.ExpirePassword, bImmediatePrint);
                        }
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.SendPassword))
                            objServiceMethods.SendPasswordToUser(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, bImmediatePrint, false); //3 - Send Password
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.SendPTN))
                        {
                            // 'Y' when the user has no PTN yet. With an existing PTN the call gets
                            // 'N' plus an extra true argument.
                            char SendPtn = 'Y';
                            if (string.IsNullOrEmpty(objUser.PTN))
                            {
                                objServiceMethods.GeneratePtnAndNotify(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.SendPTN, bImmediatePrint, SendPtn); // Send PTN
                            }
                            else
                            {
                                SendPtn = 'N';
                                objServiceMethods.GeneratePtnAndNotify(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.SendPTN, bImmediatePrint, SendPtn, true);
                            }
                        }
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.SendODINpwd)) //Get ODIN Password
                            objServiceMethods.DecryptOdinPwdAndInsert(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.SendODINpwd, bImmediatePrint);
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.OTPPTN))
                            objServiceMethods.GeneratePtnAndNotify(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.SendPTN, bImmediatePrint, 'Y'); //Generate & Email One time pin to user
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.SendSMSOnly))
                            objServiceMethods.GeneratePtnAndNotify(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.SendPTN, bImmediatePrint, 'S'); //Send PTN Thru SMS instead of Print
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.SendPasswordThroughSMS))                           
                            objServiceMethods.SendPasswordToUser(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, bImmediatePrint, false, true); //22 - Send Password through SMS
                        
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.ManualOTP))
                            objServiceMethods.GeneratePtnAndNotify(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.ManualOTP, bImmediatePrint, 'Y', true, nOdinTransType, sSourceApp, dtCreationDate);
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.ManualEmailandSMSOTP))
                            objServiceMethods.GeneratePtnAndNotify(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.ManualEmailandSMSOTP, bImmediatePrint, 'E', true, nOdinTransType, sSourceApp, dtCreationDate);
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.UnlockUser))
                        {
                            // Unlock can wait for ODIN the way reset does. The LockUser branch
                            // below leaves bResponseToBeWaited false.
                            if (objUser.OdinSentStatus == Convert.ToString((int)OdinSentStatus.RecToken)) { bResponseToBeWaited = true; }
                            else
                                bResponseToBeWaited = objServiceMethods.UnlockUser(strTransactionId, strWAUserId, (int)OperationId.UnlockUser);
                        }
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.CreateUser))
                        {
                            if (objUser.OdinSentStatus == Convert.ToString((int)OdinSentStatus.RecToken)) { bResponseToBeWaited = true; }
                            else
                                bResponseToBeWaited = objServiceMethods.CreateUser(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, (int)OperationId.CreateUser, bImmediatePrint);
                        }
                        else if (strOperationId.Trim() == Convert.ToString((int)OperationId.LockUser))
                            objServiceMethods.LockUser(strTransactionId, strWAUserId, (int)OperationId.LockUser);
                            
                    }
                    else
                    {
                        #region "Retry"

                        // Retry of a Ready request waits for nothing, and the password and any PTN
                        // are decrypted before the retry calls. Operations not listed in the
                        // switch, such as UnlockUser or LockUser, do nothing here but still get
                        // their transaction status set below.
                        bResponseToBeWaited = false;
                        objUser.Password = GenericMethods.DecryptPassword(objUser.Password);
                        if (!String.IsNullOrEmpty(objUser.PTN)) objUser.PTN = GenericMethods.DecryptPassword(objUser.PTN);
                        // A non-numeric operation id throws here. The catch logs it and the
                        // finally still decrements the counter, but no status is set.
                        int iOperationId = Convert.ToInt32(strOperationId.Trim());
                        switch (iOperationId)
                        {
                            case (int)OperationId.ResetPassword:
                            case (int)OperationId.ExpirePassword:
                            case (int)OperationId.CreateUser:
                                objServiceMethods.RetryNotifyResetUserPwd(strTransactionId, strWAUserId, strEmailMode, iOperationId);
                                break;
                            case (int)OperationId.SendPassword:
                            case (int)OperationId.SendPasswordThroughSMS:
                                objServiceMethods.RetrySendPasswordToUser(strTransactionId, strWAUserId, strEmailMode);
                                break;
                            case (int)OperationId.SendPTN:
                                char NewOrSamePtn = 'Y';
                                if (!string.IsNullOrEmpty(objUser.PTN)) NewOrSamePtn = 'N';
                                objServiceMethods.RetryGeneratePtnAndNotify(strTransactionId, strWAUserId, strEmailMode, iOperationId, NewOrSamePtn);
                                break;
                            case (int)OperationId.OTPPTN:
                                objServiceMethods.RetryGeneratePtnAndNotify(strTransactionId, strWAUserId, strEmailMode, iOperationId, 'Y');
                                break;
                           
                            case (int)OperationId.SendSMSOnly:
                                objServiceMethods.RetryGeneratePtnAndNotify(strTransactionId, strWAUserId, strEmailMode, iOperationId, 'S');
                                break;
                                

                        }
                        #endregion
                    }
                    // Parked requests get no status now; ProcessODINResponseMessage sets it when
                    // the reply arrives.
                    if (bResponseToBeWaited)
                    {
                        // For a duplicate transaction id, TryAdd keeps the existing entry and
                        // AddTransactionIdToGlobalList leaves the manager's list unchanged.
                        dcUserObjects.TryAdd(strTransactionId, objUser);
                        AddTransactionIdToGlobalList(sQueueMgrIP, strTransactionId);

                    }
                    else
                    {
                        #region "Calculating Retried Cases"
                        try
                        {
                            // isSendStatus is 1 when the creation time is within iRetryTimeout
                            // minutes of now, in either direction. Convert.ToInt32 rounds the
                            // minutes: with 120, an age of 120.4 minutes gives 120 and status 1,
                            // while 120.6 gives 121 and status 0.
                            if ((Math.Abs(Convert.ToInt32((DateTime.Now - dtCreationDate).TotalMinutes)) <= iRetryTimeout)) isSendStatus = 1; else isSendStatus = 0;
                        }
                        catch (Exception ex)
                        {
                            isSendStatus = 0;
                            objServiceMethods.SetSendModeStatus(strTransactionId, "Error in fatching creation date: " + dtCreationDate, 0, 0, (int)SendStatus.Error);
                            logwriter.WriteLog("MailerService", "MailerService", "ProcessWebRequest", "Error in fatching creation date: " + dtCreationDate, EventType.Information);
                        }
                        #endregion

                        #region "Set Status"
                        string strHashedPassword = "";
                        // Only a non-empty password is encrypted for storage; otherwise an empty
                        // string is passed.
                        if (!string.IsNullOrEmpty(objUser.Password.Trim()))
                        {
                            strHashedPassword = GenericMethods.EncryptPassword(objUser.Password);
                        }
                        // Print mode "0" without immediate print moves the transaction to
                        // RequestSent. Any other print mode, or immediate print, moves it to
                        // PasswordSent.
                        if ((strPrintMode == "0") && bImmediatePrint == false)  //Move to Request Sent state
                            objServiceMethods.SetTransactionStatus(strTransactionId, isSendStatus, strHashedPassword, (int)TransactionStatus.RequestSent);
                        else  //Move to Password Sent state
                            objServiceMethods.SetTransactionStatus(strTransactionId, isSendStatus, strHashedPassword, (int)TransactionStatus.PasswordSent);
                        #endregion
                    }
                }
                else //For Print Server
                {
                    // The print branch never parks a user and decrypts the password and PTN up
                    // front. It leaves isSendStatus at 0, since no retry window is computed here.
                    // Operation ids outside the three groups call nothing but still get a status.
                    objUser.Password = GenericMethods.DecryptPassword(objUser.Password);
                    if (!String.IsNullOrEmpty(objUser.PTN)) objUser.PTN = GenericMethods.DecryptPassword(objUser.PTN);
                    #region "Print Server Calls"
                    if ((strOperationId.Trim() == Convert.ToString((int)OperationId.ResetPassword)) || (strOperationId.Trim() == Convert.ToString((int)OperationId.ExpirePassword))
                        || (strOperationId.Trim() == Convert.ToString((int)OperationId.CreateUser)))
                    {
                        objServiceMethods.NotifyResetUserPwdPrint(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, Convert.ToInt32(strOperationId), bImmediatePrint);
                    }
                    else if (strOperationId.Trim() == Convert.ToString((int)OperationId.SendPassword) || (strOperationId.Trim() == Convert.ToString((int)OperationId.SendPasswordThroughSMS)))
                    {
                        objServiceMethods.SendPasswordToUserPrint(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, bImmediatePrint);
                    }
                    else if (strOperationId.Trim() == Convert.ToString((int)OperationId.SendPTN) || strOperationId.Trim() == Convert.ToString((int)OperationId.OTPPTN) ||
                        strOperationId.Trim() == Convert.ToString((int)OperationId.SendSMSOnly))
                    {
                        objServiceMethods.GeneratePtnAndNotifyPrint(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, Convert.ToInt32(strOperationId), bImmediatePrint);
                    }
                    #endregion

                    #region "Set Status"
                    if ((strPrintMode == "0") && bImmediatePrint == false)  //Move to Request Sent state
                        objServiceMethods.SetTransactionStatusPrint(strTransactionId, isSendStatus, (int)TransactionStatus.RequestSent);
                    else  //Move to Password Sent state
                        objServiceMethods.SetTransactionStatusPrint(strTransactionId, isSendStatus, (int)TransactionStatus.PasswordSent);
                    #endregion
                }

            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "MailerService", "ProcessWebRequest", ex.Message, EventType.Error);
            }
            finally
            {
                // Runs for every item, whether it succeeded or failed. Only the decrement that
                // reaches exactly zero signals, so the wait is released once each time the counter
                // drains.
                if (Interlocked.Decrement(ref iTotalMailCount) == 0)
                {
                    oPendingReqCompletion.Set();
                }
            }
        }
        /// <summary>
        /// Builds a SQL Server connection string for one manager's ODIN database from the first row
        /// of stp_GetOdinManagerSettings, decrypting the stored password. It returns an empty
        /// string when no row is found or on any error, and the caller treats that as nothing to
        /// do.
        /// </summary>
        private string GetODINDatabaseConnString(string strAdminDBConn, string strManagerIp)
        {
            string strFinalConnString = string.Empty;
            try
            {
                DataSet dsSettings = DatabaseFactory.CreateDatabase(strAdminDBConn, true).ExecuteDataSet("stp_GetOdinManagerSettings", strManagerIp);
                if (dsSettings == null)
                {
                    logwriter.WriteLog("MailerService", "MailerService", "GetODINDatabaseConnString", "No details found for the selected Manager IP - " + strManagerIp, EventType.Error);
                }
                else if (dsSettings.Tables.Count > 0 && dsSettings.Tables[0] != null && dsSettings.Tables[0].Rows.Count > 0)
                {
                    strFinalConnString = "Server=" + Convert.ToString(dsSettings.Tables[0].Rows[0]["sDBIP"]).Trim() + "; ";
                    strFinalConnString += "Database=" + Convert.ToString(dsSettings.Tables[0].Rows[0]["sDBName"]).Trim() + "; ";
                    strFinalConnString += "Uid=" + Convert.ToString(dsSettings.Tables[0].Rows[0]["sDBLoginId"]).Trim() + "; ";
                    strFinalConnString += "Pwd=" + GenericMethods.DecryptPassword(Convert.ToString(dsSettings.Tables[0].Rows[0]["sDBPassword"]).Trim()) + "";
                }
                else
                {
                    logwriter.WriteLog("MailerService", "MailerService", "GetODINDatabaseConnString", "No details found for the selected Manager IP - " + strManagerIp, EventType.Error);
                }
            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "MailerService", "GetODINDatabaseConnString", ex.ToString(), EventType.Error);
            }
            return strFinalConnString;
        }
        /// <summary>
        /// Bulk-copies the given rows into tbl_WABulkGetODINPassword on the manager's ODIN
        /// database, then runs stp_WAGetODINPassword there and returns its result sets. The DataSet
        /// comes back empty, not null, when the connection string is empty or either step fails. A
        /// failed query after a successful copy leaves the copied rows in place.
        /// </summary>
        private DataSet DumpSendPasswordRecordsinODIN(string strAdminDBConn, string strManagerIp, DataTable dtSendPasswordRec)
        {
            DataSet dsPassword = new DataSet();
            try
            {
                string strFinalConnString = GetODINDatabaseConnString(strAdminDBConn, strManagerIp);
                if (!string.IsNullOrEmpty(strFinalConnString))
                {
                    SqlBulkCopy oBulkCopyObject = new SqlBulkCopy(strFinalConnString);
                    oBulkCopyObject.DestinationTableName = @"dbo.tbl_WABulkGetODINPassword";
                    // Only these five columns are mapped. The source table must contain them under
                    // these names, and its other columns are ignored.
                    oBulkCopyObject.ColumnMappings.Add("nWAUserId", "nWAUserId");
                    oBulkCopyObject.ColumnMappings.Add("nOperationId", "nOperationId");
                    oBulkCopyObject.ColumnMappings.Add("sLoginUserId", "sLoginUserId");
                    oBulkCopyObject.ColumnMappings.Add("sLoginGroupId", "sLoginGroupId");
                    oBulkCopyObject.ColumnMappings.Add("nTransactionId", "nTransactionId");
                    // A timeout of 0 means no time limit. Rows go in batches of 5000, so 12000
                    // rows are sent as 5000, 5000 and 2000.
                    oBulkCopyObject.BulkCopyTimeout = 0;
                    oBulkCopyObject.BatchSize = 5000;
                    oBulkCopyObject.WriteToServer(dtSendPasswordRec);
                    oBulkCopyObject.Close();
                    try
                    {
                        // Sent as plain command text with no parameters. The using blocks dispose
                        // the connection, command and adapter.
                        string strProcName = "Exec stp_WAGetODINPassword";
                        using (SqlConnection oSqlConn = new SqlConnection(strFinalConnString))
                        using (SqlCommand cmd = new SqlCommand(strProcName, oSqlConn))
                        using (SqlDataAdapter adp = new SqlDataAdapter(cmd))
                        {
                            oSqlConn.Open();
                            cmd.CommandTimeout = 0;
                            adp.Fill(dsPassword);
                        }
                    }
                    catch (Exception ex)
                    {
                        logwriter.WriteLog("MailerService", "MailerService", "DumpSendPasswordRecordsinODIN", ex.ToString(), EventType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "MailerService", "DumpSendPasswordRecordsinODIN", ex.ToString(), EventType.Error);
            }
            return dsPassword;
        }
        /// <summary>
        /// Bulk-copies nWAUserId, sODINPassword and nTransactionId from the ODIN result table into
        /// tbl_WAMigratedODINPassword, ignoring other columns. A failure is only logged, so the
        /// request rows are still merged and processed.
        /// </summary>
        private void DumpSendPasswordRecordsinWebAdmin(string strAdminDBConn, DataTable dtSendPasswordRec)
        {
            try
            {
                SqlBulkCopy oBulkCopyObject = new SqlBulkCopy(strAdminDBConn);
                oBulkCopyObject.DestinationTableName = @"dbo.tbl_WAMigratedODINPassword";
                oBulkCopyObject.ColumnMappings.Add("nWAUserId", "nWAUserId");
                oBulkCopyObject.ColumnMappings.Add("sODINPassword", "sODINPassword");
                oBulkCopyObject.ColumnMappings.Add("nTransactionId", "nTransactionId");
                oBulkCopyObject.BulkCopyTimeout = 0;
                oBulkCopyObject.BatchSize = 5000;
                oBulkCopyObject.WriteToServer(dtSendPasswordRec);
                oBulkCopyObject.Close();

            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "MailerService", "DumpSendPasswordRecordsinWebAdmin", ex.ToString(), EventType.Error);
            }
        }
        /// <summary>
        /// Runs stp_WAUpdateWIPStatusforPM once, from OnStart. An error is only logged and does not
        /// stop startup.
        /// </summary>
        private void UpdateWIPRequests()
        {
            try
            {
                Database WebAdminDatabase;
                WebAdminDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                WebAdminDatabase.ExecuteNonQuery("stp_WAUpdateWIPStatusforPM");
            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "MailerService", "UpdateWIPRequests", ex.ToString(), EventType.Error);
            }
        }

        /// <summary>
        /// Reads ODIN responses from the configured queue for as long as bContinue stays true. Each
        /// body is copied into a new byte array and handed to its own task, so a slow response does
        /// not hold up the next receive. A blank queue path makes the method return at once, and no
        /// responses are read.
        /// </summary>
        private void ProcessODINResponseQueue()
        {
            try
            {
                logwriter.WriteLog("MailerService", "MailerService", "ProcessODINResponseQueue Queue Path", AdminConfigManager.WEBADMIN_ODIN_RESPONSE_QUEUE, EventType.Information);

                if (AdminConfigManager.WEBADMIN_ODIN_RESPONSE_QUEUE.Trim() != "")
                {
                    MessageQueue queue;
                    queue = new MessageQueue(AdminConfigManager.WEBADMIN_ODIN_RESPONSE_QUEUE);
                    // A formatter is set, but the body is read raw from BodyStream below, so
                    // messages are handled as plain bytes.
                    queue.Formatter = new BinaryMessageFormatter();

                    System.TimeSpan tm = new System.TimeSpan(0, 0, 0, 1); // NOTE: this will wait for 1 seconds.
                    while (bContinue)
                    {
                        try
                        {
                            // With a one-second timeout, an empty queue makes Receive throw a
                            // MessageQueueException with IOTimeout. That is the normal idle path,
                            // and the catch below does not log it.
                            Message message = queue.Receive(tm);
                            // The array is declared inside the loop, so each task's lambda
                            // captures its own buffer and never shares one with another message.
                            byte[] arrResponseMessage = new byte[message.BodyStream.Length];
                            message.BodyStream.Position = 0; // Mono leaves a received body at its end.
                            message.BodyStream.Read(arrResponseMessage, 0, arrResponseMessage.Length);
                            System.Threading.Tasks.Task.Factory.StartNew(() =>
                            {
                                this.ProcessODINResponseMessage(arrResponseMessage);
                            }, cancelToken, System.Threading.Tasks.TaskCreationOptions.LongRunning,
                     System.Threading.Tasks.TaskScheduler.Current);
                        }
                        catch (MessageQueueException mqex)
                        {
                            if (mqex.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout)
                            {
                                logwriter.WriteLog("MailerService", "MailerService", "ProcessODINResponseQueue", mqex.ToString(), EventType.Error);
                            }
                        }
                        catch (Exception ex)
                        {
                            logwriter.WriteLog("MailerService", "MailerService", "ProcessODINResponseQueue", ex.ToString(), EventType.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "MailerService", "ProcessODINResponseQueue", ex.ToString(), EventType.Error);
            }
        }

        /// <summary>
        /// Parses one raw ODIN message. A 16-bit code at offset 7 selects the branch.
        /// UPDUSRPASSWD_RESP completes a parked request, UPNCSSOTOKEN_RESP is passed to
        /// SSO.UpdatetSSOToken, and -10005, which the code logs as a keep-alive, replays waiting
        /// transactions for the sending manager. Any other code is logged. A message too short for
        /// its offsets throws and is logged; a password response needs 355 bytes, because its error
        /// text ends at 99 + 256.
        /// </summary>
        private void ProcessODINResponseMessage(byte[] arrResponseMessage)
        {
            try
            {
                int intMsgCode = BitConverter.ToInt16(arrResponseMessage, 7);
                // The 16-bit value at offset 9 is used only by the UPNCSSOTOKEN_RESP branch, where
                // 1 means success.
                int operationIdFailure = BitConverter.ToInt16(arrResponseMessage, 9);
                if (intMsgCode == (int)OdinMsgCode.UPDUSRPASSWD_RESP)
                {
                    #region "UPDATE USER PASSWORD RESPONSE"
                    // In this branch the value at offset 83 means success when it is 0, the
                    // opposite of the UPNCSSOTOKEN_RESP rule. ErrorCode below rereads it for
                    // logging.
                    bool bOdinstatus = BitConverter.ToInt16(arrResponseMessage, 83) == 0;
                    // The 14 bytes at offset 85 hold text of the form operation|transaction, with
                    // trailing NULs trimmed. For example, "3|4711" gives operation "3" and
                    // transaction "4711". Text without a '|' makes the [1] index throw, which ends
                    // in the outer catch.
                    string strLoginGroupIDTransactionId = Encoding.ASCII.GetString(arrResponseMessage, 85, 14).TrimEnd('\0');
                    string strOdinErrorMessage = Encoding.ASCII.GetString(arrResponseMessage, 99, 256).TrimEnd('\0');
                    int ErrorCode = BitConverter.ToInt16(arrResponseMessage, 83);

                    string strOperationId = strLoginGroupIDTransactionId.Split('|')[0];

                    string strTransactionId = strLoginGroupIDTransactionId.Split('|')[1];

                    if (ConfigurationManager.AppSettings["ErrorLogging"] == "ON")
                        ErrorLog.WriteLog("MailerService", "ProcessODINResponseMessage", "UPDATE USER PASSWORD RESPONSE from ODIN - Request received on queue for TransactionId  " + strTransactionId);

                    FT.UserBL.User objUser = null;
                    string strWAUserId = string.Empty;
                    string strPrintMode = string.Empty;
                    string strSmsMode = string.Empty;
                    string strEmailMode = string.Empty;
                    string strEnteredStatus = string.Empty;
                    bool bImmediatePrint = false;
                    string strCreationDate = string.Empty;
                    int isSendStatus = 0;
                    // TryRemove takes the parked user out of memory, so a second response for the
                    // same id falls back to the database lookup. The id stays in its manager list
                    // until the next keep-alive clears it, and that keep-alive then logs it as not
                    // found in memory.
                    if (dcUserObjects.TryRemove(strTransactionId, out objUser))
                    {
                        DataRow drServiceReq = objUser.DataRowForPM;
                        strWAUserId = drServiceReq["nWAUserId"].ToString();
                        strPrintMode = drServiceReq["PrintMode"].ToString();
                        strSmsMode = drServiceReq["SmsMode"].ToString();
                        strEmailMode = drServiceReq["EmailMode"].ToString();
                        strEnteredStatus = drServiceReq["nStatus"].ToString();
                        strCreationDate = drServiceReq["dtCreationDate"].ToString();
                        bImmediatePrint = Convert.ToBoolean(drServiceReq["bImmediatePrint"].ToString());
                    }
                    else
                    {
                        if (ConfigurationManager.AppSettings["ErrorLogging"] == "ON")
                            ErrorLog.WriteLog("MailerService", "ProcessODINResponseMessage", "UPDATE USER PASSWORD RESPONSE from ODIN - user object not found in memory & fetching from DB for TransactionId " + strTransactionId);

                        Database WebAdminDatabase;
                        WebAdminDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                        // Rebuilds the user from stp_WAGetPendingServiceReqDetailsById and
                        // decrypts the stored password. No row leaves objUser null, so only an
                        // error is logged. A result with no tables throws on Tables[0] and the
                        // outer catch logs it.
                        DataSet dsServiceReq = WebAdminDatabase.ExecuteDataSet("stp_WAGetPendingServiceReqDetailsById", strTransactionId);
                        if (dsServiceReq != null && dsServiceReq.Tables[0].Rows.Count > 0)
                        {
                            DataRow drServiceReq = dsServiceReq.Tables[0].Rows[0];
                            objUser = new User();
                            strWAUserId = drServiceReq["nWAUserId"].ToString();
                            strPrintMode = drServiceReq["PrintMode"].ToString();
                            strSmsMode = drServiceReq["SmsMode"].ToString();
                            strEmailMode = drServiceReq["EmailMode"].ToString();
                            strEnteredStatus = drServiceReq["nStatus"].ToString();
                            bImmediatePrint = Convert.ToBoolean(drServiceReq["bImmediatePrint"].ToString());
                            objUser.UserId = drServiceReq["sLoginUserId"].ToString();
                            objUser.GroupId = drServiceReq["sLoginGroupId"].ToString();
                            objUser.ODINGroupId = drServiceReq["sODINGroupId"].ToString();
                            objUser.AddressLine1 = drServiceReq["sAddress1"].ToString();
                            objUser.AddressLine2 = drServiceReq["sAddress2"].ToString();
                            if (drServiceReq["sEmail"].ToString() != null && drServiceReq["sEmail"].ToString() != "")
                            {
                                objUser.EMailId = (byte[])drServiceReq["sEmail"];
                            }
                            if (drServiceReq["sMobileNo"].ToString() != null && drServiceReq["sMobileNo"].ToString() != "")
                            {
                                objUser.MobileNo = (byte[])drServiceReq["sMobileNo"];
                            }
                            objUser.FirstName = drServiceReq["sFName"].ToString();
                            objUser.LastName = drServiceReq["sLName"].ToString();
                            objUser.City = drServiceReq["sCityDesc"].ToString();
                            objUser.PINCode = drServiceReq["sPIN"].ToString();
                            objUser.EnteredBy = drServiceReq["sEnteredBy"].ToString();
                            objUser.OdinUser = Convert.ToBoolean(drServiceReq["bODINUser"].ToString());
                            objUser.ManagerIP = drServiceReq["sManagerIP"].ToString();
                            objUser.PTN = drServiceReq["sPTN"].ToString();
                            objUser.PANNo = drServiceReq["sPAN"].ToString();
                            objUser.PdfPwd = GenericMethods.GetPdfPassword(drServiceReq);
                            strCreationDate = drServiceReq["dtCreationDate"].ToString();
                            objUser.Password = GenericMethods.DecryptPassword(drServiceReq["sPassword"].ToString());
                        }
                    }
                    if (objUser != null)
                    {
                        string strHashedPassword = "";
                        ServiceMethods objServiceMethods = new ServiceMethods(objUser);
                        // On success, reset, expire and create get the password update and unlock
                        // gets the unlock update; other operation ids do nothing here. On failure,
                        // the ODIN error text is recorded with the failure code for all three send
                        // modes.
                        if (bOdinstatus == true)
                        {
                            if (strOperationId.Trim() == Convert.ToString((int)OperationId.ResetPassword) || strOperationId.Trim() == Convert.ToString((int)OperationId.ExpirePassword) || strOperationId.Trim() == Convert.ToString((int)OperationId.CreateUser)) //1-Reset Password, 2-Expire Password
                                objServiceMethods.UpdateResetUserPwdResponse(strTransactionId, strWAUserId, strPrintMode, strSmsMode, strEmailMode, Convert.ToInt32(strOperationId), bImmediatePrint);
                            else if (strOperationId.Trim() == Convert.ToString((int)OperationId.UnlockUser))
                                objServiceMethods.UpdateUnlockUserRequestResponse(strTransactionId, bOdinstatus);
                        }
                        else
                        {
                            ErrorLog.WriteLog("MailerService", "ProcessODINResponseMessage", "UPDATE USER PASSWORD RESPONSE from ODIN ErroCode and Errror " + ErrorCode + " " + strOdinErrorMessage);
                            objServiceMethods.SetSendModeStatus(strTransactionId, strOdinErrorMessage, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures);
                        }
                        #region "Calculating Retried Cases"
                        try
                        {
                            // Uses the same retry window as ProcessWebRequest, but parses it from
                            // the stored creation text. A value that Convert.ToDateTime cannot
                            // parse, such as an empty string, sets status 0 and an error status.
                            DateTime dtTransCreationTime = Convert.ToDateTime(strCreationDate);
                            if ((Math.Abs(Convert.ToInt32((DateTime.Now - dtTransCreationTime).TotalMinutes)) <= iRetryTimeout)) isSendStatus = 1; else isSendStatus = 0;
                        }
                        catch (Exception)
                        {
                            isSendStatus = 0;
                            objServiceMethods.SetSendModeStatus(strTransactionId, "Error in fatching creation date: " + strCreationDate, 0, 0, (int)SendStatus.Error);
                            logwriter.WriteLog("MailerService", "MailerService", "ProcessWebRequest", "Error in fatching creation date: " + strCreationDate, EventType.Information);
                        }
                        #endregion
                        #region "Set Status"
                        if (!string.IsNullOrEmpty(objUser.Password.Trim()))
                        {
                            strHashedPassword = GenericMethods.EncryptPassword(objUser.Password);
                        }

                        // Moves the transaction to PasswordSent whatever ODIN reported and
                        // whatever the print mode. ProcessWebRequest, by contrast, picks
                        // RequestSent for print mode "0" without immediate print.
                        objServiceMethods.SetTransactionStatus(strTransactionId, isSendStatus, strHashedPassword, (int)TransactionStatus.PasswordSent);
                        #endregion
                    }
                    else
                    {
                        logwriter.WriteLog("MailerService", "MailerService", "ProcessODINResponseMessage", "UPDATE USER PASSWORD RESPONSE user object is null for TransactionId " + strTransactionId, EventType.Error);
                        ErrorLog.WriteLog("MailerService", "ProcessODINResponseMessage", "UPDATE USER PASSWORD RESPONSE from ODIN - user object is null for TransactionId " + strTransactionId);
                    }

                    #endregion
                }
                else if (intMsgCode == (int)OdinMsgCode.UPNCSSOTOKEN_RESP)
                {
                    #region "UPDATE CTRL NUMBER AND SSO TOKEN RESPONSE"
                    // The fields are fixed-width ASCII with trailing NULs trimmed: login id 16
                    // bytes at 26, group/transaction 16 at 42, control number 41 at 123 and token
                    // 31 at 195. The message therefore needs at least 226 bytes.
                    string strLoginUserID = Encoding.ASCII.GetString(arrResponseMessage, 26, 16).TrimEnd('\0');
                    string strLoginGroupIDTransactionId = Encoding.ASCII.GetString(arrResponseMessage, 42, 16).TrimEnd('\0');
                    string strControlNumber = Encoding.ASCII.GetString(arrResponseMessage, 123, 41).TrimEnd('\0');
                    string strSSOToken = Encoding.ASCII.GetString(arrResponseMessage, 195, 31).TrimEnd('\0');
                    bool bOdinstatus = operationIdFailure == 1;

                    SSO.UpdatetSSOToken(strLoginUserID, strLoginGroupIDTransactionId, strControlNumber, strSSOToken, bOdinstatus);
                }
                #endregion
                else if (intMsgCode == -10005)
                {
                    // Reads the manager IP (33 bytes at offset 26) and the name (65 bytes at 59).
                    // The IP must equal the key used when the transactions were listed, or nothing
                    // is replayed.
                    string strIP = Encoding.ASCII.GetString(arrResponseMessage, 26, 33).TrimEnd('\0') ;
                    string strManagerName = Encoding.ASCII.GetString(arrResponseMessage, 59, 65).TrimEnd('\0');
                    
                    if (ConfigurationManager.AppSettings["ErrorLogging"] == "ON")
                        ErrorLog.WriteLog("MailerService", "ProcessODINResponseMessage", "ODIN SERVER KEEP ALIVE - Keep Alive received for Manager : " + strManagerName + " from Manager IP : " + strIP);

                    // The list is keyed by the manager IP passed to AddTransactionIdToGlobalList.
                    // The call also empties the stored list, so each waiting transaction is
                    // replayed once per keep-alive that finds it.
                    List<string> strManagerWiseTransIds = GetManagerTransactionIdList(strIP);
                    if (strManagerWiseTransIds != null && strManagerWiseTransIds.Count > 0)
                    { 
                        for (int i = 0; i < strManagerWiseTransIds.Count; i++)
                        {
                            FT.UserBL.User objUser = null;
                            string strTransactionId = strManagerWiseTransIds[i];
                            // Only ids whose user is still in dcUserObjects are resent.
                            // TryGetValue leaves the user in place, so a later response can still
                            // find and remove it.
                            if (dcUserObjects.TryGetValue(strTransactionId, out objUser))
                            {
                                // strTransactionId and objUser are declared inside the loop body,
                                // so each task captures its own pair.
                                System.Threading.Tasks.Task.Factory.StartNew(() =>
                                {
                                    WritePasswordToOdinMSMQ(strTransactionId, objUser);
                                }, cancelToken, System.Threading.Tasks.TaskCreationOptions.LongRunning,
                          System.Threading.Tasks.TaskScheduler.Current);                                
                            }
                            else
                            {
                                ErrorLog.WriteLog("MailerService", "ProcessODINResponseMessage", "ODIN SERVER KEEP ALIVE - user object not found in memory for TransactionId " + strTransactionId);
                            }
                        }
                    }
                }
                else
                {
                        ErrorLog.WriteLog("MailerService", "ProcessODINResponseMessage", "Invalid message code received from odin intMsgCode : " + intMsgCode);
                }
            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "PwdMailerService", "ProcessODINResponseMessage", ex.ToString(), EventType.Error);
                ErrorLog.WriteLog("MailerService", "ProcessODINResponseMessage", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
        }

        /// <summary>
        /// Sends one parked user to its ODIN manager and records the outcome. The operation id
        /// comes from the stored DataRow. Unlock sets the unlock flag, and RecToken users switch
        /// the message code to UPNCSSOTOKEN_REQ. For that code the result goes to
        /// SetODINUnsolicitedSentStatus whether or not the send succeeded. Otherwise, success marks
        /// the transaction Sent and failure records a reset or unlock failure for all send modes.
        /// </summary>
        public static void WritePasswordToOdinMSMQ(string strTransactionId, FT.UserBL.User objUser)
        {
            try
            {
                int intUserPwMsgCode = (int)OdinMsgCode.UPDUSRPASSWD_REQ;
                bool unlockAccount = false;
                // Reads the operation id from DataRowForPM, which ProcessWebRequest sets on every
                // user it parks. A null row or a non-numeric column throws, and the catch logs it.
                int operationId = Convert.ToInt32(objUser.DataRowForPM["nOperationId"]);
                if (operationId == (int)OperationId.UnlockUser) { unlockAccount = true; }
                if (objUser.OdinSentStatus == Convert.ToString((int)OdinSentStatus.RecToken)) { intUserPwMsgCode = (int)OdinMsgCode.UPNCSSOTOKEN_REQ; }
                bool bStatus = GenericMethods.WritePasswordToOdinManager(objUser.UserId, objUser.ODINGroupId, objUser.Password, objUser.ManagerIP, strTransactionId
                                                      , operationId, intUserPwMsgCode, unlockAccount, objUser.ManagerVersion);
                if (ConfigurationManager.AppSettings["ErrorLogging"] == "ON")
                    ErrorLog.WriteLog("MailerService", "WritePasswordToOdinMSMQ", "Request written to ODIN Queue for TransactionId  " + strTransactionId);
                if (intUserPwMsgCode == (int)OdinMsgCode.UPNCSSOTOKEN_REQ)
                {
                    if (!bStatus) ErrorLog.WriteLog("PwdMailerService.cs", "WritePasswordToOdinMSMQ", strTransactionId + "Unsolicited password/unlock update to Odin Manager failed for SSO User");
                    ServiceMethods.SetODINUnsolicitedSentStatus(strTransactionId, bStatus);
                }
                else if (bStatus) ServiceMethods.SetODINSendStatus(strTransactionId, (int)OdinSentStatus.Sent);
                else
                {
                    ServiceMethods objServiceMethods = new ServiceMethods(objUser);
                    if (unlockAccount) objServiceMethods.SetSendModeStatus(strTransactionId, "Failed to unlock account in Odin Manager", (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures);
                    else objServiceMethods.SetSendModeStatus(strTransactionId, "Failed to reset password in Odin Manager", (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("MailerService", "WritePasswordToOdinMSMQ", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }

        }

        /// <summary>
        /// Appends a transaction id to the list for a manager IP. A new key gets a fresh one-item
        /// list, and an existing key goes through UpdateManagerTransactionIdList, which skips
        /// duplicates. ConcurrentDictionary may run the update delegate more than once under
        /// contention, and the duplicate check makes repeated runs harmless.
        /// </summary>
        public static void AddTransactionIdToGlobalList(string strManagerIP, string strTransactionId)
        {
            dcManagerWiseTransactionIdList.AddOrUpdate(strManagerIP, new List<string> { strTransactionId }, (x, y) => UpdateManagerTransactionIdList(strTransactionId, y));
        }
        /// <summary>
        /// Changes and returns the same list instance under SynchronousReadLock. The dictionary
        /// value therefore stays the object that GetManagerTransactionIdList copies and clears.
        /// </summary>
        private static List<string> UpdateManagerTransactionIdList(string strTransactionId, List<string> aryTransactionIdList)
        {
            try
            {
                lock (SynchronousReadLock)
                {
                    if (!aryTransactionIdList.Contains(strTransactionId))
                    {
                        aryTransactionIdList.Add(strTransactionId);
                    }
                    return aryTransactionIdList;
                }
            }
            catch (Exception)
            {
                return aryTransactionIdList;
            }
        }

        /// <summary>
        /// Returns a copy of a manager's waiting ids and empties the stored list. This runs under
        /// the same lock as appends, so no id is lost between the copy and the clear. An unknown IP
        /// gives an empty list, not null. Example: a stored [A, B] returns a new [A, B] and leaves
        /// an empty list under the key, which later appends reuse.
        /// </summary>
        private static List<string> GetManagerTransactionIdList(string strManagerIP)
        {
            List<string> lstTransactionIdList = null;
            dcManagerWiseTransactionIdList.TryGetValue(strManagerIP, out lstTransactionIdList);

            lock (SynchronousReadLock)
            {
                List<string> tempList = new List<string>();
                if (lstTransactionIdList != null)
                {
                    tempList = new List<string>(lstTransactionIdList);
                    lstTransactionIdList.Clear();
                }
                return tempList;
            }
        }
        /// <summary>
        /// PRINT-mode fetch: table 0 of stp_WAGetPendingServiceReqPrint, merged with table 1 when
        /// it has rows, with no ODIN password step. Any error, including fewer than two result
        /// tables, is logged and returns null, so that cycle is skipped.
        /// </summary>
        private DataTable GetPendingServiceReqPrint()
        {
            DataTable dtPendingServiceReq = null;
            try
            {
                Database WebAdminDatabase;
                WebAdminDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                DataSet ds = WebAdminDatabase.ExecuteDataSet("stp_WAGetPendingServiceReqPrint");
                if (ds != null)
                {
                    dtPendingServiceReq = ds.Tables[0];
                    if (ds.Tables[1] != null && ds.Tables[1].Rows.Count > 0)
                    {
                        dtPendingServiceReq.Merge(ds.Tables[1]);
                        dtPendingServiceReq.AcceptChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                logwriter.WriteLog("MailerService", "MailerService", "GetPendingServiceReqPrint", ex.Message, EventType.Error);
                dtPendingServiceReq = null;
            }
            return dtPendingServiceReq;
        }
    }
}
