/*
 * Runs password and PTN transactions for one user. It resets, unlocks, locks or regenerates
 * credentials through the SSO service, the ODIN manager or the WEBADMIN database, then delivers
 * the secret as an SMS queue record, as an e-mail with an HTML body or a PDF attachment, and as
 * local print. Every instance method works on the User held in objUser: the clear secret is placed
 * in that User's fields, templates from the Templates folder beside the executable are filled from
 * them, and channel outcomes are recorded against the transaction through SetSendModeStatus or its
 * print variant. PDF building reads static header and footer images that InitializeImages must
 * load first, and it runs under a static lock, so only one PDF is built at a time in the process.
 * Most methods catch and log their own errors, so callers learn results from the status rows and
 * the boolean returns rather than from exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using iTextSharpWeb.text;
using iTextSharpWeb.text.pdf;
using iTextSharpWeb.text.pdf.security;
using System.Xml;
using FT.UserBL;
using FT.GenericBL;
using System.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Collections;
using System.Windows.Forms;
using System.Data;
using System.ComponentModel;
using System.Net.Mail;
using Net.Sf.Pkcs11;
using System.Management;
using iNetNetAUTH;
using System.Text.RegularExpressions;

namespace PwdMailerService
{
    public partial class ServiceMethods
    {
        /// <summary>
        /// Holds the user the current transaction acts on. The notify methods put the clear
        /// password or PTN into its Password and PTN fields before the template fillers read them,
        /// so those fields must hold clear values before any mail, SMS, HTML, text or PDF is built.
        /// Only the constructor that takes a User assigns it.
        /// </summary>
        User objUser;
        /// <summary>
        /// Static, so the lock around GeneratePasswordPdf is shared by every ServiceMethods
        /// instance in the process. That serialises use of the static header and footer images,
        /// whose alignment and scale each PDF build changes in place, and of the font registration
        /// done through the static FontFactory.
        /// </summary>
        private static readonly object lockObj = new object();

        #region"Variable Declaration"

        // Application folders
        private string _strCurrBasePath
        {
            // Recomputed on each access from the running executable's path, so every template and
            // attachment path resolves against the folder that holds the program rather than the
            // current working directory. Example: an executable at C:\Svc\Mailer.exe gives C:\Svc.
            get
            {
                return Directory.GetParent(System.Windows.Forms.Application.ExecutablePath).FullName;
            }
        }
        /// <summary>
        /// Root folder for templates under the program folder; generated per-transaction files such
        /// as Password_&lt;id&gt;.pdf or Ptn_&lt;id&gt;.html are written directly inside it, next
        /// to the template subfolders.
        /// </summary>
        private string _strTemplatesFolder = "Templates";
        private string _strAttachmentFolder = "Attachments";
        private string _strPrintTemplateFolder = "PrintTemplate";
        private string _strEmailTemplateFolder = "EmailTemplate";
        private string _strSMSTemplateFolder = "SmsTemplate";
        /// <summary>
        /// Password notifications read templates from Templates\PasswordTemplate and PTN
        /// notifications from Templates\PtnTemplate. Both trees use the same EmailTemplate,
        /// SmsTemplate and PrintTemplate subfolder names, so one set of file-name fields serves
        /// either.
        /// </summary>
        private string _strPwdTemplateFolder = "PasswordTemplate";
        private string _strPTNTemplateFolder = "PtnTemplate";

        // Template XMLs
        private string _strSMSTemplateFile = "SMS.htm";
        /// <summary>
        /// Print.htm is the HTML print layout filled by GeneratePasswordHtml when text printing is
        /// off; the .txt layout further down replaces it when TXT_PWD_PRINTING_FLAG is ON.
        /// </summary>
        private string _strPrintTemplateFile = "Print.htm";
        /// <summary>
        /// Mail body used in PDF mode: the secret then travels in the PDF attachment, and
        /// CreateMailBody fills this body from the same %%=TOKEN=%% placeholders as the HTML
        /// templates.
        /// </summary>
        private string _strEmailTemplateFile = "Email.htm";
        /// <summary>
        /// Tag map that GeneratePasswordPdf loads first to learn the font family files and the
        /// named font styles that the XML layout templates refer to by name.
        /// </summary>
        private string _strEmailTagMapFile = "Email_Tagmap.xml";
        /// <summary>
        /// The files ending in Template.xml are PDF layouts read by GeneratePasswordPdf; the
        /// matching .htm files serve as the mail body instead when IS_PASSWORD_PDF is not ON.
        /// </summary>
        private string _strResetPwdEmailPDFTemplateFile = "Email_ResetPwdTemplate.xml";
        private string _strSendPwdEmailPDFTemplateFile = "Email_SendPwdTemplate.xml";
        private string _strResetPwdEmailHTMLTemplateFile = "Email_ResetPwd.htm";
        private string _strSendPwdEmailHTMLTemplateFile = "Email_SendPwd.htm";
        private string _strResetPTNEmailPDFTemplateFile = "Email_ResetPTNTemplate.xml";
        private string _strSendPTNEmailPDFTemplateFile = "Email_SendPTNTemplate.xml";
        private string _strResetPTNEmailHTMLTemplateFile = "Email_ResetPTN.htm";
        private string _strSendPTNEmailHTMLTemplateFile = "Email_SendPTN.htm";
        /// <summary>
        /// Plain-text print layout with square-bracket placeholders such as [NAME], filled by
        /// GeneratePasswordText and sent raw to the default printer.
        /// </summary>
        private string _strPrintTextTemplateFile = "Print.txt";

        // for itextsharp pdf
        private static iTextSharpWeb.text.Image imgHeader;
        /// <summary>
        /// Loaded only by the static InitializeImages and shared by every PDF build.
        /// GeneratePasswordPdf sets their Alignment and may rescale them in place, which is one
        /// reason PDF builds run under lockObj.
        /// </summary>
        private static iTextSharpWeb.text.Image imgFooter;

        /// <summary>
        /// All paths are joined with a backslash, and GeneratePasswordHtml, GeneratePasswordPdf and
        /// GeneratePasswordText locate the output folder by the last backslash, so a path built
        /// with another separator would make those splits throw.
        /// </summary>
        private string _strPathSeparator = @"\";

        // For internet explorer
        bool documentLoaded;
        /// <summary>
        /// Flags set by the browser event handlers ie_DocumentComplete and
        /// ie_PrintTemplateTeardown. Being instance fields, one ServiceMethods object can track the
        /// state of one browser document at a time.
        /// </summary>
        bool documentPrinted;

        /// <summary>
        /// Milliseconds handed to SmtpClient.Timeout for each synchronous send; both constructors
        /// start it at 300000, which is five minutes.
        /// </summary>
        int smtpTimeout;

        #endregion

        #region Functions

        /// <summary>
        /// Sets only the SMTP timeout. objUser and logwriter stay null, so members that read the
        /// user or write to logwriter need the constructor that takes a User.
        /// </summary>
        public ServiceMethods()
        {
            smtpTimeout = 300000;
            // An absent or empty SMTPTimeout setting keeps the default. A value that does not
            // parse, such as "5min", also keeps it, because smtpTimeout is assigned only inside
            // the successful TryParse branch. Example: "60000" gives a one-minute timeout.
            string strsmtpTimeoutValue = ConfigurationManager.AppSettings["SMTPTimeout"];
            if (strsmtpTimeoutValue != null && string.Empty != strsmtpTimeoutValue)
            {
                int smtpTimeoutValue = 300000;
                if (int.TryParse(strsmtpTimeoutValue, out smtpTimeoutValue))
                {
                    smtpTimeout = smtpTimeoutValue;
                }
            }
        }

        /// <summary>
        /// Created only by the constructor that takes a User. Most catch blocks in this class log
        /// through it, so on an instance made with the parameterless constructor the logging call
        /// inside a catch would itself throw.
        /// </summary>
        public LogWriter logwriter;

        /// <summary>
        /// Sets User Object while constructing the Service Methods Object
        /// </summary>
        /// <param name="objCurrUser"></param>
        public ServiceMethods(User objCurrUser)
        {
            // The user given here is the one every later instance call reads and overwrites. The
            // timeout parsing below follows the same rules as in the parameterless constructor.
            objUser = objCurrUser;
            logwriter = new LogWriter("PasswordMailer", "PwdMailerService", ".");
            smtpTimeout = 300000;
            string strsmtpTimeoutValue = ConfigurationManager.AppSettings["SMTPTimeout"];
            if (strsmtpTimeoutValue != null && string.Empty != strsmtpTimeoutValue)
            {
                int smtpTimeoutValue = 300000;
                if (int.TryParse(strsmtpTimeoutValue, out smtpTimeoutValue))
                {
                    smtpTimeout = smtpTimeoutValue;
                }
            }
        }

        /// <summary>
        /// Returns a cryptographically random index below the given count
        /// </summary>
        /// <param name="iCount"></param>
        /// <returns></returns>
        private static int GetSecureRandomIndex(int iCount)
        {
            // Four random bytes form an unsigned 32-bit value, which is reduced modulo the count.
            // Example: bytes that read as 1000 with a count of 62 give 1000 % 62 = 8. A count of
            // zero would divide by zero, so callers pass the length of a non-empty string.
            byte[] randomBytes = new byte[4];
            // A new generator is created and disposed for every index, so drawing a 12-character
            // password creates and releases twelve generators.
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            return (int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)iCount);
        }

        /// <summary>
        /// Generate random password
        /// </summary>
        /// <returns></returns>
        private string GenerateRandomPassword()
        {
            try
            {
                // Candidate characters. Each position draws one index into this string, so a
                // character that appears more than once here is proportionally more likely to be
                // chosen.
                string _allowedChars = "Aa23b4C5c6D7d2E9eFf24G3g4H5h657J9j6Kk2347M5m6N7nPp2Q3q9R4r5Ss6Tt7UuV9vWw2X3x4Y5y6Z7z";
                int Length = 12;
                // The configured RESET_PASSWORD_LENGTH decides the length; the 12 above only
                // stands until TryParse writes its result into Length.
                int.TryParse(Convert.ToString(ConfigManager.RESET_PASSWORD_LENGTH), out Length);
                char[] chars = new char[Length];

                for (int i = 0; i < Length; i++)
                {
                    chars[i] = _allowedChars[GetSecureRandomIndex(_allowedChars.Length)];
                }

                string strGenPwd = new string(chars);
                // Accepts six up to RESET_PASSWORD_LENGTH letters or digits, and the two negative
                // lookaheads reject strings made only of digits, such as "482913", or only of
                // letters, such as "abcdEF". Because the upper bound comes from the same setting
                // as Length, the digit-and-letter mix and the minimum of six are the tests that
                // can reject a draw.
                Regex regex = new Regex("(?!^[0-9]*$)(?!^[a-zA-Z]*$)^([a-zA-Z0-9]{6," + ConfigManager.RESET_PASSWORD_LENGTH + "})$");
                if (!regex.IsMatch(strGenPwd))
                {
                    // A rejected draw is not repaired: a fresh recursive call draws a whole new
                    // string, and each retry adds a stack frame until a draw passes.
                    strGenPwd = GenerateRandomPassword();
                }
                return strGenPwd;
            }
            catch (Exception e)
            {
                // Any exception, from the configuration read, the generator or the regex, yields
                // an empty string instead of propagating.
                return "";
            }
        }

        private string GenerateRandomPTN()
        {
            try
            {
                // Same drawing scheme as GenerateRandomPassword with a wider alphabet.
                // GeneratePtnAndNotify lower-cases the result, so the upper-case letters here only
                // raise how often each letter occurs.
                string _allowedChars = "A1a2B3b41C5c6D7d82E9e0F1f24G3g4H5h65I7i8J9j06K1k2L3l47M5m6N7n8OoP1p2Q3q9R4r5Ss6Tt7Uu8V9v0W1w2X3x4Y5y6Z7z0";
                int Length = 6;
                // PTN_LENGTH from configuration replaces the default of 6 once TryParse writes its
                // result.
                int.TryParse(Convert.ToString(ConfigManager.PTN_LENGTH), out Length);
                char[] chars = new char[Length];

                for (int i = 0; i < Length; i++)
                {
                    // Pauses two milliseconds before each character, so a six-character PTN takes
                    // at least about twelve milliseconds; the random bytes themselves come from
                    // the cryptographic generator, not the clock.
                    Thread.Sleep(2);
                    chars[i] = _allowedChars[GetSecureRandomIndex(_allowedChars.Length)];
                }

                string strGenPTN = new string(chars);
                // Here the upper bound is the parsed Length rather than the raw setting. The two
                // lookaheads reject all-digit and all-letter draws, which are then drawn again by
                // recursion.
                Regex regex = new Regex("(?!^[0-9]*$)(?!^[a-zA-Z]*$)^([a-zA-Z0-9]{6," + Length + "})$");
                if (!regex.IsMatch(strGenPTN))
                {
                    strGenPTN = GenerateRandomPTN();
                }
                return strGenPTN;
            }
            catch (Exception e)
            {
                // Any failure returns an empty string rather than throwing.
                return "";
            }
        }


        /// <summary>
        /// Generate PTN and notify the PTN
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strPrintMode"></param>
        /// <param name="strSmsMode"></param>
        /// <param name="strEmailMode"></param>
        public void GeneratePtnAndNotify(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, int iOperationId, bool bImmediatePrint, char chrCreatePTN, bool bGenerateLocalPTN = false, int nOdinTransType = 0, string sSourceApp = "", DateTime dtCreationDate = default(DateTime))
        {
            // The chrCreatePTN flag drives the flow: 'N' stops with the failure code on all three
            // channels, 'Y' draws a new PTN, and any other value, such as 'S', resends the PTN
            // already held encrypted in objUser.PTN. With SSO active for the user and
            // bGenerateLocalPTN false, the SSO service handles the request; otherwise the PTN is
            // stored in the database first, and SMS, e-mail and print then run in that order, each
            // writing its own status.
            try
            {
                string pwd = string.Empty;
                // The 'N' flag records that a PTN already exists for the user; all three status
                // columns get the failure code and nothing is generated or sent.
                if (chrCreatePTN == 'N')
                {
                    SetSendModeStatus(strTransactionId, "PTN already exists for the user", (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures);
                    return;
                }

                bool isSSOEnabled = false;

                SSOUser objSSOUser = null;
                // The SSO lookup is made only when SSO is enabled globally; the user's own
                // SSOEnabled flag then picks the path, so a globally enabled setup can still
                // handle a non-SSO user locally.
                if (GenericConfigManager.IS_SSO_ENABLED == true)
                {
                    objSSOUser = new SSOUser(objUser.UserId, objUser.GroupId, (DataSet)null);
                    isSSOEnabled = objSSOUser.SSOEnabled;
                }

                if (isSSOEnabled == true && bGenerateLocalPTN == false)
                {

                    // Request type 1 asks SSO for a new PTN when the flag is 'Y'; every other flag
                    // that reaches this point, such as the resend 'S', is sent as type 2.
                    int reqType = chrCreatePTN == 'Y' ? 1 : 2;

                    SSOResponse objResponse = SSO.ResetPTN(objUser.UserId, objSSOUser.APPId, GenericConfigManager.SSO_HOST_IP_ADDRESS, reqType);

                    if (objResponse.ResponseStatus == true)
                    {
                        // -1 in all three status columns records that the request was handed to
                        // SSO; no local channel runs on this path.
                        SetSendModeStatus(strTransactionId, "Request sent to SSO", -1, -1, -1);
                    }
                    else
                    {
                        SetSendModeStatus(strTransactionId, objResponse.ResponseMessage, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures);
                    }

                }
                else
                {
                    // In both branches objUser.PTN ends up holding the clear PTN for the templates
                    // while pwd holds the encrypted form for storage: a new PTN is lower-cased and
                    // then encrypted, and an existing one arrives encrypted in objUser.PTN and is
                    // decrypted back into it.
                    if (chrCreatePTN == 'Y')
                    {
                        pwd = GenerateRandomPTN().ToLower();
                        objUser.PTN = pwd;
                        pwd = GenericMethods.EncryptPassword(pwd);
                    }
                    else
                    {
                        pwd = objUser.PTN;
                        objUser.PTN = GenericMethods.DecryptPassword(pwd);
                    }

                    
                    // SMS, email and print run only when the stored procedure saved the PTN.
                    bool bPTNSaved = false;
                    Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);
                    // The stored procedure returns a bool saying whether the PTN was saved; false
                    // ends the method after marking every channel failed. A null or non-bool
                    // result makes the cast throw into the outer catch, which only logs, so no
                    // status is written in that case.
                    if ((bool)db.ExecuteScalar("stp_WASetPtnAndUpdateStatus", objUser.UserId, objUser.GroupId, pwd, System.Convert.ToInt32(strTransactionId)))
                    {
                        bPTNSaved = true;

                        // With user data mirrored in Redis, the encrypted PTN is also written
                        // there through UpdatePTNInRedis, keeping the mirror in step with the
                        // database row.
                        if (ConfigManager.USER_DATA_IN_REDIS_FLAG == "ON")
                        {
                              FT.UserBL.Redis.CommonMethod.UpdatePTNInRedis(objUser.UserId, pwd);
                        }
                    }
                    else
                    {
                        SetSendModeStatus(strTransactionId, "Not an odin User. PTN generation failed", (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures);
                        return;
                    }

                    string objPTNTemplateFilePath = string.Empty;
                    string objHtmlFilePath = string.Empty;
                    string tagMapFilePath = string.Empty;
                    string strLogPara = string.Empty;
                    string strClientLogoPath = string.Empty;

                    #region sms
                    // Status calls pass print, SMS and e-mail values in that order. A mode string
                    // of -1 means the channel is off for this transaction; a non-numeric mode
                    // makes Convert.ToInt32 throw into the outer catch and skips every later
                    // channel.
                    if (Convert.ToInt32(strSmsMode) != -1)
                    {
                        // Only the File mode sends an SMS; any other mode besides -1 skips SMS
                        // without writing a status.
                        if (Convert.ToInt32(strSmsMode) == (int)Password_Modes.File)
                        {
                            strLogPara = "Sms sent to the user for = " + strUserId;

                            // Both tests read MobileNo as stored, before UnCompress is applied; a
                            // stored value shorter than ten characters is rejected as invalid.
                            if (objUser.MobileNo == null || objUser.MobileNo.Length == 0)
                            {
                                SetSendModeStatus(strTransactionId, "Mobile Number does not exist", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                            else if (objUser.MobileNo.Length < 10)
                            {
                                SetSendModeStatus(strTransactionId, "Invalid mobile number", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                            else
                            {
                                // Path example: with the program in C:\Svc this becomes
                                // C:\Svc\Templates\PtnTemplate\SmsTemplate\SMS.htm.
                                string SMSTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strSMSTemplateFolder + _strPathSeparator + _strSMSTemplateFile;
                                StringBuilder message = GenerateSmsMessage(SMSTemplateFilePath);
                                string sEmailId = string.Empty;
                                string sMobile = string.Empty;
                                if (objUser.EMailId != null)
                                {
                                    sEmailId = GenericMethods.UnCompress(objUser.EMailId);
                                }
                                if (objUser.MobileNo != null)
                                {
                                    sMobile = GenericMethods.UnCompress(objUser.MobileNo);
                                }
                                // WriteSMStoQueue records its own failure status and returns
                                // false, so only the success case needs a status here.
                                if (WriteSMStoQueue(strTransactionId, objUser.UserId, objUser.GroupId, objUser.FirstName, objUser.LastName, sEmailId, sMobile, message))
                                {
                                    SetSendModeStatus(strTransactionId, "Sms sent successfully", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Success, (int)Mail_Sms_Mode_Status.NotRequired);
                                }

                            }
                            // The log line is written whether or not the SMS was queued;
                            // strLogPara is passed ASCII-encoded as the log data.
                            logwriter.WriteLog("MailerLog", "Send Sms", strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);

                        }

                    }
                    else
                    {
                        SetSendModeStatus(strTransactionId, "Sms mode not available", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired);
                    }
                    #endregion

                    #region Email
                    if (Convert.ToInt32(strEmailMode) != -1)
                    {
                        // Both File and RetryFile modes send mail; any other mode besides -1 skips
                        // the e-mail channel without a status.
                        if (Convert.ToInt32(strEmailMode) == (int)Password_Modes.File || Convert.ToInt32(strEmailMode) == (int)Password_Modes.RetryFile)
                        {
                            bool bIsHtml = false;
                            string passwordTemplateFilePath = string.Empty;
                            strClientLogoPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientlogo.gif";
                            // With the PDF option the secret goes into a PDF attachment built from
                            // the XML layout, later signed or protected according to
                            // configuration, and the mail body comes from Email.htm. Without it
                            // the filled HTML template itself becomes the mail body and no secret
                            // file is attached.
                            if (ConfigManager.IS_PASSWORD_PDF == "ON")
                            {
                                // In PDF mode the send template serves both the SendPTN operation
                                // and the resend flag 'S'; every other case gets the reset
                                // template.
                                if (iOperationId == (int)OperationId.SendPTN || chrCreatePTN == 'S')
                                {
                                    objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strSendPTNEmailPDFTemplateFile;
                                }
                                else
                                {
                                    objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strResetPTNEmailPDFTemplateFile;
                                }
                                passwordTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTemplateFile;
                                // The tag map sits next to the e-mail templates of the PTN tree,
                                // so PTN and password PDFs can use different fonts and styles.
                                tagMapFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTagMapFile;
                                // One output file per transaction, e.g. Templates\Ptn_1234.pdf for
                                // transaction 1234; running the same transaction again overwrites
                                // it.
                                objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Ptn_" + strTransactionId + ".pdf";
                                // The build runs under the static lock, so parallel transactions
                                // cannot change the shared header and footer images while another
                                // PDF is being built.
                                lock (lockObj)
                                GeneratePasswordPdf(objHtmlFilePath, objPTNTemplateFilePath, tagMapFilePath, "New PTN", GenericConfigManager.SMTP_RESET_PTNSUB, "Password Mailer", "Sample Vendor Inc.", objUser.PdfPwd, strTransactionId);
                            }
                            else
                            {
                                // In HTML mode only the SendPTN operation picks the send template;
                                // the 'S' flag by itself still gets the reset template here.
                                bIsHtml = true;
                                if (iOperationId == (int)OperationId.SendPTN)
                                {
                                    objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strSendPTNEmailHTMLTemplateFile;
                                }
                                else
                                {
                                    objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strResetPTNEmailHTMLTemplateFile;
                                }
                                objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Ptn_" + strTransactionId + ".html";
                                // The filled HTML file is written to disk but not attached; the
                                // mail body is filled again from the template by CreateMailBody
                                // below.
                                GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                            }
                            List<string> toAddress = new List<string>();
                            string strEMailID = string.Empty;
                            // A missing address leaves an empty entry in the list, but the length
                            // test below stops the send before that entry would be parsed as an
                            // address.
                            if (objUser.EMailId != null)
                            {
                                strEMailID = GenericMethods.UnCompress(objUser.EMailId);
                                toAddress.Add(strEMailID);
                            }
                            else
                            {
                                toAddress.Add(strEMailID);
                            }
                            List<string> ccAddress = new List<string>();

                            List<string> fileAttachmentPath = new List<string>();
                            // The PDF is attached only in PDF mode, while the client logo is
                            // attached in both modes; a missing logo file makes the Attachment
                            // constructor throw inside SendMailToUser, which then records a failed
                            // e-mail.
                            if (bIsHtml == false)
                            {
                                fileAttachmentPath.Add(objHtmlFilePath);
                            }
                            fileAttachmentPath.Add(strClientLogoPath);

                           



                            if (strEMailID.Trim().Length != 0)
                            {
                                string mailBodyTemp = string.Empty;
                                if (bIsHtml == false)
                                {
                                    // In PDF mode the body comes from Email.htm while the XML
                                    // layout went into the PDF; in HTML mode the PTN template
                                    // itself is read again as the body.
                                    mailBodyTemp = CreateMailBody(0, bIsHtml, passwordTemplateFilePath);
                                }
                                else
                                {
                                    mailBodyTemp = CreateMailBody(0, bIsHtml, objPTNTemplateFilePath);
                                }
                                // The subject follows the same send-or-reset choice as the PDF
                                // layout; SendMailToUser records success, retry or failure for the
                                // e-mail column itself.
                                if (iOperationId == (int)OperationId.SendPTN || chrCreatePTN == 'S')
                                {
                                    SendMailToUser(GenericConfigManager.SMTP_RESETPASSMAIL_FROM, toAddress, ccAddress, GenericConfigManager.SMTP_SEND_PTNSUB, mailBodyTemp, fileAttachmentPath, true, strTransactionId);
                                }
                                else
                                {
                                    SendMailToUser(GenericConfigManager.SMTP_RESETPASSMAIL_FROM, toAddress, ccAddress, GenericConfigManager.SMTP_RESET_PTNSUB, mailBodyTemp, fileAttachmentPath, true, strTransactionId);
                                }
                            }


                            // An empty address marks only the e-mail column as failed; the first
                            // two columns get NotRequired.
                            if (strEMailID.Trim().Length == 0)
                            {
                                SetSendModeStatus(strTransactionId, "Email Id does not exist ", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
                            }

                            // The log records the EMailId value as stored, not the uncompressed
                            // address used for sending.
                            strLogPara = "Email sent to = " + objUser.EMailId + " for the user = " + strUserId;
                            logwriter.WriteLog("MailerService", "Send Email", objUser.EMailId + " for the user = " + strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);

                        }

                    }
                    else
                    {
                        SetSendModeStatus(strTransactionId, "Email mode not available", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotAvailable);
                    }
                    #endregion

                    #region Print
                    // bPTNSaved is true whenever this point is reached, because a failed save
                    // returns earlier; printing runs after SMS and e-mail have already used the
                    // saved PTN.
                    if (bPTNSaved == true)
                    {
                        if (Convert.ToInt32(strPrintMode) != -1)
                        {
                            if (Convert.ToInt32(strPrintMode) == (int)Print_Mode.File)
                            {
                                // In EMAILSMS service mode nothing is printed here. With immediate
                                // print the clear PTN is handed to InsertPasswordToPrint, which
                                // encrypts it and stores it against the transaction; no print
                                // status is written on this path.
                                if (System.Configuration.ConfigurationManager.AppSettings["ServiceMode"] == "EMAILSMS")
                                {
                                    if (bImmediatePrint == true)
                                    {
                                        InsertPasswordToPrint(strTransactionId, objUser.PTN);
                                    }

                                }
                                else
                                {
                                    // The template path ends with a separator and gets Print.txt
                                    // or Print.htm appended below, while the output path gets the
                                    // matching extension; e.g.
                                    // Templates\PtnTemplate\PrintTemplate\Print.txt pairs with
                                    // Templates\Ptn_1234.txt.
                                    objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strPrintTemplateFolder + _strPathSeparator;
                                    objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Ptn_" + strTransactionId;
                                    if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                                    {
                                        objPTNTemplateFilePath += _strPrintTextTemplateFile;
                                        objHtmlFilePath += ".txt";
                                    }
                                    else
                                    {
                                        objPTNTemplateFilePath += _strPrintTemplateFile;
                                        objHtmlFilePath += ".html";
                                    }
                                    bool bDocumentPrinted = false;
                                    if (bImmediatePrint == true)
                                    {
                                        // Text printing sends the filled string straight to the
                                        // default printer. An empty string from
                                        // GeneratePasswordText, which signals its own failure, or
                                        // an empty default printer name leaves bDocumentPrinted
                                        // false.
                                        if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                                        {
                                            string sPasswordText = GeneratePasswordText(objHtmlFilePath, objPTNTemplateFilePath);
                                            if (sPasswordText != string.Empty)
                                            {
                                                string strDefaultPrinterName = RawPrinterHelper.GetDefaultPrinterName();
                                                if (strDefaultPrinterName != string.Empty)
                                                {
                                                    bDocumentPrinted = RawPrinterHelper.SendStringToPrinter(strDefaultPrinterName, sPasswordText);
                                                }
                                                else
                                                {
                                                    logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePtnAndNotify", "Default printer not available", EventType.Information);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // HTML printing first writes the filled file, then
                                            // PrintUserDocument prints that file; its bool result
                                            // decides which status is written.
                                            GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                                            bDocumentPrinted = PrintUserDocument(String.Empty, objHtmlFilePath, strTransactionId);
                                        }

                                    }
                                    // Without immediate print no status is written, so the print
                                    // column keeps whatever value it had.
                                    if (bDocumentPrinted)
                                    {
                                        SetSendModeStatus(strTransactionId, "Document printed successfully", (int)Print_Mode_Status.Success, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                                    }
                                    else
                                    {
                                        if (bImmediatePrint == true)
                                        {
                                            SetSendModeStatus(strTransactionId, "Document print failed", (int)Print_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                                        }
                                    }
                                    strLogPara = "Document sent for printing for = " + strUserId;
                                    logwriter.WriteLog("MailerLog", "Print Document", strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);
                                }

                            }
                            else
                            {
                                SetSendModeStatus(strTransactionId, "Print mode not available", (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                        }
                        else
                        {
                            SetSendModeStatus(strTransactionId, "Print mode not available", (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                        }
                    }
                    #endregion
                }
            }
            catch (Exception exc)
            {
                // An exception ends the notification at the point reached: channels already
                // handled keep their statuses, later channels get none, and only the log records
                // the error.
                logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePtnAndNotify", exc.Message, EventType.Error);
            }
        }


        /// <summary>
        /// Retry Generate PTN notify
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strEmailMode"></param>
        public void RetryGeneratePtnAndNotify(string strTransactionId, string strUserId, string strEmailMode, int iOperationId, char chrCreatePTN)
        {
            // Sends the e-mail again for a PTN transaction, using the value already in
            // objUser.PTN. It neither draws nor stores a PTN, so the caller must put the clear PTN
            // in objUser before calling, or the encrypted form would be mailed.
            try
            {
                string strLogPara = string.Empty;
                string objPTNTemplateFilePath = string.Empty;
                string objHtmlFilePath = string.Empty;
                string tagMapFilePath = string.Empty;
                string passwordTemplateFilePath = string.Empty;
                string strClientLogoPath = string.Empty;

                #region Email
                // A mode other than File or RetryFile does nothing and writes no status.
                if (Convert.ToInt32(strEmailMode) == (int)Password_Modes.File || Convert.ToInt32(strEmailMode) == (int)Password_Modes.RetryFile)
                {
                    bool bIsHtml = false;
                    strClientLogoPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientlogo.gif";
                    if (ConfigManager.IS_PASSWORD_PDF == "ON")
                    {
                        if (iOperationId == (int)OperationId.SendPTN || chrCreatePTN == 'S')
                        {
                            objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strSendPTNEmailPDFTemplateFile;
                        }
                        else
                        {
                            objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strResetPTNEmailPDFTemplateFile;
                        }
                        passwordTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTemplateFile;
                        tagMapFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTagMapFile;
                        objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Ptn_" + strTransactionId + ".pdf";
                        // The same static lock as the first send, so a retry and a first send
                        // running in parallel never build PDFs at the same moment.
                        lock (lockObj)
                            GeneratePasswordPdf(objHtmlFilePath, objPTNTemplateFilePath, tagMapFilePath, "New PTN", GenericConfigManager.SMTP_RESET_PTNSUB, "Password Mailer", "Sample Vendor Inc.", objUser.PdfPwd, strTransactionId);
                    }
                    else
                    {
                        bIsHtml = true;
                        if (iOperationId == (int)OperationId.SendPTN)
                        {
                            objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strSendPTNEmailHTMLTemplateFile;
                        }
                        else
                        {
                            objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strResetPTNEmailHTMLTemplateFile;
                        }
                        objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Ptn_" + strTransactionId + ".html";
                        GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                    }
                    List<string> toAddress = new List<string>();
                    string strEMailID = string.Empty;
                    if (objUser.EMailId != null)
                    {
                        strEMailID = GenericMethods.UnCompress(objUser.EMailId);
                        toAddress.Add(strEMailID);
                    }
                    else
                    {
                        toAddress.Add(strEMailID);
                    }
                    List<string> ccAddress = new List<string>();
                    List<string> fileAttachmentPath = new List<string>();
                    if (bIsHtml == false)
                    {
                        fileAttachmentPath.Add(objHtmlFilePath);
                    }
                    fileAttachmentPath.Add(strClientLogoPath);
                   

                    if (strEMailID.Trim().Length != 0)
                    {
                        string mailBodyTemp = string.Empty;
                        if (bIsHtml == false)
                        {
                            mailBodyTemp = CreateMailBody(0, bIsHtml, passwordTemplateFilePath);
                        }
                        else
                        {
                            mailBodyTemp = CreateMailBody(0, bIsHtml, objPTNTemplateFilePath);
                        }
                        if (iOperationId == (int)OperationId.SendPTN || chrCreatePTN == 'S')
                        {
                            SendMailToUser(GenericConfigManager.SMTP_RESETPASSMAIL_FROM, toAddress, ccAddress, GenericConfigManager.SMTP_SEND_PTNSUB, mailBodyTemp, fileAttachmentPath, true, strTransactionId);
                        }
                        else
                        {
                            SendMailToUser(GenericConfigManager.SMTP_RESETPASSMAIL_FROM, toAddress, ccAddress, GenericConfigManager.SMTP_RESET_PTNSUB, mailBodyTemp, fileAttachmentPath, true, strTransactionId);
                        }
                    }


                    if (strEMailID.Trim().Length == 0)
                    {
                        SetSendModeStatus(strTransactionId, "Email Id does not exist ", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
                    }

                    strLogPara = "Email sent to = " + objUser.EMailId + " for the user = " + strUserId;
                    logwriter.WriteLog("MailerService", "Send Email", objUser.EMailId + " for the user = " + strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);

                }
                #endregion
            }
            catch (Exception exc)
            {
                // Errors are logged under the GeneratePtnAndNotify label, so log searches for this
                // retry must look for that name.
                logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePtnAndNotify", exc.Message, EventType.Error);
            }
        }


        /// <summary>
        /// Reset User Password, Notify user and Notify enterprise admin
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strPrintMode"></param>
        /// <param name="strSmsMode"></param>
        /// <param name="strEmailMode"></param>
        public bool ResetUserPwdAndNotify(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, int iOperationId, bool bImmediatePrint)
        {
            // Becomes the return value: true when an ODIN user's change was accepted by SSO, or
            // when the user's manager version is in MANAGER_VERSION_10XPLUS_SSO_LIST, where no
            // direct manager write is made here. Every other outcome returns false.
            bool bODINSent = false;
            try
            {
                string pwd = string.Empty;
                // Reset and unlock both draw a new password, upper- or lower-cased by the
                // PASSWORD_CAPS setting, while resume-session reuses the stored one by decrypting
                // it. Any other operation id leaves pwd empty, and that empty string is what is
                // assigned and encrypted below.
                if (iOperationId == (int)Operation_Type.Reset_Password)
                {
                    if (AdminConfigManager.PasswordMailer_PASSWORD_CAPS == "ON")
                        pwd = GenerateRandomPassword().ToUpper();
                    else pwd = GenerateRandomPassword().ToLower();
                }
                else if (iOperationId == (int)Operation_Type.Unlock_User)
                {
                    if (AdminConfigManager.PasswordMailer_PASSWORD_CAPS == "ON")
                        pwd = GenerateRandomPassword().ToUpper();
                    else pwd = GenerateRandomPassword().ToLower();
                }
                else if (iOperationId == (int)Operation_Type.Unlock_Resume_Session)
                {
                    pwd = GenericMethods.DecryptPassword(objUser.Password);
                }
                // From here objUser.Password holds the clear value used by SSO, the ODIN manager
                // and the templates, and pwd holds the encrypted value for the database.
                objUser.Password = pwd;
                pwd = GenericMethods.EncryptPassword(pwd);

                bool bIsOdinUserUpdated = false;
                bool bIsOdinPwdReset = false;
                bool isUserUpdated = false;
                Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);

                // Empty mode strings count as 0. The three modes are added into one flag for the
                // stored procedure; e.g. print 1, SMS 0 and e-mail 2 give 3, and -1 for a
                // switched-off channel lowers the sum by one.
                int iPrintMode = strPrintMode != string.Empty ? Convert.ToInt32(strPrintMode) : 0;
                int iSmsMode = strSmsMode != string.Empty ? Convert.ToInt32(strSmsMode) : 0;
                int iEmailMode = strEmailMode != string.Empty ? Convert.ToInt32(strEmailMode) : 0;

                int iResetPasswordFlag = iPrintMode + iSmsMode + iEmailMode;

	            bool isSSOEnabled = false;

                SSOUser ObjSSOUser = null;
                if (GenericConfigManager.IS_SSO_ENABLED == true)
                {
                    ObjSSOUser = new SSOUser(objUser.UserId, objUser.GroupId, (DataSet)null);
                    isSSOEnabled = ObjSSOUser.SSOEnabled;
                }

                if (isSSOEnabled == true)
                {

                    // SSO receives the clear password; the final true argument is passed through
                    // unchanged.
                    SSOResponse objResponse = SSO.ResetPassword(ObjSSOUser.APPId, ObjSSOUser.InstanceId, objUser.UserId, objUser.Password, GenericConfigManager.SSO_HOST_IP_ADDRESS, true);

                    if (objResponse.ResponseStatus == false)
                    {
                        SetSendModeStatus(strTransactionId, objResponse.ResponseMessage, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures);
                    }
                    else
                    {
                        if (objUser.OdinUser == true)
                        {
                            bODINSent = true;
                            // For ODIN users the transaction's ODIN state is set to NotDownloaded,
                            // and the return value tells the caller that ODIN is involved.
                            objUser.OdinSentStatus = ((int)ODIN_Sent_Status.NotDownloaded).ToString();
                        }

                        // This call passes a ninth argument, 2, which the non-SSO calls to the
                        // same procedure leave out.
                        bIsOdinUserUpdated = (bool)db.ExecuteScalar("stp_WAResetPwdAndUpdateStatusForPM", new object[] { objUser.UserId, objUser.GroupId, pwd, objUser.EnteredBy, System.Convert.ToInt32(strTransactionId), 0, string.Empty, iResetPasswordFlag, 2 });

                        // No local notification follows on the SSO path; all three channels are
                        // marked NotAvailable along with the SSO message.
                        SetSendModeStatus(strTransactionId, "Request sent to SSO", (int)Print_Mode_Status.NotAvailable, (int)Print_Mode_Status.NotAvailable, (int)Print_Mode_Status.NotAvailable);
                    }

                }
                else
                {
                    if (objUser.OdinUser == true)
                    {
                        // Managers in the 10XPLUS list are not written to directly; for them only
                        // bODINSent is set, and neither the database nor the user is updated or
                        // notified here.
                        if (!GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(objUser.ManagerVersion))
                        {
                            // The manager write comes before the database update, so a manager
                            // failure leaves the database untouched and marks the e-mail column
                            // for retry.
                            if (GenericMethods.WritePasswordToOdinManager(objUser.UserId, objUser.ODINGroupId, objUser.Password, objUser.ManagerIP, strTransactionId, iOperationId, (int)OdinMsgCode.UPDUSRPASSWD_REQ, false, objUser.ManagerVersion))
                            {
                                bIsOdinPwdReset = true;
                            }
                            else
                            {
                                SetSendModeStatus(strTransactionId, "Failed to reset password in Odin Manager. Performing retry operation.", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Retry);
                                logwriter.WriteLog("MailerService", "MailerService", "ResetUserPwdAndNotify", "Retry operation will be performed.", EventType.Information);
                            }

                            if (bIsOdinPwdReset == true)
                            {
                                bIsOdinUserUpdated = (bool)db.ExecuteScalar("stp_WAResetPwdAndUpdateStatusForPM", new object[] { objUser.UserId, objUser.GroupId, pwd, objUser.EnteredBy, System.Convert.ToInt32(strTransactionId), 0, string.Empty, iResetPasswordFlag });
                            }
                            // Notification needs both the manager write and the database update to
                            // succeed.
                            if ((bIsOdinPwdReset == true && bIsOdinUserUpdated == true))
                            {
                                isUserUpdated = true;
                            }
                        }
                        else
                        {
                            bODINSent = true;
                        }
                    }
                    else
                    {
                        bIsOdinUserUpdated = (bool)db.ExecuteScalar("stp_WAResetPwdAndUpdateStatusForPM", new object[] { objUser.UserId, objUser.GroupId, pwd, objUser.EnteredBy, System.Convert.ToInt32(strTransactionId), 0, string.Empty, iResetPasswordFlag });
                        if (bIsOdinUserUpdated == true)
                        {
                            isUserUpdated = true;
                        }

                        // A non-SSO user in a globally SSO-enabled setup is still pushed to SSO
                        // when IS_SSO_UPDATE_FROM_WEBADMIN is set and the database update worked;
                        // the IS_SSO_ENABLED test in this condition also guarantees ObjSSOUser was
                        // built above.
                        if (GenericConfigManager.IS_SSO_ENABLED == true && isSSOEnabled == false && bIsOdinUserUpdated == true && GenericConfigManager.IS_SSO_UPDATE_FROM_WEBADMIN == true)
                        {
                            SSO.ResetPassword(ObjSSOUser.APPId, ObjSSOUser.InstanceId, objUser.UserId, objUser.Password, GenericConfigManager.SSO_HOST_IP_ADDRESS, true);
                        }
                    }

                    // Only a fully updated user is notified; NotifyResetUserPwd receives the modes
                    // back as strings, so an empty input has become "0" by now.
                    if (isUserUpdated == true)
                    {
                        NotifyResetUserPwd(strTransactionId, strUserId, iPrintMode.ToString(), iSmsMode.ToString(), iEmailMode.ToString(), iOperationId, bImmediatePrint);
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions are only logged; the return value then reflects whatever was set
                // before the failure.
                logwriter.WriteLog("MailerService", "ServiceMethods", "ResetUserPwdAndNotify", exc.Message, EventType.Error);
            }
            return bODINSent;

        }

        /// <summary>
        /// Delivers the clear password already in objUser.Password over SMS, e-mail and print, in
        /// that order, using the PasswordTemplate tree and Password_&lt;id&gt; file names. Apart
        /// from status rows and, in EMAILSMS mode, the stored print entry, it changes no stored
        /// data.
        /// </summary>
        public void NotifyResetUserPwd(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, int iOperationId, bool bImmediatePrint)
        {
            try
            {
                string strLogPara = string.Empty;
                string objPTNTemplateFilePath = string.Empty;
                string objHtmlFilePath = string.Empty;
                string tagMapFilePath = string.Empty;
                string strClientLogoPath = string.Empty;
                string strClientFooterPath = string.Empty;

                #region sms
                if (Convert.ToInt32(strSmsMode) != -1)
                {
                    if (Convert.ToInt32(strSmsMode) == (int)Password_Modes.File)
                    {
                        strLogPara = "Sms sent to the user for = " + strUserId;

                        // A missing or empty number is tested first and a short one second, as in
                        // the PTN flow; both failures mark only the SMS column.
                        if (objUser.MobileNo != null && objUser.MobileNo.Length != 0)
                        {
                            if (objUser.MobileNo.Length < 10)
                            {
                                SetSendModeStatus(strTransactionId, "Invalid mobile number", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                            else
                            {

                                // Example: with the program in C:\Svc the SMS layout is
                                // C:\Svc\Templates\PasswordTemplate\SmsTemplate\SMS.htm.
                                string SMSTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strSMSTemplateFolder + _strPathSeparator + _strSMSTemplateFile;
                                StringBuilder message = GenerateSmsMessage(SMSTemplateFilePath);
                                string sEmailId = string.Empty;
                                string sMobile = string.Empty;
                                if (objUser.EMailId != null)
                                {
                                    sEmailId = GenericMethods.UnCompress(objUser.EMailId);
                                }
                                if (objUser.MobileNo != null)
                                {
                                    sMobile = GenericMethods.UnCompress(objUser.MobileNo);
                                }
                                if (WriteSMStoQueue(strTransactionId, objUser.UserId, objUser.GroupId, objUser.FirstName, objUser.LastName, sEmailId, sMobile, message))
                                {
                                    SetSendModeStatus(strTransactionId, "Sms sent successfully", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Success, (int)Mail_Sms_Mode_Status.NotRequired);
                                }
                            }
                        }
                        else
                        {
                            SetSendModeStatus(strTransactionId, "Mobile Number does not exist", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired);
                        }

                        logwriter.WriteLog("MailerLog", "Send Sms", strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);

                    }

                }
                else
                {
                    SetSendModeStatus(strTransactionId, "Sms mode not available", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired);
                }
                #endregion

                #region Email
                if (Convert.ToInt32(strEmailMode) != -1)
                {
                    if (Convert.ToInt32(strEmailMode) == (int)Password_Modes.File || Convert.ToInt32(strEmailMode) == (int)Password_Modes.RetryFile)
                    {
                        strClientLogoPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientlogo.gif";
                        // The footer image is attached only when its file exists, while the logo
                        // is always attached; password mails can carry both images, PTN mails
                        // carry only the logo.
                        strClientFooterPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientfooter.gif";
                        bool bIsHtml = false;
                        string passwordTemplateFilePath = string.Empty;
                        if (ConfigManager.IS_PASSWORD_PDF == "ON")
                        {
                            objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strResetPwdEmailPDFTemplateFile;
                            tagMapFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTagMapFile;
                            objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId + ".pdf";
                            passwordTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTemplateFile;
                            lock (lockObj)
                                GeneratePasswordPdf(objHtmlFilePath, objPTNTemplateFilePath, tagMapFilePath, "New Password", GenericConfigManager.SMTP_RESET_PASSSUB, "Password Mailer", "Sample Vendor Inc.", objUser.PdfPwd, strTransactionId);
                        }
                        else
                        {
                            bIsHtml = true;
                            objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strResetPwdEmailHTMLTemplateFile;
                            objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId + ".html";
                            GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                        }

                        List<string> toAddress = new List<string>();
                        string strEMailID = string.Empty;
                        if (objUser.EMailId != null)
                        {
                            // An empty stored EMailId is caught here as well, leaving the list
                            // empty rather than holding a blank entry; the send is skipped in
                            // either case by the length test below.
                            if (objUser.EMailId.ToString() != "")
                            {
                                strEMailID = GenericMethods.UnCompress(objUser.EMailId);
                                toAddress.Add(strEMailID);
                            }
                        }
                        else
                        {
                            toAddress.Add(strEMailID);
                        }
                        List<string> ccAddress = new List<string>();

                        List<string> fileAttachmentPath = new List<string>();
                        if (bIsHtml == false)
                        {
                            fileAttachmentPath.Add(objHtmlFilePath);
                        }
                        fileAttachmentPath.Add(strClientLogoPath);
                        if (File.Exists(strClientFooterPath))
                        {
                            fileAttachmentPath.Add(strClientFooterPath);
                        }
                        

                        if (strEMailID.Trim().Length != 0)
                        {
                            string mailBodyTemp = string.Empty;
                            if (bIsHtml == false)
                            {
                                mailBodyTemp = CreateMailBody(0, bIsHtml, passwordTemplateFilePath);
                            }
                            else
                            {
                                mailBodyTemp = CreateMailBody(0, bIsHtml, objPTNTemplateFilePath);
                            }
                            // Password mails from this method always use the reset subject,
                            // whichever operation started them.
                            SendMailToUser(GenericConfigManager.SMTP_RESETPASSMAIL_FROM, toAddress, ccAddress, GenericConfigManager.SMTP_RESET_PASSSUB, mailBodyTemp, fileAttachmentPath, true, strTransactionId);
                        }

                        if (strEMailID.Trim().Length == 0)
                        {
                            SetSendModeStatus(strTransactionId, "Email Id does not exist ", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
                        }

                        // Unlike the PTN flow, this log line records the uncompressed address.
                        strLogPara = "Email sent to = " + strEMailID.Trim() + " for the user = " + strUserId;
                        logwriter.WriteLog("MailerService", "Send Email", strEMailID.Trim() + " for the user = " + strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);

                    }



                }
                else
                {
                    SetSendModeStatus(strTransactionId, "Email mode not available", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotAvailable);
                }
                #endregion

                #region Print
                if (Convert.ToInt32(strPrintMode) != -1)
                {
                    if (Convert.ToInt32(strPrintMode) == (int)Print_Mode.File)
                    {
                        // In EMAILSMS mode the clear password from objUser goes to
                        // InsertPasswordToPrint, which encrypts it before storing; nothing is
                        // printed here.
                        if (System.Configuration.ConfigurationManager.AppSettings["ServiceMode"] == "EMAILSMS")
                        {
                            if (bImmediatePrint == true)
                            {
                                InsertPasswordToPrint(strTransactionId, objUser.Password);
                            }

                        }
                        else
                        {
                            objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strPrintTemplateFolder + _strPathSeparator;
                            objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId;
                            if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                            {
                                objPTNTemplateFilePath += _strPrintTextTemplateFile;
                                objHtmlFilePath += ".txt";
                            }
                            else
                            {
                                objPTNTemplateFilePath += _strPrintTemplateFile;
                                objHtmlFilePath += ".html";
                            }
                            bool bDocumentPrinted = false;
                            if (bImmediatePrint == true)
                            {
                                if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                                {
                                    String sPasswordText = GeneratePasswordText(objHtmlFilePath, objPTNTemplateFilePath);
                                    if (sPasswordText != string.Empty)
                                    {
                                        string strDefaultPrinterName = RawPrinterHelper.GetDefaultPrinterName();
                                        if (strDefaultPrinterName != string.Empty)
                                        {
                                            bDocumentPrinted = RawPrinterHelper.SendStringToPrinter(strDefaultPrinterName, sPasswordText);
                                        }
                                        else
                                        {
                                            // The log entry carries the GeneratePtnAndNotify label
                                            // even though this is the password flow.
                                            logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePtnAndNotify", "Default printer not available", EventType.Information);
                                        }
                                    }
                                }
                                else
                                {
                                    GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                                    bDocumentPrinted = PrintUserDocument(String.Empty, objHtmlFilePath, strTransactionId);
                                }

                            }
                            if (bDocumentPrinted)
                            {
                                SetSendModeStatus(strTransactionId, "Document printed successfully", (int)Print_Mode_Status.Success, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                            else
                            {
                                if (bImmediatePrint == true)
                                {
                                    SetSendModeStatus(strTransactionId, "Document print failed", (int)Print_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                                }
                            }
                            strLogPara = "Document sent for printing for = " + strUserId;
                            logwriter.WriteLog("MailerLog", "Print Document", strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);
                        }

                    }
                    else
                    {
                        SetSendModeStatus(strTransactionId, "Print mode not available", (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                    }
                }
                #endregion
            }
            catch (Exception exc)
            {
                // The catch logs under the ResetUserPwdAndNotify name.
                logwriter.WriteLog("MailerService", "ServiceMethods", "ResetUserPwdAndNotify", exc.Message, EventType.Error);
            }
        }


        /// <summary>
        /// Retry Reset User Password, Notify user and Notify enterprise admin
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strEmailMode"></param>
        public void RetryNotifyResetUserPwd(string strTransactionId, string strUserId, string strEmailMode, int iOperationId)
        {
            try
            {
                string strLogPara = string.Empty;
                string objPTNTemplateFilePath = string.Empty;
                string objHtmlFilePath = string.Empty;
                string tagMapFilePath = string.Empty;
                string strClientLogoPath = string.Empty;
                string strClientFooterPath = string.Empty;
                string passwordTemplateFilePath = string.Empty;


                #region Email
                // Only RetryFile mode is handled; a plain File mode value does nothing here,
                // unlike the PTN retry, which accepts both.
                if (Convert.ToInt32(strEmailMode) == (int)Password_Modes.RetryFile)
                {
                    strClientLogoPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientlogo.gif";
                    strClientFooterPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientfooter.gif";
                    bool bIsHtml = false;

                    if (ConfigManager.IS_PASSWORD_PDF == "ON")
                    {
                        objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strResetPwdEmailPDFTemplateFile;
                        tagMapFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTagMapFile;
                        objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId + ".pdf";
                        passwordTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTemplateFile;
                        // The same static lock as every other PDF build.
                        lock (lockObj)
                            GeneratePasswordPdf(objHtmlFilePath, objPTNTemplateFilePath, tagMapFilePath, "New Password", GenericConfigManager.SMTP_RESET_PASSSUB, "Password Mailer", "Sample Vendor Inc.", objUser.PdfPwd, strTransactionId);
                    }
                    else
                    {
                        bIsHtml = true;
                        objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strResetPwdEmailHTMLTemplateFile;
                        objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId + ".html";
                        GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                    }

                    List<string> toAddress = new List<string>();
                    string strEMailID = string.Empty;
                    if (objUser.EMailId != null)
                    {
                        if (objUser.EMailId.ToString() != "")
                        {
                            strEMailID = GenericMethods.UnCompress(objUser.EMailId);
                            toAddress.Add(strEMailID);
                        }
                    }
                    else
                    {
                        toAddress.Add(strEMailID);
                    }
                    List<string> ccAddress = new List<string>();

                    List<string> fileAttachmentPath = new List<string>();
                    if (bIsHtml == false)
                    {
                        fileAttachmentPath.Add(objHtmlFilePath);
                    }
                    fileAttachmentPath.Add(strClientLogoPath);
                    if (File.Exists(strClientFooterPath))
                    {
                        fileAttachmentPath.Add(strClientFooterPath);
                    }


                    if (strEMailID.Trim().Length != 0)
                    {
                        string mailBodyTemp = string.Empty;
                        if (bIsHtml == false)
                        {
                            mailBodyTemp = CreateMailBody(0, bIsHtml, passwordTemplateFilePath);
                        }
                        else
                        {
                            mailBodyTemp = CreateMailBody(0, bIsHtml, objPTNTemplateFilePath);
                        }
                        SendMailToUser(GenericConfigManager.SMTP_RESETPASSMAIL_FROM, toAddress, ccAddress, GenericConfigManager.SMTP_RESET_PASSSUB, mailBodyTemp, fileAttachmentPath, true, strTransactionId);
                    }

                    if (strEMailID.Trim().Length == 0)
                    {
                        SetSendModeStatus(strTransactionId, "Email Id does not exist ", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
                    }

                    strLogPara = "Email sent to = " + strEMailID.Trim() + " for the user = " + strUserId;
                    logwriter.WriteLog("MailerService", "Send Email", strEMailID.Trim() + " for the user = " + strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);

                }
                #endregion
            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "RetryNotifyResetUserPwd", exc.Message, EventType.Error);
            }
        }

        /// <summary>
        /// Completes a reset once the new password is already in objUser.Password: the database row
        /// is updated with its encrypted form and, if the procedure reports success, the user is
        /// notified on the requested channels.
        /// </summary>
        public void UpdateResetUserPwdResponse(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, int iOperationId, bool bImmediatePrint)
        {
            try
            {
                int iPrintMode = strPrintMode != string.Empty ? Convert.ToInt32(strPrintMode) : 0;
                int iSmsMode = strSmsMode != string.Empty ? Convert.ToInt32(strSmsMode) : 0;
                int iEmailMode = strEmailMode != string.Empty ? Convert.ToInt32(strEmailMode) : 0;

                int iResetPasswordFlag = iPrintMode + iSmsMode + iEmailMode;
                bool bIsOdinUserUpdated = false;
                Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);

                // Encryption happens here because objUser.Password holds the clear value; the mode
                // sum is the same flag built in ResetUserPwdAndNotify.
                bIsOdinUserUpdated = (bool)db.ExecuteScalar("stp_WAResetPwdAndUpdateStatusForPM", new object[] { objUser.UserId, objUser.GroupId, GenericMethods.EncryptPassword(objUser.Password), objUser.EnteredBy, Convert.ToInt32(strTransactionId), 0, string.Empty, iResetPasswordFlag });



                if (bIsOdinUserUpdated == true)
                {
                    NotifyResetUserPwd(strTransactionId, strUserId, iPrintMode.ToString(), iSmsMode.ToString(), iEmailMode.ToString(), iOperationId, bImmediatePrint);
                }
            }
            catch (Exception exc)
            {
                // Errors are logged under the UpdateUnlockODINUserStatus label.
                logwriter.WriteLog("MailerService", "ServiceMethods", "UpdateUnlockODINUserStatus", exc.Message, EventType.Error);
            }
        }




        /// <summary>
        /// Create Mail Body
        /// </summary>
        /// <param name="iPtnFlag"></param>
        /// <param name="strCurrTemplateFilePath"></param>
        /// <returns></returns>
        private string CreateMailBody(int iPtnFlag, bool isHtml, string strCurrTemplateFilePath)
        {
            // Returns the filled template text, or an empty string when reading or filling fails;
            // callers send whatever comes back, so a failure produces a mail with an empty body.
            string objReturnedString = string.Empty;
            try
            {
                string mailBody = string.Empty;



                // The whole file is read at once with StreamReader's default UTF-8 handling, and
                // the reader is closed before any replacing starts.
                StreamReader tempTemplateStreamReader = new StreamReader(strCurrTemplateFilePath);
                mailBody = tempTemplateStreamReader.ReadToEnd();

                tempTemplateStreamReader.Close();
                tempTemplateStreamReader.Dispose();

                // Mail bodies get the first name only, whereas the HTML and text print files use
                // first and last name.
                mailBody = mailBody.Replace("%%=NAME=%%", objUser.FirstName);
                // The user id is masked by MaskClientId; e.g. "AB1234" with a mask length of 3
                // becomes "XXX234".
                mailBody = mailBody.Replace("%%=USERID=%%", MaskClientId(objUser.UserId));
                // Both PASSWORD and PTN tokens are filled on every call; a null field removes its
                // token, since string.Replace treats a null replacement as empty.
                mailBody = mailBody.Replace("%%=PASSWORD=%%", objUser.Password);
                mailBody = mailBody.Replace("%%=PTN=%%", objUser.PTN);
                // The timestamp uses the local clock and the MAIL_SERVICE_PWD_SEND_DATETIME format
                // string.
                mailBody = mailBody.Replace("%%=DATETIME=%%", DateTime.Now.ToString(ConfigManager.MAIL_SERVICE_PWD_SEND_DATETIME));

                objReturnedString = mailBody;
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "CreateMailBody", e.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "CreateMailBody", e.Message, EventType.Error);
            }

            return objReturnedString;

        }

        /// <summary>
        /// Send Password to user
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strPrintMode"></param>
        /// <param name="strSmsMode"></param>
        /// <param name="strEmailMode"></param>
        public void SendPasswordToUser(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, bool bImmediatePrint,bool bNewlyMigratedUser, bool bSendThroughSMS = false)
        {
            // Sends the user's existing password rather than making a new one: the stored value is
            // decrypted or fetched from the ODIN store, an empty result stops everything with a
            // failed e-mail status, and otherwise SMS, e-mail and print run in that order.
            try
            {
                // bSendThroughSMS forces SMS on in File mode whatever SMS mode the request
                // carried.
                if (bSendThroughSMS) strSmsMode = Convert.ToString((int)Password_Modes.File);
                string strLogPara = string.Empty;
                string objPTNTemplateFilePath = string.Empty;
                string objHtmlFilePath = string.Empty;
                string tagMapFilePath = string.Empty;
                string strClientLogoPath = string.Empty;
                string strClientFooterPath = string.Empty;
                string strEMailID = string.Empty;
                string strMobileNo = string.Empty;

                // Address and number are uncompressed once up front and reused by both the SMS and
                // the e-mail tests below.
                if (objUser.EMailId != null)
                {
                    strEMailID = GenericMethods.UnCompress(objUser.EMailId);
                }
                if (objUser.MobileNo != null)
                {
                    strMobileNo = GenericMethods.UnCompress(objUser.MobileNo);
                }

                // Users without a manager IP keep their password in the local encrypted form; for
                // users with one it is fetched from the migrated ODIN store by DecryptOdinPwd.
                if (objUser.ManagerIP == "")
                {
                    objUser.Password = GenericMethods.DecryptPassword(objUser.Password);
                }
                else
                {
                    objUser.Password = DecryptOdinPwd(strTransactionId, strUserId);
                }

                // Empty means the password could not be obtained; DecryptOdinPwd has already
                // recorded its own error in that case, and this branch adds the send-mode failure.
                if (objUser.Password == "")
                {
                    ErrorLog.WriteLog("ServiceMethods.cs", "SendPasswordToUser - Password : ", "Password could not be fetched for the user = " + strUserId);
                    SetSendModeStatus(strTransactionId, "Error occurred while fetching password.", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
                }
                else
                {
                    // Newly migrated users get the clear password saved again in encrypted form
                    // through stp_WAResetPassword before it is delivered.
                    if (bNewlyMigratedUser == true)
                    {
                        UpdatePwdForNewlyMigratedUsers(strTransactionId, objUser.UserId, objUser.GroupId, objUser.Password, objUser.EnteredBy);
                    }

                    // -1 records SMS as not available; any other mode except File skips SMS
                    // without a status.
                    if (Convert.ToInt32(strSmsMode) != -1)
                    {
                        #region sms
                        if (Convert.ToInt32(strSmsMode) == (int)Password_Modes.File)
                        {
                            // These tests use the uncompressed number, unlike the reset and PTN
                            // flows, which test the stored value.
                            if (strMobileNo.Length == 0)
                            {
                                SetSendModeStatus(strTransactionId, "Mobile Number does not exist", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                            else if (strMobileNo.Length < 10)
                            {
                                SetSendModeStatus(strTransactionId, "Invalid mobile number", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                            else
                            {


                                string SMSTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strSMSTemplateFolder + _strPathSeparator + _strSMSTemplateFile;
                                StringBuilder message = GenerateSmsMessage(SMSTemplateFilePath);

                                if (WriteSMStoQueue(strTransactionId, objUser.UserId, objUser.GroupId, objUser.FirstName, objUser.LastName, strEMailID, strMobileNo, message))
                                {
                                    SetSendModeStatus(strTransactionId, "Sms sent successfully", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Success, (int)Mail_Sms_Mode_Status.NotRequired);

                                    strLogPara = "Sms sent to the user for = " + strUserId;
                                    logwriter.WriteLog("MailerLog", "Send Sms", strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);

                                }
                                else
                                {
                                    // This flow writes its own failed status as well as the one
                                    // WriteSMStoQueue has already recorded.
                                    SetSendModeStatus(strTransactionId, "Sms send failed", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired);
                                }

                            }

                        }
                        #endregion

                    }
                    else
                    {
                        SetSendModeStatus(strTransactionId, "Sms mode not available", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired);
                    }
                    if (Convert.ToInt32(strEmailMode) != -1)
                    {
                        #region Email
                        // Any non-negative mode sends mail here, a wider test than the File or
                        // RetryFile check of the reset and PTN flows; negative values other than
                        // -1 send nothing and write nothing.
                        if (Convert.ToInt32(strEmailMode) > -1)
                        {
                            bool bIsHtml = false;


                            // The address test comes before any file is built, so no PDF or HTML
                            // is generated for a user without an address.
                            if (strEMailID.Trim().Length != 0)
                            {
                                strClientLogoPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientlogo.gif";
                                strClientFooterPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientfooter.gif";
                                if (ConfigManager.IS_PASSWORD_PDF == "ON")
                                {
                                    bIsHtml = false;

                                }
                                else
                                {
                                    bIsHtml = true;
                                }

                                string passwordTemplateFilePath = string.Empty;
                                if (bIsHtml == false)
                                {
                                    objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strSendPwdEmailPDFTemplateFile;
                                    tagMapFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTagMapFile;
                                    objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId + ".pdf";
                                    passwordTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTemplateFile;
                                    // Send-password mails use SMTP_SEND_PASSSUB both as the PDF
                                    // subject and as the mail subject.
                                    lock (lockObj)
                                        GeneratePasswordPdf(objHtmlFilePath, objPTNTemplateFilePath, tagMapFilePath, "New Password", GenericConfigManager.SMTP_SEND_PASSSUB, "Password Mailer", "Sample Vendor Inc.", objUser.PdfPwd, strTransactionId);
                                }
                                else
                                {
                                    objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strSendPwdEmailHTMLTemplateFile;
                                    objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId + ".html";
                                    GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                                }
                                List<string> toAddress = new List<string>();
                                string strEMail = "";
                                if (objUser.EMailId != null)
                                {
                                    strEMail = GenericMethods.UnCompress(objUser.EMailId);
                                }
                                // Added without a check because the earlier length test on the
                                // same uncompressed value has already ensured it is non-empty.
                                toAddress.Add(strEMail);
                                List<string> ccAddress = new List<string>();

                                List<string> fileAttachmentPath = new List<string>();
                                if (bIsHtml == false)
                                {
                                    fileAttachmentPath.Add(objHtmlFilePath);
                                }
                                fileAttachmentPath.Add(strClientLogoPath);

                                if (File.Exists(strClientFooterPath))
                                {
                                    fileAttachmentPath.Add(strClientFooterPath);
                                }

                                string mailBodyTemp = string.Empty;
                                if (bIsHtml == false)
                                {
                                    mailBodyTemp = CreateMailBody(0, false, passwordTemplateFilePath);
                                }
                                else
                                {
                                    mailBodyTemp = CreateMailBody(0, true, objPTNTemplateFilePath);
                                }
                                SendMailToUser(GenericConfigManager.SMTP_RESETPASSMAIL_FROM, toAddress, ccAddress, GenericConfigManager.SMTP_SEND_PASSSUB, mailBodyTemp, fileAttachmentPath, true, strTransactionId);




                                strLogPara = "Email sent to = " + objUser.EMailId + " for the user = " + strUserId;
                                logwriter.WriteLog("MailerService", "Send Email", objUser.EMailId + " for the user = " + strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);


                            }
                            else
                            {
                                SetSendModeStatus(strTransactionId, "Email Id does not exist ", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
                            }
                        }


                        #endregion
                    }
                    else
                    {
                        SetSendModeStatus(strTransactionId, "Email mode not available", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotAvailable);
                    }
                    if (Convert.ToInt32(strPrintMode) != -1)
                    {
                        #region Print
                        if (Convert.ToInt32(strPrintMode) == (int)Print_Mode.File)
                        {
                            // EMAILSMS mode stores the password for printing instead of printing
                            // it here.
                            if (System.Configuration.ConfigurationManager.AppSettings["ServiceMode"] == "EMAILSMS")
                            {
                                if (bImmediatePrint == true)
                                {
                                    InsertPasswordToPrint(strTransactionId, objUser.Password);
                                }

                            }
                            else
                            {
                                objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strPrintTemplateFolder + _strPathSeparator;
                                objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId;

                                if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                                {
                                    objPTNTemplateFilePath += _strPrintTextTemplateFile;
                                    objHtmlFilePath += ".txt";
                                }
                                else
                                {
                                    objPTNTemplateFilePath += _strPrintTemplateFile;
                                    objHtmlFilePath += ".html";
                                }

                                bool bDocumentPrinted = false;
                                if (bImmediatePrint == true)
                                {
                                    if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                                    {
                                        String sPasswordText = GeneratePasswordText(objHtmlFilePath, objPTNTemplateFilePath);
                                        if (sPasswordText != string.Empty)
                                        {
                                            string strDefaultPrinterName = RawPrinterHelper.GetDefaultPrinterName();
                                            if (strDefaultPrinterName != string.Empty)
                                            {
                                                bDocumentPrinted = RawPrinterHelper.SendStringToPrinter(strDefaultPrinterName, sPasswordText);
                                            }
                                            else
                                            {
                                                logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePtnAndNotify", "Default printer not available", EventType.Information);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                                        bDocumentPrinted = PrintUserDocument(String.Empty, objHtmlFilePath, strTransactionId);
                                    }
                                }

                                if (bDocumentPrinted)
                                {
                                    SetSendModeStatus(strTransactionId, "Document printed successfully", (int)Print_Mode_Status.Success, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                                }
                                else
                                {
                                    if (bImmediatePrint == true)
                                    {
                                        SetSendModeStatus(strTransactionId, "Document print failed", (int)Print_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                                    }
                                }

                                strLogPara = "Document sent for printing for = " + strUserId;
                                logwriter.WriteLog("MailerLog", "Print Document", strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);
                            }




                        }
                        else
                        {
                            SetSendModeStatus(strTransactionId, "Print mode not available", (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                        }
                        #endregion
                    }
                }
            }
            catch (Exception exc)
            {
                // The full exception text goes to ErrorLog and the message alone to logwriter.
                ErrorLog.WriteLog("ServiceMethods.cs", "SendPasswordToUser", exc.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "SendPasswordToUser", exc.Message, EventType.Error);
            }
        }



        /// <summary>
        /// Retry Send Password to user
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strEmailMode"></param>
        public void RetrySendPasswordToUser(string strTransactionId, string strUserId, string strEmailMode)
        {
            // Sends the password e-mail again for RetryFile mode only. It uses objUser.Password as
            // it stands, without the decryption step of SendPasswordToUser, so the caller must
            // leave the clear password there.
            try
            {
                string strLogPara = string.Empty;
                string objPTNTemplateFilePath = string.Empty;
                string objHtmlFilePath = string.Empty;
                string tagMapFilePath = string.Empty;
                string strClientLogoPath = string.Empty;
                string strClientFooterPath = string.Empty;
                string strEMailID = string.Empty;

                if (objUser.EMailId != null)
                {
                    strEMailID = GenericMethods.UnCompress(objUser.EMailId);
                }


                #region Email
                if (Convert.ToInt32(strEmailMode) == (int)Password_Modes.RetryFile)
                {
                    bool bIsHtml = false;

                    // Without an address no file is built and only the e-mail column is marked
                    // failed.
                    if (strEMailID.Trim().Length != 0)
                    {
                        strClientLogoPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientlogo.gif";
                        strClientFooterPath = _strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientfooter.gif";
                        if (ConfigManager.IS_PASSWORD_PDF == "ON")
                        {
                            bIsHtml = false;

                        }
                        else
                        {
                            bIsHtml = true;
                        }

                        string passwordTemplateFilePath = string.Empty;
                        if (bIsHtml == false)
                        {
                            objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strSendPwdEmailPDFTemplateFile;
                            tagMapFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTagMapFile;
                            objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId + ".pdf";
                            passwordTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strEmailTemplateFile;
                            lock (lockObj)
                                GeneratePasswordPdf(objHtmlFilePath, objPTNTemplateFilePath, tagMapFilePath, "New Password", GenericConfigManager.SMTP_SEND_PASSSUB, "Password Mailer", "Sample Vendor Inc.", objUser.PdfPwd, strTransactionId);
                        }
                        else
                        {
                            objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strEmailTemplateFolder + _strPathSeparator + _strSendPwdEmailHTMLTemplateFile;
                            objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId + ".html";
                            GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                        }
                        List<string> toAddress = new List<string>();
                        string strMail = "";
                        if (objUser.EMailId != null)
                        {
                            strMail = GenericMethods.UnCompress(objUser.EMailId);
                        }
                        toAddress.Add(strMail);
                        List<string> ccAddress = new List<string>();

                        List<string> fileAttachmentPath = new List<string>();
                        if (bIsHtml == false)
                        {
                            fileAttachmentPath.Add(objHtmlFilePath);
                        }
                        fileAttachmentPath.Add(strClientLogoPath);

                        if (File.Exists(strClientFooterPath))
                        {
                            fileAttachmentPath.Add(strClientFooterPath);
                        }

                        string mailBodyTemp = string.Empty;
                        if (bIsHtml == false)
                        {
                            mailBodyTemp = CreateMailBody(0, false, passwordTemplateFilePath);
                        }
                        else
                        {
                            mailBodyTemp = CreateMailBody(0, true, objPTNTemplateFilePath);
                        }
                        SendMailToUser(GenericConfigManager.SMTP_RESETPASSMAIL_FROM, toAddress, ccAddress, GenericConfigManager.SMTP_SEND_PASSSUB, mailBodyTemp, fileAttachmentPath, true, strTransactionId);




                        strLogPara = "Email sent to = " + objUser.EMailId + " for the user = " + strUserId;
                        logwriter.WriteLog("MailerService", "Send Email", objUser.EMailId + " for the user = " + strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);


                    }
                    else
                    {
                        SetSendModeStatus(strTransactionId, "Email Id does not exist ", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
                    }
                }
                #endregion
            }
            catch (Exception exc)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "RetrySendPasswordToUser", exc.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "RetrySendPasswordToUser", exc.Message, EventType.Error);
            }
        }


        /// <summary>
        /// Set Send Mode Status
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strMessage"></param>
        /// <param name="iPrintStatus"></param>
        /// <param name="iSmsStatus"></param>
        /// <param name="iEmailStatus"></param>
        public void SetSendModeStatus(string strTransactionId, string strMessage, int iPrintStatus, int iSmsStatus, int iEmailStatus)
        {
            // Writes one status update through the global WEBADMIN connection, not the user's own
            // connection string; values go positionally as transaction, print, SMS, e-mail and
            // message. A non-numeric transaction id throws in Convert.ToInt32 and is logged like a
            // database error, and nothing is rethrown, so callers cannot tell the update failed.
            try
            {
                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                db.ExecuteNonQuery("stp_WAUpdateSendModeStatusForPM", new object[] { Convert.ToInt32(strTransactionId), iPrintStatus, iSmsStatus, iEmailStatus, strMessage });
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "SetSendModeStatus", "strTransactionId : " + strTransactionId + " strMsg : " + strMessage + "Exception :" + e.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "SetSendModeStatus", e.Message, EventType.Error);
            }
        }

        /// <summary>
        /// Set Send Mode Status When Error occurs
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strMessage"></param>
        private void SetSendModeStatusError(string strTransactionId, string strMessage)
        {
            try
            {
                string strErrorMessage = string.Empty;
                // Messages longer than 500 characters after trimming are dropped entirely and the
                // procedure receives an empty string; e.g. a 620-character exception message
                // stores "", while a 120-character one is stored as given.
                if (strMessage.Trim().Length <= 500)
                    strErrorMessage = strMessage;
                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                db.ExecuteNonQuery("stp_WAUpdateSendModeStatusForError", new object[] { Convert.ToInt32(strTransactionId), strErrorMessage });
            }
            catch (Exception e)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "SetSendModeStatusError", e.Message, EventType.Error);
            }
        }

        /// <summary>
        /// Set Transaction Status
        /// </summary>
        /// <param name="strTransactionId"></param>
        public void SetTransactionStatus(string strTransactionId, int iRetryFlag = 0, string strPassword = "", int iLog = 1)
        {
            try
            {
                // Values go positionally as transaction id (kept as a string here), log flag,
                // retry flag and password, so the array order must match the procedure's parameter
                // order.
                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                db.ExecuteNonQuery("stp_WAUpdateTransactionStatus", new object[] { strTransactionId, iLog, iRetryFlag, strPassword });
            }
            catch (Exception e)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "SetTransactionStatus", e.Message, EventType.Error);
            }
        }

        /// <summary>
        /// Mail to user
        /// </summary>
        /// <param name="strFromAddress"></param>
        /// <param name="lstToAddress"></param>
        /// <param name="lstCC"></param>
        /// <param name="strSubject"></param>
        /// <param name="strBody"></param>
        /// <param name="lstFilePaths"></param>
        /// <param name="bIsHtml"></param>
        /// <param name="strTransactionId"></param>
        public void SendMailToUser(string strFromAddress, List<string> lstToAddress, List<string> lstCC, string strSubject, string strBody, List<string> lstFilePaths, bool bIsHtml, string strTransactionId)
        {
            // The message is created outside the try so the finally block can dispose it and
            // release attachment file handles even when building the message fails.
            MailMessage smtpMessage = new MailMessage();
            try
            {
                smtpMessage.Body = strBody;
                smtpMessage.Subject = strSubject;
                // A malformed from, to or cc address makes MailAddress throw a FormatException,
                // which reaches the last catch and marks the e-mail failed without retry.
                smtpMessage.From = new MailAddress(strFromAddress);
                smtpMessage.Priority = MailPriority.High;
                smtpMessage.IsBodyHtml = bIsHtml;
                foreach (string _to in lstToAddress)
                {
                    smtpMessage.To.Add(new MailAddress(_to));
                }
                foreach (string _cc in lstCC)
                {
                    smtpMessage.CC.Add(new MailAddress(_cc));
                }
                foreach (string _attachment in lstFilePaths)
                {
                    // Each Attachment opens its file when constructed; a missing file throws here
                    // and is handled by the last catch like any other non-SMTP error.
                    smtpMessage.Attachments.Add(new Attachment(_attachment));
                }

                SmtpClient smtpClient = new SmtpClient();
                smtpClient.Host = GenericConfigManager.SMTP_SERVER_IPADDR;
                smtpClient.Port = GenericConfigManager.SMTP_SERVER_PORT;
                // Only the text "false", in any letter case, turns SSL off; any other value turns
                // it on.
                if (GenericConfigManager.SMTP_SSL_FLAG.ToLower() == "false")
                {
                    smtpClient.EnableSsl = false;
                }
                else
                {
                    smtpClient.EnableSsl = true;
                }
                // Port 465 forces SSL whatever the flag says and adds a process-wide certificate
                // check that accepts a server certificate only when there are no policy errors.
                if (smtpClient.Port == 465)
                {
                    smtpClient.EnableSsl = true;
                    System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender2, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
                }
                // "Y" writes the message into the IIS pickup directory instead of sending it over
                // the network; any other value sends through the configured host and port.
                if (GenericConfigManager.SMTP_DELIVERY_IIS_STATUS == "Y")
                {
                    smtpClient.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
                }
                else
                {
                    smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                }
                smtpClient.Credentials = new System.Net.NetworkCredential(GenericConfigManager.SMTP_SERVER_USENAME, GenericConfigManager.SMTP_SERVER_PASSWORD);
                // The timeout applies to the synchronous Send call below.
                smtpClient.Timeout = smtpTimeout;
                try
                {
                    // A single connection with a one-millisecond idle time keeps each send on its
                    // own short-lived connection rather than a pooled one.
                    smtpClient.ServicePoint.MaxIdleTime = 1;
                    smtpClient.ServicePoint.ConnectionLimit = 1;
                }
                catch (NotImplementedException) { } // Mono's SmtpClient has no ServicePoint.
                smtpClient.Send(smtpMessage);

                // Success is recorded only after Send returns without an error.
                SetSendModeStatus(strTransactionId, "Mail sent successfully", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Success);
                Thread.Sleep(1);
            }
            catch (SmtpFailedRecipientException smtpException)
            {
                System.Net.Mail.SmtpStatusCode statusCode = smtpException.StatusCode;
                // This catch must stay before the SmtpException catch because
                // SmtpFailedRecipientException derives from SmtpException. Busy or unavailable
                // mailboxes get e-mail status -4 with a retry message; any other recipient error
                // is a plain failure.
                if ((statusCode == System.Net.Mail.SmtpStatusCode.MailboxBusy) || (statusCode == System.Net.Mail.SmtpStatusCode.MailboxUnavailable))
                {
                    SetSendModeStatus(strTransactionId, "Mail not sent.Performing retry operation due to " + smtpException.Message, (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, -4);
                    logwriter.WriteLog("MailerService", "MailerService", "SendMailToUser/MailboxBusy/MailboxUnavailable", "Retry operation will be performed due to " + smtpException.Message, EventType.Information);
                    ErrorLog.WriteLog("MailerService", "SendMailToUser/MailboxBusy/MailboxUnavailable", "Email : " + String.Join(",", lstToAddress.ToArray()) + " ,strTransactionId :" + strTransactionId + " , Exception: " + smtpException.ToString());
                }
                else
                {
                    ErrorLog.WriteLog("ServiceMethods.cs", "SendMailToUser/SmtpFailedRecipientException", "Email : " + String.Join(",", lstToAddress.ToArray()) + " ,strTransactionId :" + strTransactionId + ",Exception:  " + smtpException.ToString());
                    SetSendModeStatus(strTransactionId, smtpException.Message, (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
                }
            }
            catch (SmtpException se)
            {
                // Server messages containing either phrase stop retrying with a failed status;
                // every other SMTP error is marked Retry.
                if (se.Message.Contains("reach is disabled") || se.Message.Contains("reach does not exist"))
                {
                    SetSendModeStatus(strTransactionId, "Retry operation Stopped -reach does not exist", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
                    logwriter.WriteLog("MailerService", "MailerService", "SendMailToUser/SmtpException-Retry operation Stopped", "Retry operation Stopped due to" + se.Message, EventType.Information);
                    ErrorLog.WriteLog("ServiceMethods.cs", "SendMailToUser/SmtpException-Retry operation Stopped", "Email : " + String.Join(",", lstToAddress.ToArray()) + " ,strTransactionId :" + strTransactionId + ",Exception:  " + se.ToString());
                }
                else
                {
                    SetSendModeStatus(strTransactionId, "Mail not sent. Performing retry operation", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Retry);
                    logwriter.WriteLog("MailerService", "MailerService", "SendMailToUser/SmtpException-Retry operation will be performed", "Retry operation will be performed due to " + se.Message, EventType.Information);
                    ErrorLog.WriteLog("ServiceMethods.cs", "SendMailToUser/SmtpException", "Email : " + String.Join(",", lstToAddress.ToArray()) + " ,strTransactionId :" + strTransactionId + ",Exception:  " + se.ToString());
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "SendMailToUser", e.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "SendMailToUser", "Email : " + String.Join(",", lstToAddress.ToArray()) + " ,strTransactionId :" + strTransactionId + ",Exception:  " + e.ToString(), EventType.Error);
                SetSendModeStatus(strTransactionId, e.Message, (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed);
            }
            finally
            {
                // Closes the attachment files; Mono's MailMessage.Dispose leaves them open.
                smtpMessage.Attachments.Dispose();
                smtpMessage.Dispose();
            }
        }

        /// <summary>
        /// Completion handler for an asynchronous send: the transaction id must be passed as the
        /// send's user-state string. Success records e-mail success; an error logs the exception
        /// with its inner exception and marks the e-mail for retry. An empty id skips both, and a
        /// null user state would throw on Length.
        /// </summary>
        private void smtpClient_SendCompleted(Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            String strTransactionId = (String)e.UserState;
            if (strTransactionId.Length > 0)
            {
                if (e.Error == null)
                {
                    SetSendModeStatus(strTransactionId, "Mail sent successfully", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Success);
                    logwriter.WriteLog("MailerService", "Mail Sent", "Tran Id = " + strTransactionId, System.Text.Encoding.ASCII.GetBytes(strTransactionId), EventType.Information);
                }
                else
                {
                    logwriter.WriteLog("MailerService", Convert.ToString(e.Error) + " : " + Convert.ToString(e.Error.InnerException), "Tran Id = " + strTransactionId, System.Text.Encoding.ASCII.GetBytes(strTransactionId), EventType.Error);
                    SetSendModeStatus(strTransactionId, e.Error.Message + "Performing retry operation.", (int)Print_Mode_Status.NotRequired, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Retry);
                    logwriter.WriteLog("MailerService", "MailerService", "smtpClient_SendCompleted", "Retry operation will be performed.", EventType.Information);
                }
            }
        }

        /// <summary>
        /// Triggered when the document is loaded to the webbrowser control
        /// </summary>
        /// <param name="pDisp"></param>
        /// <param name="URL"></param>
        private void ie_DocumentComplete(object pDisp, ref object URL)
        {
            // Set by the browser's document-complete event; nothing in this class sets it back to
            // false.
            documentLoaded = true;
        }

        /// <summary>
        /// Triggered when the document printing is complete
        /// </summary>
        /// <param name="pDisp"></param>
        private void ie_PrintTemplateTeardown(object pDisp)
        {
            // Set when the browser tears down its print template; like documentLoaded, this class
            // never clears it.
            documentPrinted = true;
        }
        /// <summary>
        /// Makes the first installed printer whose name matches, ignoring letter case, the default
        /// through WMI and returns true; returns false when no name matches. Being static, it
        /// touches no instance state.
        /// </summary>
        public static bool SetDefaultPrinter(string strDefaultPrinter)
        {
            //query the installed printers of the local computer
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");

            //look through all the installed printers
            foreach (ManagementObject p in searcher.Get())
            {
                //if you find a printer with the specified name...
                if (string.Compare(
                p["Name"].ToString(),
                strDefaultPrinter,
                true) == 0)
                {
                    //...call the SetDefaultPrinter method on it
                    p.InvokeMethod("SetDefaultPrinter", null, null);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Generate SMS Message
        /// </summary>
        /// <param name="strTemplateFilePath"></param>
        /// <returns></returns>
        public StringBuilder GenerateSmsMessage(string strTemplateFilePath)
        {
            // Returns a builder with the filled SMS text, or an empty builder if the template
            // cannot be read. The SMS layout has no NAME token; only user id, password, PTN and
            // time are filled.
            StringBuilder sbSmsMessage = new StringBuilder();
            try
            {
                StreamReader smsTemplateStreamReader = new StreamReader(strTemplateFilePath);
                string messageBody = smsTemplateStreamReader.ReadToEnd();
                smsTemplateStreamReader.Close();
                smsTemplateStreamReader.Dispose();
                // The user id is masked the same way as in mail bodies.
                messageBody = messageBody.Replace("%%=USERID=%%", MaskClientId(objUser.UserId));
                messageBody = messageBody.Replace("%%=PASSWORD=%%", objUser.Password);
                messageBody = messageBody.Replace("%%=PTN=%%", objUser.PTN);
                messageBody = messageBody.Replace("%%=DATETIME=%%", DateTime.Now.ToString(ConfigManager.MAIL_SERVICE_PWD_SEND_DATETIME));
                sbSmsMessage.Append(messageBody);

            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "GenerateSmsMessage", exc.Message, EventType.Error);
            }
            return sbSmsMessage;
        }

        /// <summary>
        /// Generate Password Html
        /// </summary>
        /// <param name="strDestFilePath"></param>
        /// <param name="strTemplateFilePath"></param>
        public void GeneratePasswordHtml(string strDestFilePath, string strTemplateFilePath)
        {
            // Worked out before the try, so a destination path without a backslash throws to the
            // caller instead of being logged. Example: C:\Svc\Templates\Password_7.html gives
            // C:\Svc\Templates.
            string strHtmlDirPath = strDestFilePath.Substring(0, strDestFilePath.LastIndexOf(@"\"));
            try
            {
                if (!Directory.Exists(strHtmlDirPath))
                {
                    Directory.CreateDirectory(strHtmlDirPath);
                }

                StreamReader htmlTemplateStreamReader = new StreamReader(strTemplateFilePath);
                string html = htmlTemplateStreamReader.ReadToEnd();
                htmlTemplateStreamReader.Close();
                htmlTemplateStreamReader.Dispose();
                string sMobile = string.Empty;

                // The HTML output uses first and last name joined by a space, unlike mail bodies,
                // which use the first name alone.
                html = html.Replace("%%=NAME=%%", objUser.FirstName + " " + objUser.LastName);
                html = html.Replace("%%=ADDRESS1=%%", objUser.AddressLine1);
                html = html.Replace("%%=ADDRESS2=%%", objUser.AddressLine2);
                html = html.Replace("%%=PINCODE=%%", objUser.PINCode);
                html = html.Replace("%%=CITY=%%", objUser.City);
                if (objUser.MobileNo != null)
                {
                    sMobile = GenericMethods.UnCompress(objUser.MobileNo);
                }
                // The telephone field carries the uncompressed mobile number, and the fax field is
                // always blanked.
                html = html.Replace("%%=TELEPHONE=%%", sMobile);
                html = html.Replace("%%=FAX=%%", string.Empty);
                html = html.Replace("%%=PASSWORD=%%", objUser.Password);
                html = html.Replace("%%=PTN=%%", objUser.PTN);
                html = html.Replace("%%=DATETIME=%%", DateTime.Now.ToString(ConfigManager.MAIL_SERVICE_PWD_SEND_DATETIME));
                // StreamWriter replaces any earlier file for the same transaction at this path.
                StreamWriter streamWriter = new StreamWriter(strDestFilePath);
                streamWriter.Write(html);
                streamWriter.Flush();
                streamWriter.Dispose();

            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "GeneratePasswordHtml", e.ToString());
                // The logwriter entry carries the GeneratePasswordPdf label, while ErrorLog uses
                // the real method name.
                logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePasswordPdf", e.Message, EventType.Error);
            }

        }

        /// <summary>
        /// Initializes the images for PDF
        /// </summary>
        public static void InitializeImages()
        {
            // Must run before any PDF build, since GeneratePasswordPdf reads imgHeader and
            // imgFooter without loading them. A failure is only written to ErrorLog and leaves the
            // images null, which later makes each PDF build that uses them fail into its retry
            // status.
            try
            {
                string strCurrBasePath = Directory.GetParent(System.Windows.Forms.Application.ExecutablePath).FullName;
                string _strPathSeparator = @"\";
                string _strAttachmentFolder = "Attachments";
                string strClientLogoPath = strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientlogo.gif";
                string strClientFooterPath = strCurrBasePath + _strPathSeparator + _strAttachmentFolder + _strPathSeparator + "clientfooter.gif";
                // The Windows path is given forward slashes and the file URI prefix before iText
                // loads it, e.g. C:\Svc\Attachments\clientlogo.gif is read as
                // C:/Svc/Attachments/clientlogo.gif under that prefix.
                imgHeader = iTextSharpWeb.text.Image.GetInstance(@"file:///" + strClientLogoPath.Replace(@"\", @"/"));
                imgFooter = iTextSharpWeb.text.Image.GetInstance(@"file:///" + strClientFooterPath.Replace(@"\", @"/"));
            }
            catch (Exception)
            {
                ErrorLog.WriteLog("ServiceMethods", "InitializeImages", "Image initialization failed.");
            }
        }

        /// <summary>
        /// Generate Password Pdf
        /// </summary>
        /// <param name="strDestFilePath"></param>
        /// <param name="strTemplateFilePath"></param>
        /// <param name="strTagMapFilePath"></param>
        /// <param name="strTitle"></param>
        /// <param name="strSubject"></param>
        /// <param name="strAuthor"></param>
        /// <param name="strCreator"></param>
        public void GeneratePasswordPdf(string strDestFilePath, string strTemplateFilePath, string strTagMapFilePath, string strTitle, string strSubject, string strAuthor, string strCreator, string strPdfKey, string strTransaction)
        {
            // Starts true and is cleared only when the configured font is missing, so after a
            // normal build the finally block hands the file to SignNOrProtectPDF.
            bool bSignOrProtect = true;
            // Margins come as four '|'-separated numbers passed in order to the Document
            // constructor, e.g. "36|36|54|54"; fewer than four parts or a non-number throws here,
            // before the try, so the caller's catch sees it.
            string[] margins = AdminConfigManager.PasswordMailer_PDF_MARGINS_RLTB.ToString().Split('|');
            Document document = new Document(PageSize.A4, float.Parse(margins[0]), float.Parse(margins[1]), float.Parse(margins[2]), float.Parse(margins[3]));
            // The output folder is taken up to the last backslash and created below if it is
            // missing.
            string strPdfDirPath = strDestFilePath.Substring(0, strDestFilePath.LastIndexOf(@"\"));
            try
            {
                if (!Directory.Exists(strPdfDirPath))
                {
                    Directory.CreateDirectory(strPdfDirPath);
                }

                int loop = 0;
                XmlNodeList xnodeList = null;
                XmlDocument xmlDoc = new XmlDocument();
                XmlAttributeCollection xAttColl = null;
                bool fontFound = false; //At the beginning, we assume that the particular font must be registered, but it is not yet registered
                string registeredFont = AdminConfigManager.PasswordMailer_PDF_DOCUMENT_FONT.ToString();
                string fontFilePath = AdminConfigManager.PasswordMailer_PDF_FONTS_DIRECTORY.ToString();

                //registering and loading the tagmap(O.Templatemap) file document
                xmlDoc.Load(strTagMapFilePath);
                // Only the first fontfamily element is read; each of its children names a font in
                // its first attribute and that font's file in its second.
                xnodeList = xmlDoc.GetElementsByTagName("fontfamily")[0].ChildNodes;
                for (loop = 0; loop < xnodeList.Count; loop++)
                {
                    xAttColl = xnodeList[loop].Attributes;
                    // Example: with the system directory C:\Windows\System32 and a fonts directory
                    // setting of Fonts, a matching child whose second attribute is font.ttf
                    // registers C:\Windows\Fonts\font.ttf under the configured font name.
                    if (xAttColl[0].Value.Equals(registeredFont))
                    {
                        //Registering the master font such as Tahoma, Arial, SegoeUI etc.
                        iTextSharpWeb.text.FontFactory.Register((Directory.GetParent(System.Environment.SystemDirectory).FullName + "\\" + fontFilePath + "\\" + xAttColl[1].Value), registeredFont);
                        fontFound = true; //font is found and is registered
                        break;
                    }
                }

                // When the configured font is missing from the tag map, no content is written and
                // bSignOrProtect is cleared. The signing step is then skipped.
                if (fontFound) //After finding a particular font and register it
                {
                    // Each fontstyles child becomes a named Font keyed by its name attribute; a
                    // duplicate name makes Dictionary.Add throw, ending the build in the catch.
                    xnodeList = xmlDoc.GetElementsByTagName("fontstyles")[0].ChildNodes;
                    Dictionary<string, iTextSharpWeb.text.Font> styles = new Dictionary<string, iTextSharpWeb.text.Font>();

                    //Registering the font APIs with font-size, font-style and font-color
                    for (loop = 0; loop < xnodeList.Count; loop++)
                    {
                        xAttColl = xnodeList[loop].Attributes;

                        int intFontStyle = 0;
                        if (xAttColl["fontstyle"] != null)
                        {
                            // fontstyle is an integer of style flags passed straight to GetFont;
                            // with no attribute the style is 0.
                            intFontStyle = Convert.ToInt32(xAttColl["fontstyle"].Value); //font-style flags such as Italic|Bold|Underline
                        }

                        //Setting the font color
                        iTextSharpWeb.text.BaseColor fontColor = iTextSharpWeb.text.BaseColor.BLACK;
                        if (xAttColl["color"] != null)
                        {
                            // Colour names are matched in upper case; an unknown name, like a
                            // missing attribute, leaves black.
                            switch (xAttColl["color"].Value.ToUpper())
                            {
                                case ("BLUE"):
                                    fontColor = iTextSharpWeb.text.BaseColor.BLUE;
                                    break;
                                case ("CYAN"):
                                    fontColor = iTextSharpWeb.text.BaseColor.CYAN;
                                    break;
                                case ("DARK_GRAY"):
                                    fontColor = iTextSharpWeb.text.BaseColor.DARK_GRAY;
                                    break;
                                case ("GRAY"):
                                    fontColor = iTextSharpWeb.text.BaseColor.GRAY;
                                    break;
                                case ("GREEN"):
                                    fontColor = iTextSharpWeb.text.BaseColor.GREEN;
                                    break;
                                case ("LIGHT_GRAY"):
                                    fontColor = iTextSharpWeb.text.BaseColor.LIGHT_GRAY;
                                    break;
                                case ("MAGENTA"):
                                    fontColor = iTextSharpWeb.text.BaseColor.MAGENTA;
                                    break;
                                case ("ORANGE"):
                                    fontColor = iTextSharpWeb.text.BaseColor.ORANGE;
                                    break;
                                case ("PINK"):
                                    fontColor = iTextSharpWeb.text.BaseColor.PINK;
                                    break;
                                case ("RED"):
                                    fontColor = iTextSharpWeb.text.BaseColor.RED;
                                    break;
                                case ("WHITE"):
                                    fontColor = iTextSharpWeb.text.BaseColor.WHITE;
                                    break;
                                case ("YELLOW"):
                                    fontColor = iTextSharpWeb.text.BaseColor.YELLOW;
                                    break;
                                default:
                                    fontColor = iTextSharpWeb.text.BaseColor.BLACK;
                                    break;
                            }
                        }
                        // size must parse as a float; a missing name or size attribute throws here
                        // and ends the build.
                        styles.Add(xAttColl["name"].Value, iTextSharpWeb.text.FontFactory.GetFont(registeredFont, float.Parse(xAttColl["size"].Value), intFontStyle, fontColor));
                    }
                    #region new payload
                    iTextSharpWeb.text.List list;
                    iTextSharpWeb.text.Image imgCurrent;
                    iTextSharpWeb.text.Image imgSizeHeader = null;
                    bool isSetImageSize = true;
                    XmlNode xNode = null, xNode1 = null, xNode2 = null;
                    string sNodeName = string.Empty, strChunk = string.Empty;

                    iTextSharpWeb.text.Paragraph p = new iTextSharpWeb.text.Paragraph();
                    // Maps alignment words to iText alignment codes; both spellings of centre
                    // share one code, and an unknown word yields null, which Convert.ToInt16 turns
                    // into 0, the left code.
                    Hashtable tableAlign = new Hashtable();
                    tableAlign.Add("LEFT", 0);
                    tableAlign.Add("CENTER", 1);
                    tableAlign.Add("CENTRE", 1);
                    tableAlign.Add("RIGHT", 2);

                    string strClientMobile = string.Empty;
                    if (objUser.MobileNo != null)
                    {
                        // The mobile number is uncompressed once here and reused for every
                        // TELEPHONE chunk in the layout.
                        strClientMobile = GenericMethods.UnCompress(objUser.MobileNo);
                    }

                    // The writer creates or truncates the destination file through
                    // FileMode.Create; the file stays open until document.Close in the finally
                    // block.
                    iTextSharpWeb.text.pdf.PdfWriter.GetInstance(document, new FileStream(strDestFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite));
                    // The same XmlDocument is reloaded with the layout template, replacing the tag
                    // map, which was needed only for fonts and styles.
                    xmlDoc.Load(strTemplateFilePath);
                    document.AddTitle(strTitle);
                    document.AddSubject(strSubject);
                    document.AddAuthor(strAuthor);
                    document.AddCreator(strCreator);
                    document.Open();

                    bool bMoreNodes = true;
                    // The walk starts at the first child of the document's second top-level node,
                    // so the template must have exactly one node, such as the XML declaration,
                    // ahead of its root element.
                    xNode = xmlDoc.FirstChild.NextSibling.FirstChild;

                    while (bMoreNodes)
                    {
                        sNodeName = xNode.Name;

                        if (sNodeName == "image")
                        {
                            p = new iTextSharpWeb.text.Paragraph();
                            xAttColl = xNode.Attributes;

                            // Image elements carry their alignment word in the first attribute and
                            // the header or footer choice in the second; any value other than
                            // "header" picks the footer image.
                            if (xAttColl[1].Value == "header")
                            {
                                imgCurrent = imgHeader;
                            }
                            else
                            {
                                imgCurrent = imgFooter;
                            }
                            //Setting the horizontal alignment of tag such as <image style="CENTER | header" .../>
                            imgCurrent.Alignment = Convert.ToInt16(tableAlign[xAttColl[0].Value.Trim().ToUpper()]);

                            //Setting header/footer Image Size.... as per the image dimension. (<Image style= "" header="" src=""/> in xml file)
                            if (isSetImageSize)
                            {
                                // The first image in the layout becomes the size reference, and
                                // each later image is stretched to the reference width plus
                                // PDF_FOOTERIMAGE_XWIDTH and the reference height. Example: a 500
                                // by 80 first image with a setting of 20 makes later images 520 by
                                // 80.
                                imgSizeHeader = imgCurrent;
                                isSetImageSize = false;
                            }
                            else
                            {
                                //Setting, meeting ratio from header to footer
                                imgCurrent.ScaleAbsolute(((Rectangle)imgSizeHeader).Width + float.Parse(ConfigManager.PDF_FOOTERIMAGE_XWIDTH), ((Rectangle)imgSizeHeader).Height);
                            }

                            p.Add(imgCurrent);
                        }
                        else if (sNodeName == "chunk")
                        {
                            p = new iTextSharpWeb.text.Paragraph();
                            if (xNode.HasChildNodes)
                            {
                                xnodeList = xNode.ChildNodes;
                                for (loop = 0; loop < xnodeList.Count; loop++)
                                {
                                    xNode1 = xnodeList[loop];
                                    strChunk = xNode1.InnerText;

                                    // A token is replaced only when it is the whole text of the
                                    // element, because the switch matches exact strings; a token
                                    // inside longer text is printed as written. The user id goes
                                    // in unmasked here, unlike in mails and SMS.
                                    switch (strChunk)
                                    {
                                        case ("%%=NAME=%%"):
                                            strChunk = strChunk.Replace("%%=NAME=%%", objUser.FirstName);
                                            break;
                                        case ("%%=ADDRESS1=%%"):
                                            strChunk = strChunk.Replace("%%=ADDRESS1=%%", objUser.AddressLine1);
                                            break;
                                        case ("%%=ADDRESS2=%%"):
                                            strChunk = strChunk.Replace("%%=ADDRESS2=%%", objUser.AddressLine2);
                                            break;
                                        case ("%%=PINCODE=%%"):
                                            strChunk = strChunk.Replace("%%=PINCODE=%%", objUser.PINCode);
                                            break;
                                        case ("%%=CITY=%%"):
                                            strChunk = strChunk.Replace("%%=CITY=%%", objUser.City);
                                            break;
                                        case ("%%=TELEPHONE=%%"):
                                            strChunk = strChunk.Replace("%%=TELEPHONE=%%", strClientMobile);
                                            break;
                                        case ("%%=FAX=%%"):
                                            strChunk = strChunk.Replace("%%=FAX=%%", string.Empty);
                                            break;
                                        case ("%%=PASSWORD=%%"):
                                            strChunk = strChunk.Replace("%%=PASSWORD=%%", objUser.Password);
                                            break;
                                        case ("%%=USERID=%%"):
                                            strChunk = strChunk.Replace("%%=USERID=%%", objUser.UserId);
                                            break;
                                        case ("%%=PTN=%%"):
                                            strChunk = strChunk.Replace("%%=PTN=%%", objUser.PTN);
                                            break;
                                        case ("%%=DATETIME=%%"):
                                            strChunk = strChunk.Replace("%%=DATETIME=%%", DateTime.Now.ToString(ConfigManager.MAIL_SERVICE_PWD_SEND_DATETIME));
                                            break;
                                    }
                                    if (xNode1.Name.ToUpper() == "ANCHOR")
                                    {
                                        // Anchor elements need style and reference attributes and
                                        // may carry a name; any other child element becomes a
                                        // plain chunk in its style. A style name missing from the
                                        // styles dictionary throws KeyNotFoundException.
                                        iTextSharpWeb.text.Anchor anchor = new iTextSharpWeb.text.Anchor(strChunk, styles[xNode1.Attributes["style"].Value]);
                                        if (xNode1.Attributes["name"] != null)
                                        {
                                            anchor.Name = xNode1.Attributes["name"].Value;
                                        }
                                        anchor.Reference = xNode1.Attributes["reference"].Value;
                                        p.Add(anchor);
                                    }
                                    else
                                    {
                                        p.Add(new iTextSharpWeb.text.Chunk(strChunk, styles[xNode1.Attributes["style"].Value]));
                                    }

                                }

                            }
                            else
                            {
                                // A chunk element with no children produces a blank line.
                                p.Add(new iTextSharpWeb.text.Chunk("\n"));
                            }
                        }
                        else if (sNodeName == "list")
                        {
                            list = new iTextSharpWeb.text.List();
                            p = new iTextSharpWeb.text.Paragraph();
                            // List elements give the bullet text in their first attribute and its
                            // style name in the second; each item's first attribute names the
                            // item's style.
                            strChunk = xNode.Attributes[0].Value;
                            list.ListSymbol = new iTextSharpWeb.text.Chunk(strChunk, styles[xNode.Attributes[1].Value]);
                            xnodeList = xNode.ChildNodes;
                            for (loop = 0; loop < xnodeList.Count; loop++)
                            {
                                xNode2 = xnodeList[loop];
                                strChunk = xNode2.InnerText;
                                list.Add(new iTextSharpWeb.text.ListItem(strChunk, styles[xNode2.Attributes[0].Value]));
                            }
                            p.Add(list);
                        }

                        // Each image, chunk or list element ends in one document.Add, so it
                        // becomes its own paragraph in the PDF.
                        document.Add(p);
                        if (xNode.NextSibling == null)
                        {
                            bMoreNodes = false;
                        }
                        else
                        {
                            xNode = xNode.NextSibling;
                        }
                    }
                    #endregion
                }
                else
                {
                    // A missing font turns the signing or protection step off.
                    bSignOrProtect = false;
                    ErrorLog.WriteLog("ServiceMethods.cs", "GeneratePasswordPdf - else: ", "The font '" + registeredFont + "' is not among the predefined fonts in Template Xml file\nUse one of the fonts listed in the Template Xml file\nTo use the font '" + registeredFont + "', please define it in the Template Xml file");
                }
            }
            catch (Exception exc)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "GeneratePasswordPdf - catch: ", exc.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePasswordPdf", exc.Message, EventType.Error);
                // Any failure in the build is logged and the e-mail column is marked for retry,
                // with the exception message as the status text.
                SetSendModeStatus(strTransaction, exc.Message, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Retry);
                logwriter.WriteLog("MailerService", "MailerService", "GeneratePasswordPdf", "Retry operation will be performed.", EventType.Information);
            }
            finally
            {
                // Closing the document finishes and releases the output file, which must happen
                // before SignNOrProtectPDF reopens it for reading.
                document.Close();
                document = null;
                if (bSignOrProtect)
                {
                    SignNOrProtectPDF(strDestFilePath, strPdfKey);
                }
            }
        }

        /// <summary>
        /// Sign/Protect PDF
        /// </summary>
        /// <param name="strDestFilePath"></param>
        /// <param name="strPdfKey"></param>
        private void SignNOrProtectPDF(string strDestFilePath, string strPdfKey)
        {
            Module pkcs11 = null;
            Session session = null;

            FileStream fs = null;
            iTextSharpWeb.text.pdf.PdfStamper stamper = null;
            iTextSharpWeb.text.pdf.PdfReader reader = null;
            string src = strDestFilePath; //original raw pdf file location
            // The stamped copy goes beside the original with a suffix, e.g.
            // Templates\Password_7.pdf gives Templates\Password_7_DigitallySigned.pdf, and the
            // finally block later swaps it in over the original. This runs before the try, so a
            // path without ".pdf" throws to the caller.
            string dest = strDestFilePath.Substring(0, strDestFilePath.LastIndexOf(".pdf")) + "_DigitallySigned.pdf";
            try
            {
                reader = new iTextSharpWeb.text.pdf.PdfReader(src);
                // The output file is created before either option is tested, so it exists even
                // when neither is on; the cleanup in the finally block removes it in that case.
                fs = new FileStream(dest, FileMode.Create);
                if (ConfigManager.PDF_DIGITALLY_SIGNED == "ON")
                {
                    // A signature stamper is used when signing is on; '\0' as the version keeps
                    // the PDF version of the source.
                    stamper = iTextSharpWeb.text.pdf.PdfStamper.CreateSignature(reader, fs, '\0');
                }
                //Adding encryption for originally signed or raw pdf
                if (ConfigManager.PDF_PASSWORD_PROTECTION == "ON")
                {
                    // Protection reuses the signing stamper when one exists, so a signed file is
                    // also encrypted in the same pass.
                    if (stamper == null) //If stamper is not instanced for signing a PDF, then we need to instance it for PDF encryption - password protection
                    {
                        //Setting object to itxtsharp method, for encrypting a pdf
                        stamper = new iTextSharpWeb.text.pdf.PdfStamper(reader, fs, '\0');
                    }

                    // Permission bits are combined with OR into one integer for SetEncryption.
                    // strPdfKey becomes the user password needed to open the file, the owner
                    // password is passed as null, and true asks for 128-bit strength.
                    int permissions = 0;
                    permissions |= 16;
                    permissions |= 0x800 | 0x0004;
                    permissions |= 0x400;


                    //Method to Setting the client the ability to open and perform permission on it
                    stamper.SetEncryption(true, strPdfKey, null, permissions);
                }

                if (ConfigManager.PDF_DIGITALLY_SIGNED == "ON")
                {
                    string strTokenPassword = ConfigManager.PDF_TOKEN_PASSWORD;
                    string strTokenCertificateName = ConfigManager.PDF_TOKEN_CERTIFICATENAME;
                    string strTokenModuleName = ConfigManager.PDF_PKCS11_MODULENAME;
                    string strSignReason = ConfigManager.PDF_DS_SIGNREASON;
                    string strSignContact = ConfigManager.PDF_DS_SIGNCONTACT;
                    string strSignLocation = ConfigManager.PDF_DS_SIGNLOCATION;
                    string strSignPage = ConfigManager.PDF_DS_SIGNPAGE;
                    // Fixed corner coordinates of the visible signature box, in PDF points, used
                    // on the page chosen below.
                    int sigLLX = 560;
                    int sigLLY = 10;
                    int sigURX = 400;
                    int sigURY = 60;

                    //Getting token from the PKCS11 module
                    pkcs11 = Module.GetInstance(strTokenModuleName);
                    // The PKCS#11 library named in configuration is loaded and initialised here;
                    // the finally block finalises it whatever happens afterwards.
                    pkcs11.Initialize();
                    // Only slots with a token present are listed, and the first of them is used.
                    Slot[] slots = pkcs11.GetSlotList(true);


                    if (slots != null && slots.Length > 0 && slots[0] != null)
                    {
                        Slot slot = slots[0];
                        session = new Net.Sf.Pkcs11.Token(slot).OpenSession(slot.SlotInfo.IsTokenPresent);
                        // The session logs in as a normal user with the configured token password;
                        // it is logged out and closed in the finally block.
                        session.Login(UserType.User, strTokenPassword.ToCharArray());

                        X509Store storeLocalMachine = null;
                        X509Store storeCurrentUser = null;


                        // The certificate is found by a substring match on its subject, searching
                        // the local machine store first and the current user store only when that
                        // finds nothing.
                        storeLocalMachine = new X509Store(StoreLocation.LocalMachine);
                        storeCurrentUser = new X509Store(StoreLocation.CurrentUser);
                        storeLocalMachine.Open(OpenFlags.ReadOnly);
                        storeCurrentUser.Open(OpenFlags.ReadOnly);
                        X509Certificate2 certificate = null;
                        X509Certificate2Enumerator en = storeLocalMachine.Certificates.GetEnumerator();
                        while (en.MoveNext())
                        {
                            X509Certificate2 currentCertificate = en.Current;
                            if (currentCertificate.Subject.Contains(strTokenCertificateName))
                            {
                                certificate = currentCertificate;
                                break;
                            }
                        }

                        if (certificate == null)
                        {
                            en = storeCurrentUser.Certificates.GetEnumerator();
                            while (en.MoveNext())
                            {
                                X509Certificate2 currentCertificate = en.Current;
                                if (currentCertificate.Subject.Contains(strTokenCertificateName))
                                {
                                    certificate = currentCertificate;
                                    break;
                                }
                            }
                        }

                        if (certificate != null)
                        {
                            X509CertificateParser cp = new X509CertificateParser();
                            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(certificate.RawData) };
                            // The chain holds just the chosen certificate, parsed into
                            // BouncyCastle form, and X509Certificate2Signature produces the
                            // signature value with SHA-1 from that certificate.
                            iTextSharpWeb.text.pdf.security.IExternalSignature externalSignature = new iTextSharpWeb.text.pdf.security.X509Certificate2Signature(certificate, "SHA-1");

                            int _signPage = 0;
                            bool _signPageRestrictedFlag = true;
                            // Sign page setting: "A" leaves page 0 with the last flag true, "L"
                            // signs the last page, and anything else signs page 1, both with the
                            // flag false. Example: a three-page PDF with "L" is signed on page 3.
                            if (strSignPage.ToUpper() != "A")
                            {
                                _signPageRestrictedFlag = false;
                                if (strSignPage.ToUpper() == "L")
                                {
                                    _signPage = reader.NumberOfPages;
                                }
                                else
                                {
                                    _signPage = 1;
                                }
                            }
                            iTextSharpWeb.text.pdf.PdfSignatureAppearance signatureAppearance = stamper.SignatureAppearance;
                            signatureAppearance.SetVisibleSignature(new iTextSharpWeb.text.Rectangle(sigLLX, sigLLY, sigURX, sigURY), _signPage, (string)null, _signPageRestrictedFlag);
                            signatureAppearance.Acro6Layers = false;
                            // Certification level 1 is set on the appearance together with reason,
                            // contact and location texts from configuration, and the visible box
                            // shows the description text only.
                            signatureAppearance.CertificationLevel = 1;
                            signatureAppearance.Reason = strSignReason;
                            signatureAppearance.Contact = strSignContact;
                            signatureAppearance.Location = strSignLocation;
                            signatureAppearance.SignatureRenderingMode = iTextSharpWeb.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                            // Signs in CMS form with no CRL list, OCSP client or timestamp client
                            // and an estimated size of 0.
                            iTextSharpWeb.text.pdf.security.MakeSignature.SignDetached(signatureAppearance, externalSignature, chain, null, null, null, 0, iTextSharpWeb.text.pdf.security.CryptoStandard.CMS);
                        }
                        else
                        {
                            ErrorLog.WriteLog("ServiceMethods.cs", "SignNOrProtectPDF - GeneratePasswordPdf-SigningDigitallyPDF-3", "'PDF_DIGITALLY_SIGNED Error': Certificate not found");
                            logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePasswordPdf-SigningDigitallyPDF-3", @"'PDF_DIGITALLY_SIGNED Error': Certificate not found", EventType.Error);
                        }


                    }
                    else
                    {
                        ErrorLog.WriteLog("ServiceMethods.cs", "SignNOrProtectPDF - GeneratePasswordPdf-SigningDigitallyPDF-2", "'PDF_DIGITALLY_SIGNED Error': Kindly insert token for sigining");
                        logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePasswordPdf-SigningDigitallyPDF-2", @"'PDF_DIGITALLY_SIGNED Error': Kindly insert token for sigining", EventType.Error);
                    }

                }
            }
            catch (Exception internalSigningEx)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "SignNOrProtectPDF", internalSigningEx.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePasswordPdf-SigningDigitallyPDF-1", "'PDF_DIGITALLY_SIGNED Error': " + internalSigningEx, EventType.Error);
            }
            finally
            {
                // Close order matters: the stamper writes the new file when closed, then the
                // reader and stream are closed, the token session ended and the module finalised,
                // all before the file swap below touches either file.
                if (stamper != null) //closing singig/protection stamper
                {
                    stamper.Close();
                }
                if (reader != null) //Closing oringal/raw pdf file
                {
                    reader.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
                if ((session != null))
                {
                    session.Logout();
                    session.CloseSession();
                }

                if (pkcs11 != null)
                {
                    pkcs11.Finalize_();
                }

                // When either option is on and both files exist, the stamped copy replaces the
                // original; otherwise the copy is deleted and the original stays as built.
                if (File.Exists(dest) && File.Exists(src) && ((ConfigManager.PDF_PASSWORD_PROTECTION == "ON") || (ConfigManager.PDF_DIGITALLY_SIGNED == "ON")))
                {
                    File.Delete(src);
                    File.Move(dest, src);
                }
                else
                {
                    File.Delete(dest);
                }
            }
        }

        /// <summary>
        /// Decrypt ODIN Pwd and store it for the user
        /// </summary>
        /// <param name="strUserId"></param>
        public void DecryptOdinPwdAndInsert(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, int iOperationId, bool bImmediatePrint)
        {
            // Moves a migrated ODIN password into the local store: the raw bytes are fetched by
            // numeric user id and transaction, decoded by GetUncompressedPassword, encrypted again
            // and saved with the mode-sum flag. It sends no notification.
            try
            {
                Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);
                byte[] bPassword = null;
                try
                {
                    // A failed fetch records its own error on the transaction and ends here.
                    bPassword = (byte[])db.ExecuteScalar("stp_WAGetMigratedOdinUserPwd", new object[] { Convert.ToInt32(strUserId), strTransactionId });
                }
                catch (Exception e)
                {
                    SetSendModeStatusError(strTransactionId, e.Message);
                    return;
                }

                // Same mode sum as the reset flow; empty strings count as 0.
                int iPrintMode = strPrintMode != string.Empty ? Convert.ToInt32(strPrintMode) : 0;
                int iSmsMode = strSmsMode != string.Empty ? Convert.ToInt32(strSmsMode) : 0;
                int iEmailMode = strEmailMode != string.Empty ? Convert.ToInt32(strEmailMode) : 0;

                int iResetPasswordFlag = iPrintMode + iSmsMode + iEmailMode;

                // An empty byte array skips the update without a status; a null result throws on
                // Length and reaches the outer catch, which records the error on the transaction.
                if (bPassword.Length != 0)
                {
                    string uncompressedPwd = GetUncompressedPassword(strTransactionId, bPassword);
                    uncompressedPwd = GenericMethods.EncryptPassword(uncompressedPwd);
                    bool isUpdated = (bool)db.ExecuteScalar("stp_WAResetPwdAndUpdateStatusForPM", new object[] { objUser.UserId, objUser.GroupId, uncompressedPwd, objUser.EnteredBy, Convert.ToInt32(strTransactionId), 0, string.Empty, iResetPasswordFlag });
                }
            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "DecryptOdinPwdAndInsert", exc.Message, EventType.Error);
                SetSendModeStatusError(strTransactionId, exc.Message);
            }
        }

        /// <summary>
        /// Decrypt ODIN Pwd
        /// </summary>
        /// <param name="strUserId"></param>
        /// <returns></returns>
        public string DecryptOdinPwd(string strTransactionId, string strUserId)
        {
            // Returns the decoded password, or an empty string in every failure case. A fetch
            // error is only logged; the empty result then takes the else branch, which writes the
            // error status.
            string strPassword = string.Empty;
            try
            {
                Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);
                byte[] bPassword = null;
                try
                {
                    // The user id must be numeric; Convert.ToInt32 throws otherwise, and that
                    // lands in this inner catch as a fetch error.
                    bPassword = (byte[])db.ExecuteScalar("stp_WAGetMigratedOdinUserPwd", new object[] { Convert.ToInt32(strUserId), strTransactionId });
                }
                catch (Exception e)
                {
                    ErrorLog.WriteLog("ServiceMethods.cs", "DecryptOdinPwd", e.ToString());
                }

                if (bPassword != null && bPassword.Length != 0)
                {
                    strPassword = GetUncompressedPassword(strTransactionId, bPassword);
                }
                else
                {
                    string emptyPwdString = "Empty password string retrive from db for the UserId: " + strUserId;
                    ErrorLog.WriteLog("ServiceMethods.cs", "DecryptOdinPwd", emptyPwdString);
                    SetSendModeStatusError(strTransactionId, emptyPwdString);
                }

            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "DecryptOdinPwd", e.ToString());
                SetSendModeStatusError(strTransactionId, e.Message);
            }
            return strPassword;
        }


        /// <summary>
        /// Updates the password of a newly migrated user
        /// </summary>
        /// <param name="strUserId"></param>
        public void UpdatePwdForNewlyMigratedUsers(string strTransactionId, string strUserId, string strGroupId, string strPassword, string strEnteredBy)
        {
            try
            {
                // Only the password is changed; a failure writes an error status instead of
                // throwing, so SendPasswordToUser still goes on to deliver the password.
                string encryptedPassword = GenericMethods.EncryptPassword(strPassword);
                Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);
                db.ExecuteNonQuery("stp_WAResetPassword", new object[] { strUserId, strGroupId, encryptedPassword, strEnteredBy });
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "UpdatePwdForNewlyMigratedUsers", e.ToString());
                SetSendModeStatusError(strTransactionId, e.Message);
            }
        }

        /// <summary>
        /// Gets the password from the array
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="bPassword"></param>
        /// <returns></returns>
        public string GetUncompressedPassword(string strTransactionId, byte[] bPassword)
        {
            // Two decodings are tried in order: the bytes as Base64-converted TDES cipher text,
            // and, if that throws, Xceed decompression read as ASCII. Returning inside the first
            // try skips the second path on success.
            string strPassword = "";
            try
            {
                byte[] uncompressedPwd;
                try
                {
                    strPassword = GenericMethods.DecryptPasswordFromTDES(GenericMethods.ConvertODINPwdToBase64(bPassword));
                    return strPassword;
                }
                catch (Exception e)
                {
                    ErrorLog.WriteLog("ServiceMethods.cs", "GetUncompressedPassword TDES", e.ToString());
                }

                ClsXceedZip MyClsXceedZip;
                MyClsXceedZip = new ClsXceedZip();
                uncompressedPwd = MyClsXceedZip.UnCompressDataForMailerService(bPassword);
                // ASCII decoding turns any byte above 127 into '?'.
                strPassword = Encoding.ASCII.GetString(uncompressedPwd);
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "GetUncompressedPassword", e.ToString());
                // Only when both decodings fail is an error status written and an empty string
                // returned.
                SetSendModeStatusError(strTransactionId, e.Message);
                strPassword = string.Empty;
            }
            return strPassword;
        }

        /// <summary>
        /// Writes the SMS to queue file
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strGroupId"></param>
        /// <param name="strFName"></param>
        /// <param name="strLName"></param>
        /// <param name="strEmailId"></param>
        /// <param name="strMobile"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public bool WriteSMStoQueue(string strTransactionId, string strUserId, string strGroupId, string strFName, string strLName, string strEmailID, string strMobile, StringBuilder strMessage)
        {
            try
            {
                // Builds one fixed-layout 2010-byte record: each field is ASCII-encoded and copied
                // to a fixed offset, and unused bytes stay zero. From the offsets, the transaction
                // id has 10 bytes from 10, user id 12 from 20, group id 12 from 32, first name 70
                // from 44, last name 30 from 114, e-mail 50 from 144 and mobile 40 from 194; the
                // empty fields follow, and the message has 877 bytes from 1133.
                byte[] bSMSQueueOpCode = System.Text.Encoding.ASCII.GetBytes("10003");
                byte[] bSMSTransactionId = System.Text.Encoding.ASCII.GetBytes(strTransactionId);
                byte[] bSMSUserId = System.Text.Encoding.ASCII.GetBytes(strUserId);
                byte[] bSMSGroupId = System.Text.Encoding.ASCII.GetBytes(strGroupId);
                // Names and e-mail are trimmed; a null value throws into the catch, which marks
                // the SMS failed and returns false.
                byte[] bSMSFName = System.Text.Encoding.ASCII.GetBytes(strFName.Trim());
                byte[] bSMSLName = System.Text.Encoding.ASCII.GetBytes(strLName.Trim());
                byte[] bSMSEmailId = System.Text.Encoding.ASCII.GetBytes(strEmailID.Trim());
                byte[] bSMSMobile = System.Text.Encoding.ASCII.GetBytes(strMobile);
                byte[] bSMSLoanNo = System.Text.Encoding.ASCII.GetBytes("");
                byte[] bSMSCustEpiNo = System.Text.Encoding.ASCII.GetBytes("");
                byte[] bSMSNotifType = System.Text.Encoding.ASCII.GetBytes("");
                byte[] bSMSLangID = System.Text.Encoding.ASCII.GetBytes("");
                byte[] bSMSChannelID = System.Text.Encoding.ASCII.GetBytes("");
                byte[] bSMSSeqID = System.Text.Encoding.ASCII.GetBytes("");
                string strSMSContent = strMessage.ToString().Trim();

                // The message is cut to the configured length and then trimmed again; e.g. with a
                // limit of 160, a 200-character text keeps its first 160 characters minus any
                // trailing spaces at the cut.
                if (strSMSContent.Length > Convert.ToInt32(AdminConfigManager.PasswordMailer_SMS_Message_Length))
                {
                    strSMSContent = strSMSContent.Substring(0, Convert.ToInt32(AdminConfigManager.PasswordMailer_SMS_Message_Length));
                }


                // ASCII encoding gives one byte per character and writes '?' for any non-ASCII
                // character, so the byte count equals the character count.
                byte[] bSMSMessage = System.Text.Encoding.ASCII.GetBytes(strSMSContent.Trim());
                // A value longer than the space left past its offset makes BlockCopy throw, so the
                // message can hold at most 877 bytes; the catch then records an SMS failure and
                // returns false.
                byte[] bSMSRequestArray = new byte[2010];


                System.Buffer.BlockCopy(bSMSQueueOpCode, 0, bSMSRequestArray, 0, bSMSQueueOpCode.Length);

                System.Buffer.BlockCopy(bSMSTransactionId, 0, bSMSRequestArray, 10, bSMSTransactionId.Length);
                System.Buffer.BlockCopy(bSMSUserId, 0, bSMSRequestArray, 20, bSMSUserId.Length);
                System.Buffer.BlockCopy(bSMSGroupId, 0, bSMSRequestArray, 32, bSMSGroupId.Length);
                System.Buffer.BlockCopy(bSMSFName, 0, bSMSRequestArray, 44, bSMSFName.Length);

                System.Buffer.BlockCopy(bSMSLName, 0, bSMSRequestArray, 114, bSMSLName.Length);
                System.Buffer.BlockCopy(bSMSEmailId, 0, bSMSRequestArray, 144, bSMSEmailId.Length);
                System.Buffer.BlockCopy(bSMSMobile, 0, bSMSRequestArray, 194, bSMSMobile.Length);
                System.Buffer.BlockCopy(bSMSLoanNo, 0, bSMSRequestArray, 234, bSMSLoanNo.Length);
                System.Buffer.BlockCopy(bSMSCustEpiNo, 0, bSMSRequestArray, 246, bSMSCustEpiNo.Length);
                System.Buffer.BlockCopy(bSMSNotifType, 0, bSMSRequestArray, 251, bSMSNotifType.Length);
                System.Buffer.BlockCopy(bSMSLangID, 0, bSMSRequestArray, 271, bSMSLangID.Length);
                System.Buffer.BlockCopy(bSMSChannelID, 0, bSMSRequestArray, 321, bSMSChannelID.Length);
                System.Buffer.BlockCopy(bSMSSeqID, 0, bSMSRequestArray, 333, bSMSSeqID.Length);
                System.Buffer.BlockCopy(bSMSMessage, 0, bSMSRequestArray, 1133, bSMSMessage.Length);

                // Each call opens a writer for the trimmed SMS_QUEUE_PATH and sends the whole
                // record as one message labelled SMSRequest.
                MSMQHandler.QueueWriter QueueWriter = new MSMQHandler.QueueWriter(ConfigManager.SMS_QUEUE_PATH.Trim(), MSMQHandler.QueueWriter.MessageFormat.ActiveX, "SMSRequest", 0);
                QueueWriter.WriteQueue(bSMSRequestArray);


                return true;
            }
            catch (Exception e)
            {
                SetSendModeStatus(strTransactionId, e.Message, (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired);
                logwriter.WriteLog("MailerService", "ServiceMethods", "WriteSMStoQueue", e.Message, EventType.Error);
                return false;
            }

        }

        /// <summary>
        /// Generates Text Password
        /// </summary>
        /// <returns></returns>
        public string GeneratePasswordText(string strDestFilePath, string strTemplateFilePath)
        {
            // Computed before the try, so a destination without a backslash throws to the caller.
            // The destination is used only to make sure its folder exists; the filled text is
            // returned to the caller rather than written to that path.
            string strPwdDirPath = strDestFilePath.Substring(0, strDestFilePath.LastIndexOf(@"\"));
            string text = string.Empty;
            try
            {
                if (!Directory.Exists(strPwdDirPath))
                {
                    Directory.CreateDirectory(strPwdDirPath);
                }

                StreamReader pwdTemplateStreamReader = new StreamReader(strTemplateFilePath);
                text = pwdTemplateStreamReader.ReadToEnd();
                pwdTemplateStreamReader.Close();
                pwdTemplateStreamReader.Dispose();

                // One field, named by TXT_PRINTING_PADDING_FIELD in any letter case, is padded to
                // TXT_PRINTING_PADDING_LENGTH; a length of 0 turns padding off by clearing the
                // field name.
                string strPaddingFlag = GenericConfigManager.TXT_PRINTING_PADDING_FIELD;
                strPaddingFlag = strPaddingFlag.ToUpper();
                int iPaddingLength = GenericConfigManager.TXT_PRINTING_PADDING_LENGTH;
                if (iPaddingLength == 0)
                {
                    strPaddingFlag = string.Empty;
                }
                string strName = objUser.FirstName + " " + objUser.LastName;
                string strAddress1 = objUser.AddressLine1;
                string strAddress2 = objUser.AddressLine2;
                string strPIN = objUser.PINCode;
                string strCity = objUser.City;
                string strMobile = string.Empty;
                if (objUser.MobileNo != null)
                {
                    strMobile = GenericMethods.UnCompress(objUser.MobileNo);
                }
                string strFax = string.Empty;
                string strPassword = objUser.Password;
                string strPtn = objUser.PTN;
                // Text fields are padded on the right to a fixed width, and PASSWORD or PTN pads
                // both secrets on the left. Example: length 10 with password "ab12cd" gives "
                // ab12cd". A value already longer than the length is left as it is, and a null
                // field throws into the catch.
                switch (strPaddingFlag)
                {
                    case "NAME":
                        strName = strName.PadRight(iPaddingLength);
                        break;
                    case "ADDRESS1":
                        strAddress1 = strAddress1.PadRight(iPaddingLength);
                        break;
                    case "ADDRESS2":
                        strAddress2 = strAddress2.PadRight(iPaddingLength);
                        break;
                    case "PINCODE":
                        strPIN = strPIN.PadRight(iPaddingLength);
                        break;
                    case "CITY":
                        strCity = strCity.PadRight(iPaddingLength);
                        break;
                    case "TELEPHONE":
                        strMobile = strMobile.PadRight(iPaddingLength);
                        break;
                    case "FAX":
                        strFax = strFax.PadRight(iPaddingLength);
                        break;
                    case "PASSWORD":
                    case "PTN":
                        strPassword = strPassword.PadLeft(iPaddingLength);
                        strPtn = strPtn.PadLeft(iPaddingLength);
                        break;
                    default:
                        break;
                }
                // Placeholders here use square brackets, not the %%=NAME=%% form of the HTML
                // templates.
                text = text.Replace("[NAME]", strName);
                text = text.Replace("[ADDRESS1]", strAddress1);
                text = text.Replace("[ADDRESS2]", strAddress2);
                text = text.Replace("[PINCODE]", strPIN);
                text = text.Replace("[CITY]", strCity);
                text = text.Replace("[TELEPHONE]", strMobile);
                text = text.Replace("[FAX]", strFax);
                text = text.Replace("[PASSWORD]", strPassword);
                text = text.Replace("[PTN]", strPtn);
            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePasswordText", exc.Message, EventType.Error);
                // An empty result tells callers the text could not be built, and they then skip
                // printing.
                text = string.Empty;
            }
            return text;
        }


        /// <summary>
        /// Unlock user
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="iOperationId"></param>
        public bool UnlockUser(string strTransactionId, string strUserId, Int32 iOperationId)
        {
            // Returns true only for an ODIN user whose change SSO accepted, or whose manager
            // version is in the 10XPLUS list; every other outcome returns false.
            bool bODINSent = false;
            try
            {
                bool bIsOdinUnlock = false;
                bool bisUnlockFlagUpdated = false;
                Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);
                // For ODIN users with a manager IP the current password is fetched from the
                // migrated store, because the manager write below sends it along with the unlock
                // request.
                if (objUser.ManagerIP != "")
                {
                    if (objUser.OdinUser == true)
                    {
                        objUser.Password = DecryptOdinPwd(strTransactionId, strUserId);
                    }
                }

                bool isSSOEnabled = false;

                SSOUser objSSOUser = null;
                if (GenericConfigManager.IS_SSO_ENABLED == true)
                {
                    objSSOUser = new SSOUser(objUser.UserId, objUser.GroupId, (DataSet)null);
                    isSSOEnabled = objSSOUser.SSOEnabled;
                }

                if (isSSOEnabled == true)
                {

                    SSOResponse objResponse = SSO.ChangeUserStatus(objUser.UserId, objSSOUser.APPId, objSSOUser.InstanceId, (int)SSO.UserStatus.Active, GenericConfigManager.SSO_HOST_IP_ADDRESS);

                    if (objResponse.ResponseStatus == false)
                    {
                        SetSendModeStatus(strTransactionId, objResponse.ResponseMessage, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures);
                    }
                    else
                    {
                        if (objUser.OdinUser == true)
                        {
                            bODINSent = true;
                            objUser.OdinSentStatus = ((int)ODIN_Sent_Status.NotDownloaded).ToString();
                        }

                        // The fifth argument, 1 for ODIN users and 0 otherwise, is passed only on
                        // this SSO path.
                        bisUnlockFlagUpdated = (bool)db.ExecuteScalar("stp_WAUnlockPWDForPM", new object[] { objUser.UserId, objUser.GroupId, objUser.EnteredBy, Convert.ToInt32(strTransactionId), objUser.OdinUser == true ? 1: 0 });
                    }

                }
                else if (objUser.OdinUser == true)
                {
                    if (!GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(objUser.ManagerVersion))
                    {
                        // The true argument, false in the reset flow, is the only difference from
                        // the password-reset manager write.
                        if (GenericMethods.WritePasswordToOdinManager(objUser.UserId, objUser.ODINGroupId, objUser.Password, objUser.ManagerIP, strTransactionId, iOperationId, (int)OdinMsgCode.UPDUSRPASSWD_REQ, true, objUser.ManagerVersion))
                        {
                            bIsOdinUnlock = true;
                        }
                        else
                        {
                            SetSendModeStatus(strTransactionId, "Failed to reset password in Odin Manager. Performing retry operation.", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Retry);
                            logwriter.WriteLog("MailerService", "MailerService", "UnlockUser", "Retry operation will be performed.", EventType.Information);
                        }

                        if (bIsOdinUnlock == true)
                        {
                            bisUnlockFlagUpdated = (bool)db.ExecuteScalar("stp_WAUnlockPWDForPM", new object[] { objUser.UserId, objUser.GroupId, objUser.EnteredBy, Convert.ToInt32(strTransactionId) });
                        }
                    }
                    else
                    {
                        bODINSent = true;
                    }
                }
                else
                {
                    bisUnlockFlagUpdated = (bool)db.ExecuteScalar("stp_WAUnlockPWDForPM", new object[] { objUser.UserId, objUser.GroupId, objUser.EnteredBy, Convert.ToInt32(strTransactionId) });

                    // A non-SSO user is pushed to SSO under the same rule as in the reset flow:
                    // global SSO on, the unlock saved and WEBADMIN updates set to flow to SSO.
                    if (GenericConfigManager.IS_SSO_ENABLED == true && isSSOEnabled == false && bisUnlockFlagUpdated == true && GenericConfigManager.IS_SSO_UPDATE_FROM_WEBADMIN == true)
                    {
                        SSO.ChangeUserStatus(objSSOUser.APPId, objSSOUser.InstanceId, objUser.UserId, (int)SSO.UserStatus.Active, GenericConfigManager.SSO_HOST_IP_ADDRESS);
                    }

                }
            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "UnlockUser", exc.Message, EventType.Error);
            }
            return bODINSent;
        }

        /// <summary>
        /// Unlocks the ODIN user based on the response
        /// </summary>
        /// <param name="strTransactionId">The transaction id</param>
        /// <param name="bODINStatus">The ODIN status</param>
        public void UpdateUnlockUserRequestResponse(string strTransactionId, bool bODINStatus)
        {
            try
            {
                // A positive ODIN response runs the unlock procedure for the user; a negative one
                // marks all three channels with the failure code and leaves the database
                // unchanged.
                Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);

                if (bODINStatus)
                {
                    bool isUpdated = (bool)db.ExecuteScalar("stp_WAUnlockPWDForPM", new object[] { objUser.UserId, objUser.GroupId, objUser.EnteredBy, Convert.ToInt32(strTransactionId) });
                }
                else
                {
                    SetSendModeStatus(strTransactionId, "Failed to reset password in Odin Manager", (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures, (int)OdinStatus.ForFailures);
                }
            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "UpdateUnlockODINUserStatus", exc.Message, EventType.Error);
            }
        }

        /// <summary>
        /// Returns the masked client id based on the config specification
        /// </summary>
        /// <param name="strClientId">Client ID</param>
        /// <returns>Masked Client ID</returns>
        public string MaskClientId(string strClientId)
        {
            // Keeps all but the first iMaskLength characters and pads back to full length with X,
            // the mask being capped at three. Example: "AB1234" with mask 3 keeps "234" and gives
            // "XXX234"; "AB" with mask 3 gives "XX"; a mask of 0 leaves the id unchanged, and a
            // negative mask makes Substring throw, returning an empty string.
            try
            {
                string strMaskedClientId = string.Empty;
                int iMaskLength = ConfigManager.PWD_CLIENTID_MASK_LENGTH;
                if (iMaskLength > 3)
                {
                    iMaskLength = 3;
                }
                // The left side reduces to iMaskLength, so this branch is taken when the mask is
                // longer than the id, and the whole id is then masked.
                if ((strClientId.Length - (strClientId.Length - iMaskLength)) > strClientId.Length)
                {
                    iMaskLength = strClientId.Length;
                    strMaskedClientId = strClientId.Substring(strClientId.Length - (strClientId.Length - iMaskLength)).PadLeft(strClientId.Length, 'X');
                }
                else
                {
                    strMaskedClientId = strClientId.Substring(strClientId.Length - (strClientId.Length - iMaskLength)).PadLeft(strClientId.Length, 'X');
                }
                return strMaskedClientId;
            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "MaskClientId", exc.Message, EventType.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the ODIN Send Status for Reset Users
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="intODINSendStatus"></param>
        public static void SetODINSendStatus(string strTransactionId, int intODINSendStatus)
        {
            try
            {
                // Static, so it reports errors through ErrorLog only, since logwriter belongs to
                // an instance.
                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                db.ExecuteNonQuery("stp_WAUpdateODINSentStatusForPM", new object[] { Convert.ToInt32(strTransactionId), intODINSendStatus });
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("Functions.cs", "SetODINSendStatus", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, e);
            }
        }

        /// <summary>
        /// Sets the ODIN Send Status for Unlocked User
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="bODINSendStatus"></param>
        public static void SetODINUnsolicitedSentStatus(string strTransactionId, bool bODINSendStatus)
        {
            try
            {
                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                // The bool is sent as 1 for true or 0 for false.
                db.ExecuteNonQuery("stp_WAUpdateODINUnsolicitedSentStatus", new object[] { Convert.ToInt32(strTransactionId), Convert.ToInt32(bODINSendStatus) });
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("Functions.cs", "SetODINUnsolicitedSentStatus", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, e);
            }
        }



        /// <summary>
        /// Print the reset user password
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strPrintMode"></param>
        /// <param name="strSmsMode"></param>
        /// <param name="strEmailMode"></param>
        public void NotifyResetUserPwdPrint(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, int iOperationId, bool bImmediatePrint)
        {
            // Print-only counterpart of the reset notification; status goes through
            // SetSendModeStatusPrint and its separate procedure. A mode other than File and -1
            // writes no status, while -1 is reported as not available.
            try
            {
                string strLogPara = string.Empty;
                string objPTNTemplateFilePath = string.Empty;
                string objHtmlFilePath = string.Empty;
                #region Print
                if (Convert.ToInt32(strPrintMode) != -1)
                {
                    if (Convert.ToInt32(strPrintMode) == (int)Print_Mode.File)
                    {
                        objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strPrintTemplateFolder + _strPathSeparator;
                        objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId;
                        if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                        {
                            objPTNTemplateFilePath += _strPrintTextTemplateFile;
                            objHtmlFilePath += ".txt";
                        }
                        else
                        {
                            objPTNTemplateFilePath += _strPrintTemplateFile;
                            objHtmlFilePath += ".html";
                        }
                        bool bDocumentPrinted = false;
                        if (bImmediatePrint == true)
                        {
                            if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                            {
                                String sPasswordText = GeneratePasswordText(objHtmlFilePath, objPTNTemplateFilePath);
                                if (sPasswordText != string.Empty)
                                {
                                    string strDefaultPrinterName = RawPrinterHelper.GetDefaultPrinterName();
                                    if (strDefaultPrinterName != string.Empty)
                                    {
                                        bDocumentPrinted = RawPrinterHelper.SendStringToPrinter(strDefaultPrinterName, sPasswordText);
                                    }
                                    else
                                    {
                                        logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePtnAndNotify", "Default printer not available", EventType.Information);
                                    }
                                }
                            }
                            else
                            {
                                GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                                bDocumentPrinted = PrintUserDocument(String.Empty, objHtmlFilePath, strTransactionId);
                            }

                        }
                        if (bDocumentPrinted)
                        {
                            SetSendModeStatusPrint(strTransactionId, "Document printed successfully", (int)Print_Mode_Status.Success, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                        }
                        else
                        {
                            if (bImmediatePrint == true)
                            {
                                SetSendModeStatusPrint(strTransactionId, "Document print failed", (int)Print_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                        }
                        strLogPara = "Document sent for printing for = " + strUserId;
                        logwriter.WriteLog("MailerLog", "Print Document", strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);
                    }

                }
                else
                {
                    SetSendModeStatusPrint(strTransactionId, "Print mode not available", (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                }
                #endregion
            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "NotifyResetUserPwdPrint", exc.Message, EventType.Error);
            }
        }


        /// <summary>
        /// Print the password of the user
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strPrintMode"></param>
        /// <param name="strSmsMode"></param>
        /// <param name="strEmailMode"></param>
        public void SendPasswordToUserPrint(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, bool bImmediatePrint)
        {
            // Print-only counterpart of SendPasswordToUser; it prints objUser.Password as it
            // stands, so the caller must have put the clear password there first.
            try
            {
                string strLogPara = string.Empty;
                string objPTNTemplateFilePath = string.Empty;
                string objHtmlFilePath = string.Empty;

                #region Print
                if (Convert.ToInt32(strPrintMode) != -1)
                {
                    if (Convert.ToInt32(strPrintMode) == (int)Print_Mode.File)
                    {
                        objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPwdTemplateFolder + _strPathSeparator + _strPrintTemplateFolder + _strPathSeparator;
                        objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Password_" + strTransactionId;

                        if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                        {
                            objPTNTemplateFilePath += _strPrintTextTemplateFile;
                            objHtmlFilePath += ".txt";
                        }
                        else
                        {
                            objPTNTemplateFilePath += _strPrintTemplateFile;
                            objHtmlFilePath += ".html";
                        }

                        bool bDocumentPrinted = false;
                        if (bImmediatePrint == true)
                        {
                            if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                            {
                                String sPasswordText = GeneratePasswordText(objHtmlFilePath, objPTNTemplateFilePath);
                                if (sPasswordText != string.Empty)
                                {
                                    string strDefaultPrinterName = RawPrinterHelper.GetDefaultPrinterName();
                                    if (strDefaultPrinterName != string.Empty)
                                    {
                                        bDocumentPrinted = RawPrinterHelper.SendStringToPrinter(strDefaultPrinterName, sPasswordText);
                                    }
                                    else
                                    {
                                        logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePtnAndNotify", "Default printer not available", EventType.Information);
                                    }
                                }
                            }
                            else
                            {
                                GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                                bDocumentPrinted = PrintUserDocument(String.Empty, objHtmlFilePath, strTransactionId);
                            }

                        }

                        if (bDocumentPrinted)
                        {
                            SetSendModeStatusPrint(strTransactionId, "Document printed successfully", (int)Print_Mode_Status.Success, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                        }
                        else
                        {
                            if (bImmediatePrint == true)
                            {
                                SetSendModeStatusPrint(strTransactionId, "Document print failed", (int)Print_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                        }

                        strLogPara = "Document sent for printing for = " + strUserId;
                        logwriter.WriteLog("MailerLog", "Print Document", strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);
                    }


                }
                else
                {
                    SetSendModeStatusPrint(strTransactionId, "Print mode not available", (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                }
                #endregion
            }
            catch (Exception exc)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "SendPasswordToUserPrint", exc.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "SendPasswordToUserPrint", exc.Message, EventType.Error);
            }
        }

        /// <summary>
        /// Print the PTN of the user
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="strPrintMode"></param>
        /// <param name="strSmsMode"></param>
        /// <param name="strEmailMode"></param>
        public void GeneratePtnAndNotifyPrint(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, int iOperationId, bool bImmediatePrint)
        {
            // PTN counterpart using Ptn_<id> output names and the PtnTemplate print layout; here
            // both -1 and any mode other than File are reported as print not available.
            try
            {
                string strLogPara = string.Empty;
                string objPTNTemplateFilePath = string.Empty;
                string objHtmlFilePath = string.Empty;
                #region Print
                if (Convert.ToInt32(strPrintMode) != -1)
                {
                    if (Convert.ToInt32(strPrintMode) == (int)Print_Mode.File)
                    {
                        objPTNTemplateFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + _strPTNTemplateFolder + _strPathSeparator + _strPrintTemplateFolder + _strPathSeparator;
                        objHtmlFilePath = _strCurrBasePath + _strPathSeparator + _strTemplatesFolder + _strPathSeparator + "Ptn_" + strTransactionId;

                        if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                        {
                            objPTNTemplateFilePath += _strPrintTextTemplateFile;
                            objHtmlFilePath += ".txt";
                        }
                        else
                        {
                            objPTNTemplateFilePath += _strPrintTemplateFile;
                            objHtmlFilePath += ".html";
                        }

                        bool bDocumentPrinted = false;
                        if (bImmediatePrint == true)
                        {
                            if (GenericConfigManager.TXT_PWD_PRINTING_FLAG == "ON")
                            {
                                String sPasswordText = GeneratePasswordText(objHtmlFilePath, objPTNTemplateFilePath);
                                if (sPasswordText != string.Empty)
                                {
                                    string strDefaultPrinterName = RawPrinterHelper.GetDefaultPrinterName();
                                    if (strDefaultPrinterName != string.Empty)
                                    {
                                        bDocumentPrinted = RawPrinterHelper.SendStringToPrinter(strDefaultPrinterName, sPasswordText);
                                    }
                                    else
                                    {
                                        logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePtnAndNotify", "Default printer not available", EventType.Information);
                                    }
                                }
                            }
                            else
                            {
                                GeneratePasswordHtml(objHtmlFilePath, objPTNTemplateFilePath);
                                bDocumentPrinted = PrintUserDocument(String.Empty, objHtmlFilePath, strTransactionId);
                            }
                        }
                        if (bDocumentPrinted)
                        {
                            SetSendModeStatusPrint(strTransactionId, "Document printed successfully", (int)Print_Mode_Status.Success, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                        }
                        else
                        {
                            if (bImmediatePrint == true)
                            {
                                SetSendModeStatusPrint(strTransactionId, "Document print failed", (int)Print_Mode_Status.Failed, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                            }
                        }
                        strLogPara = "Document sent for printing for = " + strUserId;
                        logwriter.WriteLog("MailerLog", "Print Document", strUserId, System.Text.Encoding.ASCII.GetBytes(strLogPara), EventType.Information);
                    }
                    else
                    {
                        SetSendModeStatusPrint(strTransactionId, "Print mode not available", (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                    }
                }
                else
                {
                    SetSendModeStatusPrint(strTransactionId, "Print mode not available", (int)Print_Mode_Status.NotAvailable, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired);
                }
                #endregion

            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "GeneratePtnAndNotifyPrint", exc.Message, EventType.Error);
            }
        }

        /// <summary>
        /// Insert Password to Print
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strPassword"></param>
        public void InsertPasswordToPrint(string strTransactionId, string strPassword)
        {
            try
            {
                // Only non-empty values are encrypted; null or empty is passed to the procedure
                // unchanged.
                if (!string.IsNullOrEmpty(strPassword))
                {
                    strPassword = GenericMethods.EncryptPassword(strPassword);
                }

                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                db.ExecuteNonQuery("stp_WASendPasswordDetailsToPrint", new object[] { Convert.ToInt32(strTransactionId), strPassword });
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "SetSendModeStatus", e.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "SendPasswordToPrint", e.Message, EventType.Error);
            }
        }

        /// <summary>
        /// Set Send Mode Status for Print
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strMessage"></param>
        /// <param name="iPrintStatus"></param>
        /// <param name="iSmsStatus"></param>
        /// <param name="iEmailStatus"></param>
        public void SetSendModeStatusPrint(string strTransactionId, string strMessage, int iPrintStatus, int iSmsStatus, int iEmailStatus)
        {
            try
            {
                // Same positional order as SetSendModeStatus, but through the print-specific
                // procedure, so print-only flows update their own status record.
                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                db.ExecuteNonQuery("stp_WAUpdateSendModeStatusForPMPrint", new object[] { Convert.ToInt32(strTransactionId), iPrintStatus, iSmsStatus, iEmailStatus, strMessage });
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "SetSendModeStatus", e.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "SetSendModeStatusPrint", e.Message, EventType.Error);
            }
        }



        /// <summary>
        /// Set Transaction Status for Print
        /// </summary>
        /// <param name="strTransactionId"></param>
        public void SetTransactionStatusPrint(string strTransactionId, int iRetryFlag = 0, int iLog = 1)
        {
            try
            {
                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                // Same positional order as SetTransactionStatus, without the password value.
                db.ExecuteNonQuery("stp_WAUpdateTransactionStatusPrint", new object[] { strTransactionId, iLog, iRetryFlag });
            }
            catch (Exception e)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "SetTransactionStatusPrint", e.Message, EventType.Error);
            }
        }


        /// <summary>
        /// Sends the lock user request to Odin Manager
        /// </summary>
        /// <param name="strTransactionId"></param>
        /// <param name="strUserId"></param>
        /// <param name="iOperationId"></param>
        public bool LockUser(string strTransactionId, string strUserId, Int32 iOperationId)
        {
            bool bODINSent = false;
            try
            {
                Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);
                // Only ODIN users are sent a lock request. A failed write is logged as a pending
                // retry, and nothing is written to the database here.
                if (objUser.OdinUser == true)
                {
                    if (!GenericMethods.WriteLockUserReqToOdinManager(objUser.UserId, objUser.ODINGroupId, objUser.Password, objUser.ManagerIP, strTransactionId, iOperationId, (int)OdinMsgCode.UPDUSRPASSWD_REQ, true, objUser.ManagerVersion))
                    {
                        logwriter.WriteLog("MailerService", "MailerService", "LockUser", "Retry operation will be performed.", EventType.Information);
                    }
                }
            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "LockUser", exc.Message, EventType.Error);
            }
            return bODINSent;
        }

        #endregion
    }
}
