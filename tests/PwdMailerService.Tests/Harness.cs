/*
 * Test support for the PwdMailerService, which it drives in process. Reflection builds a service
 * past its licence check and rewrites the live app settings and the WebAdmin connection string.
 * Helpers seed and read the MySQL tables, feed pending requests to ProcessWebRequest, and read
 * back what the service produced: queue messages, mail caught by SmtpSink, the error log, the
 * event log and spooled prints. Reset puts settings, tables, queues and captured mail back between
 * tests. These are static and shared, so the assembly attribute turns off parallel tests.
 * QueueConnections runs once at the end of the assembly to close pooled queue connections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using FT.GenericBL;
using FT.NetNetLicenseBL;
using MySqlConnector;
using Xunit;
using Service = PwdMailerService.PwdMailerService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AssemblyFixture(typeof(PwdMailerService.Tests.QueueConnections))]

namespace PwdMailerService.Tests
{
    /// <summary>
    /// Shared test plumbing: the service as it stands after its licence check, settings, the
    /// WebAdmin database, the queues, a local SMTP listener and the logs.
    /// </summary>
    public static class Harness
    {
        /// <summary>
        /// The error log and the spool folder are looked for under this folder.
        /// </summary>
        public static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Reset drains all three of these queues, so a message left by one test is not read by the
        /// next.
        /// </summary>
        public const string SmsQueue = @"127.0.0.1\private$\smsqueue";
        public const string ManagerQueue = @"127.0.0.1\private$\odinrequest";
        public const string ResponseQueue = @"127.0.0.1\private$\odinresponse";
        /// <summary>
        /// The listener starts on port 2525 when Harness is first touched and serves the whole run;
        /// if the port is taken, listener.Start throws and the static initialisation of Harness
        /// fails.
        /// </summary>
        public static readonly SmtpSink Smtp = new SmtpSink(2525);
        /// <summary>
        /// Filled by the static constructor before any test edits settings, so Reset can write the
        /// App.config values back.
        /// </summary>
        private static readonly Dictionary<string, string> dcDefaults = new Dictionary<string, string>();

        static Harness()
        {
            foreach (string strKey in ConfigurationManager.AppSettings.AllKeys)
                dcDefaults[strKey] = ConfigurationManager.AppSettings[strKey];
        }

        /// <summary>The process's live configuration, so that a change is seen at once.</summary>
        private static System.Configuration.Configuration LiveConfig()
        {
            // Reaches non-public members of the runtime's ConfigurationManager; editing the object
            // it returns changes what ConfigurationManager.AppSettings gives at once, without
            // saving or reloading. If those member names differ, GetProperty or GetField gives
            // null and this line throws NullReferenceException.
            object system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return (System.Configuration.Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
        }

        public static void SetAppSetting(string strKey, string strValue)
        {
            // Only keys already in App.config can be set; an unknown key gives null from the
            // indexer and the assignment throws.
            LiveConfig().AppSettings.Settings[strKey].Value = strValue;
        }

        public static void SetConnectionString(string strValue)
        {
            LiveConfig().ConnectionStrings.ConnectionStrings["WebAdmin"].ConnectionString = strValue;
        }

        /// <summary>Puts App.config's values back and clears the database's requests and users.</summary>
        public static void Reset()
        {
            foreach (KeyValuePair<string, string> kv in dcDefaults)
                SetAppSetting(kv.Key, kv.Value);
            // Restored before the DELETE below because Sql reads this connection string on each
            // call; a test that pointed it elsewhere would otherwise send the cleanup there.
            SetConnectionString("Server=127.0.0.1;Port=3306;Database=WebAdmin;Uid=webadmin;Pwd=webadmin;");
            // tbl_WAConfigParams is not cleared, so values changed through SetParams stay until
            // put back with the array it returns.
            Sql("DELETE FROM tbl_WAPrintRequest; DELETE FROM tbl_WAMigratedODINPassword; DELETE FROM tbl_WAServiceRequest; DELETE FROM tbl_WAUser; DELETE FROM tbl_WAMailerService; DELETE FROM tbl_WAOdinManagerSettings");
            foreach (string strQueue in new[] { SmsQueue, ManagerQueue, ResponseQueue })
                while (Receive(strQueue, 0) != null) { }
            string strMessage;
            while (Smtp.Messages.TryDequeue(out strMessage)) { }
        }

        public static object Call(object target, string strMethod, params object[] args)
        {
            // A Type as target calls a static method with no instance; anything else calls the
            // method on that object. The lookup is by name only, so an overloaded name throws
            // AmbiguousMatchException and an unknown one throws NullReferenceException.
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(strMethod, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Invoke(target is Type ? null : target, args);
        }

        public static T Get<T>(object target, string strField)
        {
            // Looks only at instance fields of the runtime type; private fields declared on a base
            // class are not found.
            return (T)target.GetType().GetField(strField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>The service as OnStart leaves it once the licence is verified: logger and settings.</summary>
        public static Service LicensedService()
        {
            Service service = new Service();
            service.GetType().GetField("logwriter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, new LogWriter("PasswordMailer", "PwdMailerService", "."));
            // Runs the database check and config load with the App.config path and an empty
            // feature list; the test stops at this assertion when it returns false.
            Assert.True((bool)Call(service, "EnsureDBConnectionAndPopulateConfig", Service.sConfigPath, new List<Feature>()));
            return service;
        }

        public static DataTable Sql(string strSql, params object[] args)
        {
            // A new connection is opened and closed on each call, using whatever connection string
            // is current then.
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["WebAdmin"].ConnectionString))
            using (MySqlCommand command = new MySqlCommand(strSql, connection))
            {
                connection.Open();
                for (int i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, args[i]);
                DataTable table = new DataTable();
                // Statements that return no rows (INSERT, UPDATE, several DELETEs in one text) go
                // through ExecuteReader as well and give an empty table.
                using (MySqlDataReader reader = command.ExecuteReader())
                    table.Load(reader);
                return table;
            }
        }

        public static DataRow Request(int iTransactionId)
        {
            // Rows[0] throws IndexOutOfRangeException when no row matches; User below behaves the
            // same.
            return Sql("SELECT * FROM tbl_WAServiceRequest WHERE nTransactionId = @p0", iTransactionId).Rows[0];
        }

        public static DataRow User(int iUserId)
        {
            return Sql("SELECT * FROM tbl_WAUser WHERE nWAUserId = @p0", iUserId).Rows[0];
        }

        /// <summary>Sets config params (name, value, ...) and returns their former values in the same form.</summary>
        public static string[] SetParams(params string[] nameValues)
        {
            // The clone keeps the names at even indices; each odd slot is overwritten with the
            // value read before the update. Example: SetParams("A", "5") where A held "3" returns
            // { "A", "3" }, and passing that back restores it. An odd count of arguments throws on
            // i + 1, and an unknown name throws on Rows[0].
            string[] saved = (string[])nameValues.Clone();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                saved[i + 1] = Sql("SELECT sParamValue FROM tbl_WAConfigParams WHERE sParamName = @p0", nameValues[i]).Rows[0][0].ToString();
                Sql("UPDATE tbl_WAConfigParams SET sParamValue = @p1 WHERE sParamName = @p0", nameValues[i], nameValues[i + 1]);
            }
            return saved;
        }

        /// <summary>A user's stored password or PTN, decrypted.</summary>
        public static string Stored(int iUserId, string strColumn)
        {
            // AddUser stores sPassword and sPTN through GenericMethods.EncryptPassword, so this
            // gives back the plain text.
            return GenericMethods.DecryptPassword(User(iUserId)[strColumn].ToString());
        }

        public static byte[] Compress(string strValue)
        {
            MemoryStream compressed = new MemoryStream();
            using (GZipStream zip = new GZipStream(compressed, CompressionMode.Compress))
            {
                byte[] plain = Encoding.UTF8.GetBytes(strValue);
                zip.Write(plain, 0, plain.Length);
            }
            // The GZipStream is disposed first so the gzip trailer is written; ToArray still works
            // on the closed MemoryStream.
            return compressed.ToArray();
        }

        /// <summary>Adds a user; a manager IP makes it a user with a manager. Returns its id.</summary>
        public static int AddUser(string strLogin, string strManagerIP = "", string strEmail = "user@localhost", string strMobile = "9876543210", string strPassword = "Secret12", string strPTN = null)
        {
            // bODINUser is true exactly when a manager IP is given, e-mail and mobile are stored
            // as gzip bytes, a null e-mail, mobile or PTN is stored as NULL, and every user starts
            // with bLocked TRUE.
            Sql("INSERT INTO tbl_WAUser (sLoginUserId, sLoginGroupId, sODINGroupId, sFName, sLName, sAddress1, sAddress2, sCityDesc, sPIN, sPAN, sEmail, sMobileNo, bODINUser, sManagerIP, sPassword, sPTN, bLocked) " +
                "VALUES (@p0, 'GRP', 'OGRP', 'Asha', 'Rao', '1 Main Road', 'Block B', 'Pune', '411001', 'PAN1234', @p1, @p2, @p3, @p4, @p5, @p6, TRUE)",
                strLogin, strEmail == null ? null : Compress(strEmail), strMobile == null ? null : Compress(strMobile), strManagerIP != "", strManagerIP,
                GenericMethods.EncryptPassword(strPassword), strPTN == null ? null : GenericMethods.EncryptPassword(strPTN));
            // The id is looked up by login; if several rows share it, the first returned is used.
            return Convert.ToInt32(Sql("SELECT nWAUserId FROM tbl_WAUser WHERE sLoginUserId = @p0", strLogin).Rows[0][0]);
        }

        /// <summary>Adds a pending request; modes -1 are "not available". Returns its transaction id.</summary>
        public static int AddRequest(int iUserId, OperationId operation, int iPrintMode = -1, int iSmsMode = -1, int iEmailMode = 0, bool bImmediatePrint = false, int iStatus = 0, int iAgeMinutes = 0)
        {
            // dtCreationDate is moved back by iAgeMinutes; for example, 30 gives a request created
            // 30 minutes before the insert.
            Sql("INSERT INTO tbl_WAServiceRequest (nWAUserId, nOperationId, nStatus, PrintMode, SmsMode, EmailMode, bImmediatePrint, sEnteredBy, dtCreationDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, 'admin', NOW() - INTERVAL @p7 MINUTE)",
                iUserId, (int)operation, iStatus, iPrintMode, iSmsMode, iEmailMode, bImmediatePrint, iAgeMinutes);
            // The highest id is the row just inserted as long as ids grow with each insert and
            // nothing else inserts meanwhile; tests run one at a time.
            return Convert.ToInt32(Sql("SELECT MAX(nTransactionId) FROM tbl_WAServiceRequest").Rows[0][0]);
        }

        /// <summary>Fetches the pending rows as the polling loop does, runs afterFetch if given, and processes each one.</summary>
        public static void ProcessPending(Service service, Action afterFetch = null)
        {
            // Only the exact value "PRINT" selects the print fetch; any other value, or none,
            // selects the general one.
            string strFetch = ConfigurationManager.AppSettings["ServiceMode"] == "PRINT" ? "GetPendingServiceReqPrint" : "GetPendingServiceReq";
            DataTable dtPending = (DataTable)Call(service, strFetch);
            Assert.NotNull(dtPending);
            // Runs after rows are read and before they are processed, so a test can change the
            // database or settings in between.
            afterFetch?.Invoke();
            foreach (DataRow drRequest in dtPending.Rows)
                service.ProcessWebRequest(drRequest);
        }

        /// <summary>Reads one message body from a queue, or null when none comes in time.</summary>
        public static byte[] Receive(string strQueue, int iSeconds)
        {
            using (MessageQueue queue = new MessageQueue(strQueue))
            {
                try
                {
                    // A timeout raises MessageQueueException, which gives null like any other
                    // queue error; with zero seconds an empty queue returns null at once.
                    Message message = queue.Receive(TimeSpan.FromSeconds(iSeconds));
                    // The body stream is rewound before reading so the whole body is copied.
                    message.BodyStream.Position = 0;
                    byte[] body = new byte[message.BodyStream.Length];
                    message.BodyStream.Read(body, 0, body.Length);
                    return body;
                }
                catch (MessageQueueException)
                {
                    return null;
                }
            }
        }

        public static void Send(string strQueue, byte[] body)
        {
            new MSMQHandler.QueueWriter(strQueue, MSMQHandler.QueueWriter.MessageFormat.ActiveX, "Test", 0).WriteQueue(body);
        }

        public static string Ascii(byte[] record, int iOffset, int iSize)
        {
            // Reads a fixed-width field and drops trailing NUL padding; bytes "AB\0\0" give "AB",
            // while spaces are kept.
            return Encoding.ASCII.GetString(record, iOffset, iSize).TrimEnd('\0');
        }

        public static string ErrorLogText()
        {
            // Reads the file named for the current day, so a test running past midnight reads the
            // new day's file.
            string strPath = Path.Combine(OutDir, "ErrorLog_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            return File.Exists(strPath) ? File.ReadAllText(strPath) : string.Empty;
        }

        public static List<string> EventLogMessages()
        {
            // Returns every entry in the log, including those from earlier tests and runs.
            return new EventLog("PwdMailerService", ".").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToList();
        }

        public static string[] SpooledPrints()
        {
            string strSpool = Path.Combine(OutDir, "spool");
            // Every .txt file under the spool folder, in subfolders too, sorted by path; an empty
            // array when the folder is missing.
            return Directory.Exists(strSpool) ? Directory.GetFiles(strSpool, "*.txt", SearchOption.AllDirectories).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public static void WaitFor(Func<bool> condition, int iSeconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Checks every 100 ms for up to iSeconds (20 by default). The condition can be
            // evaluated many times, so it should not change state.
            while (!condition() && watch.Elapsed.TotalSeconds < iSeconds)
                Thread.Sleep(100);
            // Checks once more after the wait, so a condition met right at the deadline still
            // passes.
            Assert.True(condition(), "condition not met in time");
        }
    }

    /// <summary>
    /// Closes the connections Mono's RabbitMQ provider keeps in its pool, whose threads would
    /// otherwise hold the test process open after the run.
    /// </summary>
    public class QueueConnections : IDisposable
    {
        public void Dispose()
        {
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // First() throws when the messaging assembly does not reference Mono.Messaging.
            object provider = typeof(MessageQueue).Assembly.GetReferencedAssemblies().Where(a => a.Name == "Mono.Messaging").Select(Assembly.Load).First()
                .GetType("Mono.Messaging.MessagingProviderLocator").GetMethod("GetProvider").Invoke(null, null);
            object pool = provider.GetType().GetField("contextPool", flags).GetValue(provider);
            object contexts = pool.GetType().GetField("pool", flags).GetValue(pool);
            object context;
            // Takes pooled contexts one by one and closes each connection; the loop ends when
            // Dequeue gives null.
            while ((context = contexts.GetType().GetMethod("Dequeue").Invoke(contexts, null)) != null)
            {
                object connection = context.GetType().GetProperty("Connection").GetValue(context);
                connection.GetType().GetMethod("Close", Type.EmptyTypes).Invoke(connection, null);
            }
        }
    }

    /// <summary>A local SMTP listener that keeps every message it is given.</summary>
    public class SmtpSink
    {
        /// <summary>
        /// Filled on the listener thread and read by tests, hence a thread-safe queue.
        /// </summary>
        public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();

        public SmtpSink(int iPort)
        {
            // Bound to loopback only.
            TcpListener listener = new TcpListener(IPAddress.Loopback, iPort);
            listener.Start();
            // A background thread, so it does not keep the process alive. Clients are served one
            // at a time: a second connection waits until the first sends QUIT or closes.
            new Thread(() => { while (true) Serve(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 localhost SMTP");
                StringBuilder message = new StringBuilder();
                string strLine;
                while ((strLine = reader.ReadLine()) != null)
                {
                    // Commands are matched without regard to case.
                    string strCommand = strLine.ToUpperInvariant();
                    if (strCommand.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go on");
                        // If the client closes during DATA, the text read so far is still queued
                        // as a message.
                        while ((strLine = reader.ReadLine()) != null && strLine != ".")
                            message.AppendLine(strLine);
                        Messages.Enqueue(message.ToString());
                        // Cleared after each message, so a second message on the same connection
                        // starts fresh.
                        message.Clear();
                        writer.WriteLine("250 queued");
                    }
                    else if (strCommand.StartsWith("RCPT"))
                    {
                        // RCPT lines are put into the buffer before DATA, so each stored message
                        // begins with its recipients and a test can check who it was sent to.
                        message.AppendLine(strLine);
                        writer.WriteLine("250 ok");
                    }
                    else if (strCommand.StartsWith("QUIT"))
                    {
                        writer.WriteLine("221 bye");
                        return;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
            }
        }
    }
}
