// Stand-in for the FT.GenericBL library, which can't be had here: settings (loaded from the
// WebAdmin database into the DAT file), the error log, password and manager-password crypto,
// decompression, mail, the manager and SMS queue writers, and the printer (a spool folder).
//
// Manager request written by WritePasswordToOdinManager / WriteLockUserReqToOdinManager to
// <managerIP>\<ODIN_REQUEST_QUEUE_NAME>, raw bytes in the message body (131 bytes, zero padded):
//   offset  size  field
//   7       2     message code (Int16, little endian; 26002 password, 26004 SSO token)
//   9       2     operation id (Int16)
//   11      1     account action: 0 none, 1 unlock, 2 lock
//   26      16    login user id (ASCII)
//   42      16    manager group id (ASCII)
//   58      25    "operationId|transactionId" (ASCII), echoed back in the manager's reply
//   83      32    password (ASCII)
//   115     16    manager version (ASCII)
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Messaging;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using FT.NetNetLicenseBL;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.GenericBL
{
    public static class GenericConfigManager
    {
        private static Dictionary<string, string> dcParams = new Dictionary<string, string>();

        /// <summary>
        /// Writes App.config's WebAdmin connection string, the licence features and the
        /// database's config table into the DAT file, then loads the settings from it.
        /// </summary>
        public static void PopulateConfigParamsFromLicenseAndDB(string sConfigPath, List<Feature> LicenseFeatureList, string strAppId)
        {
            string strConnString = ConfigurationManager.ConnectionStrings["WebAdmin"].ConnectionString;
            DataSet dsParams = DatabaseFactory.CreateDatabase(strConnString, true).ExecuteDataSet("stp_WAGetConfigParams");
            StringBuilder sbConfig = new StringBuilder();
            sbConfig.AppendLine("WEBADMIN_CONN_STRING=" + strConnString);
            sbConfig.AppendLine("APPLICATION_ID=" + strAppId);
            foreach (Feature feature in LicenseFeatureList)
            {
                sbConfig.AppendLine(feature.FeatureName + "=" + feature.FeatureValue);
            }
            foreach (DataRow drParam in dsParams.Tables[0].Rows)
            {
                sbConfig.AppendLine(drParam["sParamName"] + "=" + drParam["sParamValue"]);
            }
            File.WriteAllText(sConfigPath, sbConfig.ToString());

            Dictionary<string, string> dcLoaded = new Dictionary<string, string>();
            foreach (string strLine in File.ReadAllLines(sConfigPath))
            {
                int iSeparator = strLine.IndexOf('=');
                if (iSeparator > 0)
                    dcLoaded[strLine.Substring(0, iSeparator)] = strLine.Substring(iSeparator + 1);
            }
            dcParams = dcLoaded;
        }

        internal static string Get(string strName)
        {
            string strValue;
            return dcParams.TryGetValue(strName, out strValue) ? strValue : string.Empty;
        }

        internal static int GetInt(string strName)
        {
            int iValue;
            int.TryParse(Get(strName), out iValue);
            return iValue;
        }

        public static string WEBADMIN_CONN_STRING { get { return Get("WEBADMIN_CONN_STRING"); } }
        public static string EXCEPTION_STACKTRACE_STATUS { get { return Get("EXCEPTION_STACKTRACE_STATUS"); } }
        public static bool IS_SSO_ENABLED { get { return Get("IS_SSO_ENABLED").ToLower() == "true"; } }
        public static bool IS_SSO_UPDATE_FROM_WEBADMIN { get { return Get("IS_SSO_UPDATE_FROM_WEBADMIN").ToLower() == "true"; } }
        public static int MAIL_SERVICE_INTERVAL_TIMER { get { return GetInt("MAIL_SERVICE_INTERVAL_TIMER"); } }
        public static int MAIL_SERVICE_START_TIMER { get { return GetInt("MAIL_SERVICE_START_TIMER"); } }
        public static Dictionary<string, string> MANAGER_VERSION_10XPLUS_SSO_LIST
        {
            get { return Get("MANAGER_VERSION_10XPLUS_SSO_LIST").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Distinct().ToDictionary(v => v); }
        }
        public static string SMTP_DELIVERY_IIS_STATUS { get { return Get("SMTP_DELIVERY_IIS_STATUS"); } }
        public static string SMTP_RESETPASSMAIL_FROM { get { return Get("SMTP_RESETPASSMAIL_FROM"); } }
        public static string SMTP_RESET_PASSSUB { get { return Get("SMTP_RESET_PASSSUB"); } }
        public static string SMTP_RESET_PTNSUB { get { return Get("SMTP_RESET_PTNSUB"); } }
        public static string SMTP_SEND_PASSSUB { get { return Get("SMTP_SEND_PASSSUB"); } }
        public static string SMTP_SEND_PTNSUB { get { return Get("SMTP_SEND_PTNSUB"); } }
        public static string SMTP_SERVER_IPADDR { get { return Get("SMTP_SERVER_IPADDR"); } }
        public static int SMTP_SERVER_PORT { get { return GetInt("SMTP_SERVER_PORT"); } }
        public static string SMTP_SERVER_USENAME { get { return Get("SMTP_SERVER_USENAME"); } }
        public static string SMTP_SERVER_PASSWORD { get { return Get("SMTP_SERVER_PASSWORD"); } }
        public static string SMTP_SSL_FLAG { get { return Get("SMTP_SSL_FLAG"); } }
        public static string SSO_HOST_IP_ADDRESS { get { return Get("SSO_HOST_IP_ADDRESS"); } }
        public static string TXT_PRINTING_PADDING_FIELD { get { return Get("TXT_PRINTING_PADDING_FIELD"); } }
        public static int TXT_PRINTING_PADDING_LENGTH { get { return GetInt("TXT_PRINTING_PADDING_LENGTH"); } }
        public static string TXT_PWD_PRINTING_FLAG { get { return Get("TXT_PWD_PRINTING_FLAG"); } }
    }

    public static class ConfigManager
    {
        public static string APPLICATIONERROR_TO_MAILADDR { get { return GenericConfigManager.Get("APPLICATIONERROR_TO_MAILADDR"); } }
        public static string IS_PASSWORD_PDF { get { return GenericConfigManager.Get("IS_PASSWORD_PDF"); } }
        public static string MAIL_SERVICE_PWD_SEND_DATETIME { get { return GenericConfigManager.Get("MAIL_SERVICE_PWD_SEND_DATETIME"); } }
        public static string PDF_DIGITALLY_SIGNED { get { return GenericConfigManager.Get("PDF_DIGITALLY_SIGNED"); } }
        public static string PDF_DS_SIGNCONTACT { get { return GenericConfigManager.Get("PDF_DS_SIGNCONTACT"); } }
        public static string PDF_DS_SIGNLOCATION { get { return GenericConfigManager.Get("PDF_DS_SIGNLOCATION"); } }
        public static string PDF_DS_SIGNPAGE { get { return GenericConfigManager.Get("PDF_DS_SIGNPAGE"); } }
        public static string PDF_DS_SIGNREASON { get { return GenericConfigManager.Get("PDF_DS_SIGNREASON"); } }
        public static string PDF_FOOTERIMAGE_XWIDTH { get { return GenericConfigManager.Get("PDF_FOOTERIMAGE_XWIDTH"); } }
        public static string PDF_PASSWORD_PROTECTION { get { return GenericConfigManager.Get("PDF_PASSWORD_PROTECTION"); } }
        public static string PDF_PKCS11_MODULENAME { get { return GenericConfigManager.Get("PDF_PKCS11_MODULENAME"); } }
        public static string PDF_TOKEN_CERTIFICATENAME { get { return GenericConfigManager.Get("PDF_TOKEN_CERTIFICATENAME"); } }
        public static string PDF_TOKEN_PASSWORD { get { return GenericConfigManager.Get("PDF_TOKEN_PASSWORD"); } }
        public static string PTN_LENGTH { get { return GenericConfigManager.Get("PTN_LENGTH"); } }
        public static int PWD_CLIENTID_MASK_LENGTH { get { return GenericConfigManager.GetInt("PWD_CLIENTID_MASK_LENGTH"); } }
        public static string RESET_PASSWORD_LENGTH { get { return GenericConfigManager.Get("RESET_PASSWORD_LENGTH"); } }
        public static string SMS_QUEUE_PATH { get { return GenericConfigManager.Get("SMS_QUEUE_PATH"); } }
        public static string USER_DATA_IN_REDIS_FLAG { get { return GenericConfigManager.Get("USER_DATA_IN_REDIS_FLAG"); } }
        public static string REDIS_SERVER { get { return GenericConfigManager.Get("REDIS_SERVER"); } }
    }

    public static class AdminConfigManager
    {
        public static string PASSWORDMAILER_BASIC_LICENSE_STATUS { get { return GenericConfigManager.Get("PASSWORDMAILER_BASIC_LICENSE_STATUS"); } }
        public static string PASSWORDMAILER_RESETPWD_ON_MAPPED_MANAGER_IP { get { return GenericConfigManager.Get("PASSWORDMAILER_RESETPWD_ON_MAPPED_MANAGER_IP"); } }
        public static string PasswordMailer_PASSWORD_CAPS { get { return GenericConfigManager.Get("PasswordMailer_PASSWORD_CAPS"); } }
        public static string PasswordMailer_PDF_DOCUMENT_FONT { get { return GenericConfigManager.Get("PasswordMailer_PDF_DOCUMENT_FONT"); } }
        public static string PasswordMailer_PDF_FONTS_DIRECTORY { get { return GenericConfigManager.Get("PasswordMailer_PDF_FONTS_DIRECTORY"); } }
        public static string PasswordMailer_PDF_MARGINS_RLTB { get { return GenericConfigManager.Get("PasswordMailer_PDF_MARGINS_RLTB"); } }
        public static string PasswordMailer_SMS_Message_Length { get { return GenericConfigManager.Get("PasswordMailer_SMS_Message_Length"); } }
        public static string WEBADMIN_ODIN_RESPONSE_QUEUE { get { return GenericConfigManager.Get("WEBADMIN_ODIN_RESPONSE_QUEUE"); } }
    }

    public static class ErrorLog
    {
        private static readonly object lockLog = new object();

        /// <summary>Appends a line to ErrorLog_yyyyMMdd.log beside the program.</summary>
        public static void WriteLog(string strPageName, string strMethodName, string strMessage)
        {
            string strLogPath = Path.Combine(GenericMethods.BaseDirectory, "ErrorLog_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            lock (lockLog)
            {
                File.AppendAllText(strLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + strPageName + " | " + strMethodName + " | " + strMessage + Environment.NewLine);
            }
        }

        /// <summary>Logs the whole exception when the stack trace status is ON, else its message.</summary>
        public static void WriteLog(string strPageName, string strMethodName, string strStackTraceStatus, Exception ex)
        {
            WriteLog(strPageName, strMethodName, strStackTraceStatus == "ON" ? ex.ToString() : ex.Message);
        }
    }

    public static class GenericMethods
    {
        internal static string BaseDirectory { get { return Path.GetDirectoryName(typeof(GenericMethods).Assembly.Location); } }

        private static SymmetricAlgorithm PasswordCipher()
        {
            byte[] bKey = Encoding.UTF8.GetBytes(GenericConfigManager.Get("PASSWORD_ENCRYPTION_KEY"));
            Aes aes = Aes.Create();
            aes.Key = SHA256.Create().ComputeHash(bKey);
            aes.IV = MD5.Create().ComputeHash(bKey);
            return aes;
        }

        public static string EncryptPassword(string strPassword)
        {
            if (string.IsNullOrEmpty(strPassword))
                return string.Empty;
            using (SymmetricAlgorithm cipher = PasswordCipher())
            {
                byte[] bPlain = Encoding.UTF8.GetBytes(strPassword);
                return Convert.ToBase64String(cipher.CreateEncryptor().TransformFinalBlock(bPlain, 0, bPlain.Length));
            }
        }

        /// <summary>Gives an empty string for an empty or undecryptable value.</summary>
        public static string DecryptPassword(string strEncrypted)
        {
            try
            {
                using (SymmetricAlgorithm cipher = PasswordCipher())
                {
                    byte[] bCipher = Convert.FromBase64String(strEncrypted);
                    return Encoding.UTF8.GetString(cipher.CreateDecryptor().TransformFinalBlock(bCipher, 0, bCipher.Length));
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string ConvertODINPwdToBase64(byte[] bPassword)
        {
            return Convert.ToBase64String(bPassword);
        }

        /// <summary>Decrypts a manager password (TripleDES, ECB, PKCS7, key ODIN_TDES_KEY); throws when it isn't one.</summary>
        public static string DecryptPasswordFromTDES(string strBase64Password)
        {
            using (TripleDES tdes = TripleDES.Create())
            {
                byte[] bKey = new byte[24];
                byte[] bSetting = Encoding.ASCII.GetBytes(GenericConfigManager.Get("ODIN_TDES_KEY"));
                Array.Copy(bSetting, bKey, Math.Min(bSetting.Length, bKey.Length));
                tdes.Key = bKey;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;
                byte[] bCipher = Convert.FromBase64String(strBase64Password);
                return Encoding.ASCII.GetString(tdes.CreateDecryptor().TransformFinalBlock(bCipher, 0, bCipher.Length));
            }
        }

        /// <summary>Gives the text of a GZip-compressed value (e-mail address, mobile number).</summary>
        public static string UnCompress(byte[] bCompressed)
        {
            return Encoding.UTF8.GetString(new ClsXceedZip().UnCompressDataForMailerService(bCompressed));
        }

        /// <summary>The PDF is opened with the user's PAN, or the login id when the PAN is empty.</summary>
        public static string GetPdfPassword(DataRow drServiceReq)
        {
            string strPAN = Convert.ToString(drServiceReq["sPAN"]);
            return strPAN != string.Empty ? strPAN : Convert.ToString(drServiceReq["sLoginUserId"]);
        }

        /// <summary>Looks the manager up by IP: its version, and the IP mapped for it (the same IP when none).</summary>
        public static string GetManagerVersionNoByIP(string strManagerIP, ref string strMappedManagerIP)
        {
            strMappedManagerIP = strManagerIP;
            DataSet dsSettings = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true).ExecuteDataSet("stp_GetOdinManagerSettings", strManagerIP);
            if (dsSettings.Tables.Count == 0 || dsSettings.Tables[0].Rows.Count == 0)
                return string.Empty;
            DataRow drSettings = dsSettings.Tables[0].Rows[0];
            if (Convert.ToString(drSettings["sMappedManagerIP"]) != string.Empty)
                strMappedManagerIP = Convert.ToString(drSettings["sMappedManagerIP"]);
            return Convert.ToString(drSettings["sManagerVersion"]);
        }

        public static void SendMailToUser(string strFrom, string strTo, string strSubject, StringBuilder sbBody, string strHost)
        {
            using (SmtpClient smtpClient = new SmtpClient(strHost != string.Empty ? strHost : GenericConfigManager.SMTP_SERVER_IPADDR, GenericConfigManager.SMTP_SERVER_PORT))
            {
                smtpClient.EnableSsl = GenericConfigManager.SMTP_SSL_FLAG.ToLower() != "false";
                smtpClient.Send(new MailMessage(strFrom, strTo, strSubject, sbBody.ToString()));
            }
        }

        public static bool WritePasswordToOdinManager(string strUserId, string strODINGroupId, string strPassword, string strManagerIP, string strTransactionId, int iOperationId, int iMsgCode, bool bUnlockAccount, string strManagerVersion)
        {
            return WriteRequestToOdinManager(strUserId, strODINGroupId, strPassword, strManagerIP, strTransactionId, iOperationId, iMsgCode, (byte)(bUnlockAccount ? 1 : 0), strManagerVersion);
        }

        public static bool WriteLockUserReqToOdinManager(string strUserId, string strODINGroupId, string strPassword, string strManagerIP, string strTransactionId, int iOperationId, int iMsgCode, bool bLockAccount, string strManagerVersion)
        {
            return WriteRequestToOdinManager(strUserId, strODINGroupId, strPassword, strManagerIP, strTransactionId, iOperationId, iMsgCode, (byte)(bLockAccount ? 2 : 0), strManagerVersion);
        }

        private static bool WriteRequestToOdinManager(string strUserId, string strODINGroupId, string strPassword, string strManagerIP, string strTransactionId, int iOperationId, int iMsgCode, byte bAccountAction, string strManagerVersion)
        {
            try
            {
                byte[] bRequest = new byte[131];
                BitConverter.GetBytes((short)iMsgCode).CopyTo(bRequest, 7);
                BitConverter.GetBytes((short)iOperationId).CopyTo(bRequest, 9);
                bRequest[11] = bAccountAction;
                PutAscii(bRequest, 26, 16, strUserId);
                PutAscii(bRequest, 42, 16, strODINGroupId);
                PutAscii(bRequest, 58, 25, iOperationId + "|" + strTransactionId);
                PutAscii(bRequest, 83, 32, strPassword);
                PutAscii(bRequest, 115, 16, strManagerVersion);
                new MSMQHandler.QueueWriter(strManagerIP + "\\" + GenericConfigManager.Get("ODIN_REQUEST_QUEUE_NAME"), MSMQHandler.QueueWriter.MessageFormat.ActiveX, "OdinRequest", 0).WriteQueue(bRequest);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("GenericMethods", "WriteRequestToOdinManager", ex.ToString());
                return false;
            }
        }

        private static void PutAscii(byte[] bTarget, int iOffset, int iSize, string strValue)
        {
            byte[] bValue = Encoding.ASCII.GetBytes(strValue ?? string.Empty);
            Array.Copy(bValue, 0, bTarget, iOffset, Math.Min(bValue.Length, iSize));
        }
    }

    public static class MSMQHandler
    {
        /// <summary>Writes raw records to a message queue (System.Messaging).</summary>
        public class QueueWriter
        {
            public enum MessageFormat
            {
                ActiveX,
                Binary
            }

            private readonly string strQueuePath;
            private readonly string strLabel;
            private readonly int iPriority;

            public QueueWriter(string strQueuePath, MessageFormat format, string strLabel, int iPriority)
            {
                this.strQueuePath = strQueuePath;
                this.strLabel = strLabel;
                this.iPriority = iPriority;
            }

            /// <summary>The record goes into the body as it is: Mono has no ActiveX formatter.</summary>
            public void WriteQueue(byte[] bRecord)
            {
                using (MessageQueue queue = new MessageQueue(strQueuePath))
                {
                    Message message = new Message();
                    message.BodyStream = new MemoryStream(bRecord);
                    message.Label = strLabel;
                    message.Priority = (MessagePriority)iPriority;
                    queue.Send(message);
                }
            }
        }
    }

    /// <summary>Printer stand-in: the default printer is a setting and printing writes the text into the spool folder.</summary>
    public static class RawPrinterHelper
    {
        public static string GetDefaultPrinterName()
        {
            return GenericConfigManager.Get("DEFAULT_PRINTER_NAME");
        }

        public static bool SendStringToPrinter(string strPrinterName, string strText)
        {
            string strSpool = Path.Combine(GenericMethods.BaseDirectory, GenericConfigManager.Get("PRINT_SPOOL_FOLDER"), strPrinterName);
            Directory.CreateDirectory(strSpool);
            File.WriteAllText(Path.Combine(strSpool, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N") + ".txt"), strText);
            return true;
        }
    }

    public class ClsXceedZip
    {
        public byte[] UnCompressDataForMailerService(byte[] bCompressed)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(bCompressed), CompressionMode.Decompress))
            using (MemoryStream plain = new MemoryStream())
            {
                zip.CopyTo(plain);
                return plain.ToArray();
            }
        }
    }
}
