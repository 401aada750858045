/*
 * Drives users whose requests go to their manager over message queues: password, unlock and lock
 * requests are read back as fixed-layout byte messages from ManagerQueue, and replies, keep-alives
 * and token replies built by Message are placed on ResponseQueue. WithListener runs the service's
 * private ProcessODINResponseQueue loop on a background thread while a test runs, so the effect of
 * a reply shows up only later and is awaited with WaitFor on request statuses, stored passwords,
 * mails or log text. Passwords are taken from the outgoing request bytes and then traced to the
 * user row, the mails and the SMS records.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;
using static PwdMailerService.Tests.Harness;
using Service = PwdMailerService.PwdMailerService;

namespace PwdMailerService.Tests
{
    /// <summary>Users with a manager: requests on the manager's queue and the replies the listener reads.</summary>
    public class QueueTests
    {
        /// <summary>
        /// Sets the private bContinue flag before starting the thread so that the response loop
        /// keeps running, then clears it and waits up to 10 seconds, so the listener does not
        /// outlive the test.
        /// </summary>
        private static void WithListener(Action<Service> test)
        {
            Service service = LicensedService();
            FieldInfo continueFlag = typeof(Service).GetField("bContinue", BindingFlags.NonPublic | BindingFlags.Instance);
            continueFlag.SetValue(service, true);
            // A background thread cannot keep the test process alive if the loop misses the
            // cleared flag.
            Thread listener = new Thread(() => Call(service, "ProcessODINResponseQueue")) { IsBackground = true };
            listener.Start();
            try
            {
                test(service);
            }
            finally
            {
                continueFlag.SetValue(service, false);
                listener.Join(10000);
            }
        }

        /// <summary>
        /// Builds a zeroed buffer of iSize bytes with the message code written at offset 7, then
        /// writes the fields as pairs of offset and value: a short as its two BitConverter bytes,
        /// anything else as an ASCII string, so the fields must come in pairs.
        /// </summary>
        private static byte[] Message(short iCode, int iSize, params object[] fields)
        {
            byte[] message = new byte[iSize];
            BitConverter.GetBytes(iCode).CopyTo(message, 7);
            for (int i = 0; i < fields.Length; i += 2)
            {
                byte[] value = fields[i + 1] is short ? BitConverter.GetBytes((short)fields[i + 1]) : Encoding.ASCII.GetBytes((string)fields[i + 1]);
                value.CopyTo(message, (int)fields[i]);
            }
            return message;
        }

        /// <summary>
        /// A 355-byte password reply with the login at 58, the status short at 83,
        /// "operation|transaction" at 85 and the error text at 99; for example, a CreateUser reply
        /// for transaction 17 carries "5|17".
        /// </summary>
        private static byte[] PasswordReply(string strLogin, OperationId operation, int iTransactionId, short iStatus, string strError = "")
        {
            return Message((short)OdinMsgCode.UPDUSRPASSWD_RESP, 355, 58, strLogin, 83, iStatus, 85, (int)operation + "|" + iTransactionId, 99, strError);
        }

        private static int Status(int iTransactionId, string strColumn = "nStatus")
        {
            return Convert.ToInt32(Request(iTransactionId)[strColumn]);
        }

        [Fact]
        public void CreateUserWaitsForTheManagerAndItsReplyFinishesIt()
        {
            Reset();
            WithListener(service =>
            {
                int iUserId = AddUser("mgruser", "127.0.0.1");
                int iAccepted = AddRequest(iUserId, OperationId.CreateUser);
                int iRefused = AddRequest(iUserId, OperationId.CreateUser);
                ProcessPending(service);
                // The two requests can arrive in either order, so each is picked by its reference:
                // 25 bytes at offset 58.
                byte[][] requests = { Receive(ManagerQueue, 5), Receive(ManagerQueue, 5) };
                byte[] accepted = requests.Single(r => Ascii(r, 58, 25) == "5|" + iAccepted);
                Assert.Equal((short)OdinMsgCode.UPDUSRPASSWD_REQ, BitConverter.ToInt16(accepted, 7));
                Assert.Equal("mgruser", Ascii(accepted, 26, 16));
                // The request stays at status 1 while it waits for the manager.
                Assert.Equal(1, Status(iAccepted));

                Send(ResponseQueue, PasswordReply("mgruser", OperationId.CreateUser, iAccepted, 0));
                // A nonzero status with error text is a refusal.
                Send(ResponseQueue, PasswordReply("mgruser", OperationId.CreateUser, iRefused, 7, "User is disabled"));
                WaitFor(() => Status(iAccepted) == 4 && Status(iRefused) == 4);
                // The password the service generated is only visible in the request, as 32 bytes
                // at offset 83.
                string strPassword = Ascii(accepted, 83, 32);
                Assert.Equal(strPassword, Stored(iUserId, "sPassword"));
                WaitFor(() => Smtp.Messages.Any(m => m.Contains(strPassword)));
                // A refused request marks print, SMS and mail as -2 and keeps the manager's error
                // text as its message.
                Assert.Equal(new[] { -2, -2, -2 }, new[] { Status(iRefused, "nPrintStatus"), Status(iRefused, "nSmsStatus"), Status(iRefused, "nEmailStatus") });
                Assert.Equal("User is disabled", Request(iRefused)["sMessage"]);
            });
        }

        [Fact]
        public void KeepAliveReplaysTransactionsWaitingForThatManager()
        {
            Reset();
            // Listing 10.1 as an SSO manager version makes the service hold the reset until that
            // manager is known to be alive.
            string[] saved = SetParams("MANAGER_VERSION_10XPLUS_SSO_LIST", "10.1");
            Sql("INSERT INTO tbl_WAOdinManagerSettings (sManagerIP, sManagerVersion) VALUES ('127.0.0.1', '10.1')");
            try
            {
                WithListener(service =>
                {
                    int iUserId = AddUser("kauser", "127.0.0.1");
                    int iTransactionId = AddRequest(iUserId, OperationId.ResetPassword);
                    ProcessPending(service);
                    Assert.Null(Receive(ManagerQueue, 1));

                    // A keep-alive is code -10005, with the manager IP at 26 and the name at 59,
                    // in 124 bytes, and it triggers a replay of the held transaction.
                    Send(ResponseQueue, Message(-10005, 124, 26, "127.0.0.1", 59, "MGR1"));
                    byte[] request = Receive(ManagerQueue, 10);
                    Assert.NotNull(request);
                    Assert.Equal("1|" + iTransactionId, Ascii(request, 58, 25));
                    WaitFor(() => Status(iTransactionId, "nOdinSentStatus") == 1);

                    Send(ResponseQueue, PasswordReply("kauser", OperationId.ResetPassword, iTransactionId, 0));
                    string strPassword = Ascii(request, 83, 32);
                    WaitFor(() => Smtp.Messages.Any(m => m.Contains(strPassword)));
                    Assert.Equal(strPassword, Stored(iUserId, "sPassword"));
                });
            }
            finally
            {
                SetParams(saved);
            }
        }

        [Fact]
        public void ReplyForAnUncachedResetKeepsThePasswordSentToTheManager()
        {
            Reset();
            // Version 9.5 is not in the SSO list, so the reset goes to the manager and is notified
            // at once.
            Sql("INSERT INTO tbl_WAOdinManagerSettings (sManagerIP, sManagerVersion) VALUES ('127.0.0.1', '9.5')");
            WithListener(service =>
            {
                int iUserId = AddUser("meera02", "127.0.0.1");
                int iTransactionId = AddRequest(iUserId, OperationId.ExpirePassword, iSmsMode: 0);
                ProcessPending(service);
                string strPassword = Ascii(Receive(ManagerQueue, 5), 83, 32);
                WaitFor(() => Smtp.Messages.Any(m => m.Contains("New password: " + strPassword)));

                Send(ResponseQueue, PasswordReply("meera02", OperationId.ExpirePassword, iTransactionId, 0));
                // The reply produces a second mail with the same password, because the service
                // keeps what it sent to the manager.
                WaitFor(() => Smtp.Messages.Count == 2);
                Assert.Equal(strPassword, Stored(iUserId, "sPassword"));
                Assert.All(Smtp.Messages, m => Assert.Contains("New password: " + strPassword, m));
                Assert.All(new[] { Receive(SmsQueue, 5), Receive(SmsQueue, 5) }, sms => Assert.Contains("is " + strPassword + " ", Ascii(sms, 1133, 877)));
            });
        }

        [Fact]
        public void UnsentTokenRequestIsQueuedOnceAtStartAndSentOnKeepAlive()
        {
            Reset();
            WithListener(service =>
            {
                int iTransactionId = AddRequest(AddUser("tokenuser", "127.0.0.1"), OperationId.ResetPassword, iStatus: 3);
                // A request already in token state with status 3 is the unsent kind that the
                // startup pass queues.
                Sql("UPDATE tbl_WAServiceRequest SET nOdinSentStatus = @p1 WHERE nTransactionId = @p0", iTransactionId, (int)OdinSentStatus.RecToken);
                Call(service, "ProcessUnsentPendingServiceReq");
                byte[] request = null;
                // Keep-alives are resent up to 10 times, one second apart, until the queued token
                // request is read off the manager queue.
                for (int i = 0; i < 10 && request == null; i++)
                {
                    Send(ResponseQueue, Message(-10005, 124, 26, "127.0.0.1", 59, "MGR1"));
                    request = Receive(ManagerQueue, 1);
                }
                Assert.Equal(new object[] { (short)OdinMsgCode.UPNCSSOTOKEN_REQ, "1|" + iTransactionId, "Secret12" }, new object[] { BitConverter.ToInt16(request, 7), Ascii(request, 58, 25), Ascii(request, 83, 32) });
                WaitFor(() => Status(iTransactionId, "nUnsolicitedSentStatus") == 1);
                // The stored procedure returning no rows shows the request was taken up once and
                // is no longer pending.
                Assert.Equal(0, Sql("CALL stp_WAGetUnsentPendingServiceReq()").Rows.Count);
            });
        }

        [Fact]
        public void UnlockAndLockRequestsReachTheManager()
        {
            Reset();
            Service service = LicensedService();
            int iUserId = AddUser("lockuser", "127.0.0.1");
            // The unlock request carries the migrated password, so one is stored for the user.
            Sql("INSERT INTO tbl_WAMigratedODINPassword (nWAUserId, sODINPassword, nTransactionId) VALUES (@p0, @p1, 0)", iUserId, Compress("Mgr12345"));
            int iUnlock = AddRequest(iUserId, OperationId.UnlockUser);
            ProcessPending(service);
            byte[] unlock = Receive(ManagerQueue, 5);
            // Byte 11 holds the action: 1 for unlock and 2 for lock, next to the "4|" and "12|"
            // references.
            Assert.Equal(new object[] { "4|" + iUnlock, (byte)1, "Mgr12345" }, new object[] { Ascii(unlock, 58, 25), unlock[11], Ascii(unlock, 83, 32) });
            Assert.False(Convert.ToBoolean(User(iUserId)["bLocked"]));

            int iLock = AddRequest(iUserId, OperationId.LockUser);
            ProcessPending(service);
            byte[] lockRequest = Receive(ManagerQueue, 5);
            Assert.Equal(new object[] { "12|" + iLock, (byte)2 }, new object[] { Ascii(lockRequest, 58, 25), lockRequest[11] });
        }

        [Fact]
        public void SsoTokenReplyReachesTheSignInService()
        {
            Reset();
            WithListener(service =>
            {
                // The token reply holds the status short at 9, the login at 26, the group at 42,
                // the control number at 123 and the token at 195, in 226 bytes.
                Send(ResponseQueue, Message((short)OdinMsgCode.UPNCSSOTOKEN_RESP, 226, 9, (short)1, 26, "ssouser", 42, "GRP|9", 123, "CTRL-42", 195, "TOKEN-XYZ"));
                WaitFor(() => ErrorLogText().Contains("User ssouser (GRP|9) control number CTRL-42 token TOKEN-XYZ status True"));
            });
        }
    }
}
