/*
 * Runs each notification job end to end, from rows inserted into the database through the
 * service's own fetch and processing, and checks what comes out: mails captured by the SMTP sink,
 * fixed-layout SMS records read off the SMS queue, spooled print files, the request and user rows,
 * and the event and error logs. Every test begins with Reset() and a licensed service, queues
 * requests with AddRequest, and then runs ProcessPending once, or twice with a settings change
 * between the runs. Tests that change parameters keep the values SetParams returns and restore
 * them in a finally block, so a failing assertion cannot leak settings into later tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FT.GenericBL;
using Xunit;
using static PwdMailerService.Tests.Harness;
using Service = PwdMailerService.PwdMailerService;

namespace PwdMailerService.Tests
{
    /// <summary>
    /// The notification jobs, each from rows in the database through the service's own fetch and
    /// ProcessWebRequest: reset, send, PTN, manager password fetch, unlock, create, retry, print
    /// server and the logs.
    /// </summary>
    public class NotificationTests
    {
        [Fact]
        public void ResetStoresNewPasswordAndSendsItBySmsMailAndPaddedTextLetter()
        {
            Reset();
            // SetParams returns the previous values, and the finally block hands them back to
            // restore the padding settings even when an assertion fails.
            string[] saved = SetParams("TXT_PRINTING_PADDING_FIELD", "TELEPHONE", "TXT_PRINTING_PADDING_LENGTH", "14");
            try
            {
                Service service = LicensedService();
                // The second user has no mail address, so its request is the one expected to fail
                // at the mail step.
                int iUser = AddUser("x"), iNoMail = AddUser("y", strEmail: null);
                int iReset = AddRequest(iUser, OperationId.ResetPassword, iPrintMode: 0, iSmsMode: 0, bImmediatePrint: true);
                int iFailed = AddRequest(iNoMail, OperationId.ResetPassword);
                ProcessPending(service);

                // The new password is only known from the mail, so the mail becomes the reference
                // that the stored value, the SMS and the letter are all compared against.
                string strPassword = Value(Mail("user@localhost"), "New password:");
                Assert.Equal(strPassword, Stored(iUser, "sPassword"));
                // Users are created with "Secret12", so an unchanged value would mean no new
                // password was generated.
                Assert.NotEqual("Secret12", strPassword);
                byte[] sms = Sms(iReset);
                // The SMS record holds the login in 12 bytes at offset 20 and the mobile number in
                // 40 bytes at offset 194.
                Assert.Equal(new[] { "x", "9876543210" }, new[] { Ascii(sms, 20, 12), Ascii(sms, 194, 40) });
                // The message text fills the last 877 bytes from offset 1133, and 1133 + 877 =
                // 2010 is the record length that Sms checks.
                Assert.Contains("is " + strPassword + " ", Ascii(sms, 1133, 877));
                // The text letter carries the password and the telephone padded to 14.
                Assert.Contains(SpooledPrints(), p => p.Contains("Password: " + strPassword) && p.Contains("Telephone: 9876543210      Fax:"));
                // The order is nStatus, nPrintStatus, nSmsStatus and nEmailStatus, as Statuses
                // reads them: the request is finished (4) and each channel reports 1.
                Assert.Equal(new[] { 4, 1, 1, 1 }, Statuses(iReset));
                // The mails' attachment files are closed once sent.
                using (File.Open(Path.Combine(OutDir, "Attachments", "clientlogo.gif"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

                // The request row records a missing address as this message, with email status 2,
                // instead of stopping the whole batch.
                Assert.Equal("Email Id does not exist", Request(iFailed)["sMessage"].ToString().Trim());
                Assert.Equal(2, Convert.ToInt32(Request(iFailed)["nEmailStatus"]));
            }
            finally
            {
                SetParams(saved);
            }
        }

        [Fact]
        public void ExpireStoresNewPasswordAndPrintsHtmlLetterThroughBrowser()
        {
            Reset();
            // With the printing flag off, the letter is the HTML template, and the telephone keeps
            // its single space with no padding.
            string[] saved = SetParams("TXT_PWD_PRINTING_FLAG", "OFF");
            try
            {
                Service service = LicensedService();
                int iUser = AddUser("x");
                int iExpire = AddRequest(iUser, OperationId.ExpirePassword, iPrintMode: 0, bImmediatePrint: true);
                ProcessPending(service);

                string strPassword = Value(Mail("user@localhost"), "New password:");
                Assert.Equal(strPassword, Stored(iUser, "sPassword"));
                Assert.NotEqual("Secret12", strPassword);
                Assert.Contains(SpooledPrints(), p => p.Contains("<p>Password: " + strPassword + "</p>") && p.Contains("Telephone: 9876543210 Fax:"));
                Assert.Equal(1, Convert.ToInt32(Request(iExpire)["nPrintStatus"]));
            }
            finally
            {
                SetParams(saved);
            }
        }

        [Fact]
        public void SendPasswordMailsStoredOrMigratedPasswordAndSmsVariantAlwaysTexts()
        {
            Reset();
            Service service = LicensedService();
            int iPlain = AddUser("x", strEmail: "x@localhost");
            int iSms = AddUser("s", strPassword: "ViaSms42");
            int iMigrated = AddUser("m", "127.0.0.1", strEmail: "m@localhost");
            // Clearing bODINUser makes the service read this user's password from the migrated
            // store instead of the user row.
            Sql("UPDATE tbl_WAUser SET bODINUser = FALSE WHERE nWAUserId = @p0", iMigrated);
            // The migrated password is stored compressed, so a plain "Migr8ted" in the mail shows
            // the service decompressed it.
            Sql("INSERT INTO tbl_WAMigratedODINPassword (nWAUserId, sODINPassword, nTransactionId) VALUES (@p0, @p1, 0)", iMigrated, Compress("Migr8ted"));
            AddRequest(iPlain, OperationId.SendPassword);
            // Email mode -1 leaves the mail out, so only the SMS can carry the stored password.
            int iSmsRequest = AddRequest(iSms, OperationId.SendPasswordThroughSMS, iEmailMode: -1);
            AddRequest(iMigrated, OperationId.SendPassword);
            ProcessPending(service);

            Assert.Equal("Secret12", Value(Mail("x@localhost"), "Password:"));
            Assert.Contains("is ViaSms42 ", Ascii(Sms(iSmsRequest), 1133, 877));
            Assert.Equal("Migr8ted", Value(Mail("m@localhost"), "Password:"));
        }

        [Fact]
        public void PtnRequestsGenerateStoreAndMailNewPtn()
        {
            Reset();
            Service service = LicensedService();
            // Each operation gets its own user p0, p1 and p2, with a mail address built from the
            // same index, and ManualOTP mails label the value "New PTN:" where the others use
            // "PTN:".
            var cases = new[] { OperationId.SendPTN, OperationId.OTPPTN, OperationId.ManualOTP }
                .Select((op, i) => new { User = AddUser("p" + i, strEmail: "p" + i + "@localhost"), Op = op, Label = op == OperationId.ManualOTP ? "New PTN:" : "PTN:" }).ToList();
            foreach (var c in cases)
                AddRequest(c.User, c.Op);
            // A user with no mobile number still gets the mail; one renamed after the poll, whose
            // PTN cannot be stored, gets nothing.
            int iNoMobile = AddRequest(AddUser("n", strEmail: "n@localhost", strMobile: null), OperationId.SendPTN, iSmsMode: 0);
            int iRenamed = AddRequest(AddUser("g", strEmail: "g@localhost"), OperationId.SendPTN, iSmsMode: 0);
            // The action runs inside ProcessPending, after the requests are fetched, so the
            // service still holds login "g" when it tries to store that user's PTN.
            ProcessPending(service, () => Sql("UPDATE tbl_WAUser SET sLoginUserId = 'g2' WHERE sLoginUserId = 'g'"));

            foreach (var c in cases)
            {
                // cases.IndexOf(c) gives back the index the address was built from: for example,
                // the second case reads the mail sent to p1@localhost.
                string strPtn = Value(Mail("p" + cases.IndexOf(c) + "@localhost"), c.Label);
                Assert.Equal(6, strPtn.Length);
                Assert.Equal(strPtn, Stored(c.User, "sPTN"));
            }
            Assert.Equal(6, Value(Mail("n@localhost"), "PTN:").Length);
            Assert.Equal(2, Convert.ToInt32(Request(iNoMobile)["nSmsStatus"]));
            // The angle brackets match the whole address, so the mail to the renamed user is not
            // confused with any other.
            Assert.DoesNotContain(Smtp.Messages, m => m.Contains("<g@localhost>"));
            // A null here means no SMS came within the timeout, so the failed PTN produced no text
            // either.
            Assert.Null(Receive(SmsQueue, 1));
            Assert.Equal("Not an odin User. PTN generation failed", Request(iRenamed)["sMessage"]);
        }

        [Fact]
        public void PtnRequestsForUserWithPtnRefuseSendPtnAndResendStoredPtn()
        {
            Reset();
            Service service = LicensedService();
            // Both users already have a PTN, which decides whether a request refuses or resends.
            int iSmsOnly = AddUser("z", strEmail: "z@localhost", strPTN: "abc123"), iManual = AddUser("e", strEmail: "e@localhost", strPTN: "def456");
            int iSendPtn = AddRequest(iSmsOnly, OperationId.SendPTN);
            // SendSMSOnly ('S') and ManualEmailandSMSOTP ('E') resend the stored PTN.
            int iSmsOnlyRequest = AddRequest(iSmsOnly, OperationId.SendSMSOnly, iSmsMode: 0);
            int iManualRequest = AddRequest(iManual, OperationId.ManualEmailandSMSOTP, iSmsMode: 0);
            ProcessPending(service);

            Assert.Equal("PTN already exists for the user", Request(iSendPtn)["sMessage"]);
            Assert.Contains("is abc123 ", Ascii(Sms(iSmsOnlyRequest), 1133, 877));
            Assert.Contains("is def456 ", Ascii(Sms(iManualRequest), 1133, 877));
            Assert.Equal("abc123", Value(Mail("z@localhost"), "PTN:"));
            Assert.Equal("def456", Value(Mail("e@localhost"), "New PTN:"));
            // Neither resend replaced the PTN that was already stored.
            Assert.Equal(new[] { "abc123", "def456" }, new[] { Stored(iSmsOnly, "sPTN"), Stored(iManual, "sPTN") });
        }

        [Fact]
        public void ManagerPasswordFetchStoresMigratedPasswordAfterBulkCopyFails()
        {
            Reset();
            Service service = LicensedService();
            int iUser = AddUser("o", "127.0.0.1");
            // The manager settings row points at the same host as the user's manager IP, with an
            // encrypted login password, so the service attempts the bulk copy before it falls
            // back.
            Sql("INSERT INTO tbl_WAOdinManagerSettings (sManagerIP, sDBIP, sDBName, sDBLoginId, sDBPassword, sManagerVersion) VALUES ('127.0.0.1', '127.0.0.1', 'ODIN', 'sa', @p0, '9')", GenericMethods.EncryptPassword("sa"));
            Sql("INSERT INTO tbl_WAMigratedODINPassword (nWAUserId, sODINPassword, nTransactionId) VALUES (@p0, @p1, 0)", iUser, Compress("Fetched7"));
            AddRequest(iUser, OperationId.SendODINpwd);
            ProcessPending(service);

            Assert.Equal("Fetched7", Stored(iUser, "sPassword"));
            // The failed bulk copy leaves an event naming DumpSendPasswordRecordsinODIN, while the
            // migrated password is still stored.
            Assert.Contains(EventLogMessages(), m => m.Contains("DumpSendPasswordRecordsinODIN"));
        }

        [Fact]
        public void UnlockClearsTheLock()
        {
            Reset();
            Service service = LicensedService();
            int iUser = AddUser("x");
            AddRequest(iUser, OperationId.UnlockUser);
            ProcessPending(service);
            Assert.False(Convert.ToBoolean(User(iUser)["bLocked"]));
        }

        [Fact]
        public void CreateUserStoresAndMailsNewPassword()
        {
            Reset();
            Service service = LicensedService();
            int iUser = AddUser("x");
            AddRequest(iUser, OperationId.CreateUser);
            ProcessPending(service);
            string strPassword = Value(Mail("user@localhost"), "New password:");
            Assert.NotEqual("Secret12", strPassword);
            Assert.Equal(strPassword, Stored(iUser, "sPassword"));
        }

        [Fact]
        public void ReadyRowsResendRequestOrUserPasswordWithoutNewOne()
        {
            Reset();
            Service service = LicensedService();
            int iUser = AddUser("x", strEmail: "x@localhost"), iStored = AddUser("r", strEmail: "r@localhost");
            // Rows inserted with status 2 and email mode 4 are sent again without making a new
            // password: the reset mails the user's current "Secret12".
            AddRequest(iUser, OperationId.ResetPassword, iEmailMode: 4, iStatus: 2);
            int iRequest = AddRequest(iStored, OperationId.SendPassword, iEmailMode: 4, iStatus: 2);
            // For a send request, the password carried in the request row itself is what gets
            // mailed, not the one in the user row.
            Sql("UPDATE tbl_WAServiceRequest SET sPassword = @p1 WHERE nTransactionId = @p0", iRequest, GenericMethods.EncryptPassword("Before99"));
            ProcessPending(service);

            Assert.Equal("Secret12", Value(Mail("x@localhost"), "New password:"));
            Assert.Equal("Before99", Value(Mail("r@localhost"), "Password:"));
            // No user password changes, which shows the ready rows only resend.
            Assert.Equal(new[] { "Secret12", "Secret12" }, new[] { Stored(iUser, "sPassword"), Stored(iStored, "sPassword") });
        }

        [Fact]
        public void PrintServerPrintsWhatTheMailServiceHandedOver()
        {
            Reset();
            Service service = LicensedService();
            int iUser = AddUser("x");
            int iRequest = AddRequest(iUser, OperationId.ResetPassword, iPrintMode: 0, bImmediatePrint: true);
            int iPtnRequest = AddRequest(AddUser("p", strEmail: "p@localhost"), OperationId.SendPTN, iPrintMode: 0, bImmediatePrint: true);
            // In EMAILSMS mode the mail run only hands prints over to tbl_WAPrintRequest, so
            // nothing containing the password is spooled yet.
            SetAppSetting("ServiceMode", "EMAILSMS");
            ProcessPending(service);
            string strPassword = Value(Mail("user@localhost"), "New password:");
            Assert.DoesNotContain(SpooledPrints(), p => p.Contains(strPassword));
            // A PTN request hands over the new PTN, not the password.
            Assert.Equal(Value(Mail("p@localhost"), "PTN:"), GenericMethods.DecryptPassword(Sql("SELECT sPassword FROM tbl_WAPrintRequest WHERE nTransactionId = @p0", iPtnRequest).Rows[0][0].ToString()));

            // The second run in PRINT mode picks up the handed-over rows and prints them.
            SetAppSetting("ServiceMode", "PRINT");
            ProcessPending(service);
            Assert.Contains(SpooledPrints(), p => p.Contains("Password: " + strPassword));
            DataRow drPrint = Sql("SELECT * FROM tbl_WAPrintRequest WHERE nTransactionId = @p0", iRequest).Rows[0];
            // The print request ends with nStatus 4 and nPrintStatus 1.
            Assert.Equal(new[] { 4, 1 }, new[] { Convert.ToInt32(drPrint["nStatus"]), Convert.ToInt32(drPrint["nPrintStatus"]) });
        }

        [Fact]
        public void LogsCarryTheWrittenMessages()
        {
            Reset();
            Service service = LicensedService();
            int iUser = AddUser("x");
            int iMigrated = AddUser("m", "127.0.0.1");
            Sql("UPDATE tbl_WAUser SET bODINUser = FALSE WHERE nWAUserId = @p0", iMigrated);
            AddRequest(iUser, OperationId.ResetPassword, iSmsMode: 0);
            int iNoPassword = AddRequest(iMigrated, OperationId.SendPassword);
            ProcessPending(service);

            // Reading the SMS within 5 seconds shows the event log is checked after the text
            // really went out.
            Assert.NotNull(Receive(SmsQueue, 5));
            List<string> lstEvents = EventLogMessages();
            // Each event line ends with a fixed pattern of step, user id and result, so matching
            // the end avoids depending on the leading timestamp.
            Assert.Contains(lstEvents, m => m.EndsWith(" : MailerLog : Send Sms : " + iUser + " : Sms sent to the user for = " + iUser));
            Assert.Contains(lstEvents, m => m.EndsWith(" : Send Email : user@localhost for the user = " + iUser + " : Email sent to = user@localhost for the user = " + iUser));
            // A migrated user with nothing in the store: the error log and the request say so.
            Assert.Contains("| DecryptOdinPwd | Empty password string retrive from db for the UserId: " + iMigrated, ErrorLogText());
            Assert.Contains("| SendPasswordToUser - Password :  | Password could not be fetched for the user = " + iMigrated, ErrorLogText());
            Assert.Equal("Error occurred while fetching password.", Request(iNoPassword)["sMessage"]);
        }

        /// <summary>The one mail sent to the address.</summary>
        private static string Mail(string strAddress)
        {
            // Assert.Single fails if no mail or more than one mail is addressed to the address,
            // and the angle brackets stop one address matching as the tail of another.
            return Assert.Single(Smtp.Messages, m => m.Contains("<" + strAddress + ">"));
        }

        /// <summary>The word after a label in a text.</summary>
        private static string Value(string strText, string strLabel)
        {
            // The label is escaped and then followed by one space and the first run of word
            // characters, so "New password: Ab3xY9 ..." gives "Ab3xY9".
            Match match = Regex.Match(strText, Regex.Escape(strLabel) + @" (\w+)");
            Assert.True(match.Success, strLabel + " not in: " + strText);
            return match.Groups[1].Value;
        }

        /// <summary>The next SMS record, checked to be the request's.</summary>
        private static byte[] Sms(int iTransactionId)
        {
            // A null record means nothing arrived within the timeout, which the next line turns
            // into a failure.
            byte[] record = Receive(SmsQueue, 5);
            Assert.NotNull(record);
            // The record must be 2010 bytes, start with "10003" in its first 5 bytes, and carry
            // the transaction id in the 10 bytes from offset 10.
            Assert.Equal(new object[] { 2010, "10003", iTransactionId.ToString() }, new object[] { record.Length, Ascii(record, 0, 5), Ascii(record, 10, 10) });
            return record;
        }

        private static int[] Statuses(int iTransactionId)
        {
            DataRow dr = Request(iTransactionId);
            // The column order here fixes the order of the expected arrays in the tests.
            return new[] { "nStatus", "nPrintStatus", "nSmsStatus", "nEmailStatus" }.Select(c => Convert.ToInt32(dr[c])).ToArray();
        }
    }
}
