/*
 * Issues a new random password for a create-user request and routes it one of two ways. For a
 * manager user, the plaintext password is queued to the manager and the method returns true, so
 * the caller waits for the manager's reply. If that write fails, the request's statuses are set to
 * retry instead. For other users, the encrypted password is stored through
 * stp_WAResetPwdAndUpdateStatusForPM, and NotifyResetUserPwd sends it when the procedure reports
 * success. objUser must already hold this request's user, and any exception is logged and leaves
 * the result false.
 */
using System;
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace PwdMailerService
{
    public partial class ServiceMethods
    {
        /// <summary>
        /// Create user: issues a new random password. A user with a manager gets it through the
        /// manager, whose reply finishes the request; other users get it stored and notified here.
        /// </summary>
        /// <returns>True when the request waits for the manager's reply</returns>
        public bool CreateUser(string strTransactionId, string strUserId, string strPrintMode, string strSmsMode, string strEmailMode, int iOperationId, bool bImmediatePrint)
        {
            bool bODINSent = false;
            try
            {
                string pwd = string.Empty;
                if (AdminConfigManager.PasswordMailer_PASSWORD_CAPS == "ON")
                    pwd = GenerateRandomPassword().ToUpper();
                else pwd = GenerateRandomPassword().ToLower();
                // The plaintext stays on objUser for the manager request and the notification.
                // From here on, pwd holds only the encrypted copy that goes to the database.
                objUser.Password = pwd;
                pwd = GenericMethods.EncryptPassword(pwd);

                if (objUser.OdinUser == true)
                {
                    // The false argument is the unlock flag, so the request carries no account
                    // action, only the new password under UPDUSRPASSWD_REQ.
                    if (GenericMethods.WritePasswordToOdinManager(objUser.UserId, objUser.ODINGroupId, objUser.Password, objUser.ManagerIP, strTransactionId, iOperationId, (int)OdinMsgCode.UPDUSRPASSWD_REQ, false, objUser.ManagerVersion))
                    {
                        bODINSent = true;
                    }
                    else
                    {
                        SetSendModeStatus(strTransactionId, "Failed to reset password in Odin Manager. Performing retry operation.", (int)Print_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.NotRequired, (int)Mail_Sms_Mode_Status.Retry);
                        logwriter.WriteLog("MailerService", "MailerService", "CreateUser", "Retry operation will be performed.", EventType.Information);
                    }
                }
                else
                {
                    // An empty mode string counts as 0. A non-numeric one throws FormatException
                    // into the catch, so nothing is stored or sent.
                    int iPrintMode = strPrintMode != string.Empty ? Convert.ToInt32(strPrintMode) : 0;
                    int iSmsMode = strSmsMode != string.Empty ? Convert.ToInt32(strSmsMode) : 0;
                    int iEmailMode = strEmailMode != string.Empty ? Convert.ToInt32(strEmailMode) : 0;
                    Database db = DatabaseFactory.CreateDatabase(objUser.UserInfo.WEBADMINConString, true);
                    // The last argument is the sum of the three modes, e.g. print 1, SMS 0 and
                    // e-mail 1 give 2. The 0 and the empty string fill the sixth and seventh
                    // parameters.
                    if ((bool)db.ExecuteScalar("stp_WAResetPwdAndUpdateStatusForPM", new object[] { objUser.UserId, objUser.GroupId, pwd, objUser.EnteredBy, System.Convert.ToInt32(strTransactionId), 0, string.Empty, iPrintMode + iSmsMode + iEmailMode }))
                    {
                        // The modes are passed on as their parsed numbers, so an empty mode
                        // arrives here as "0".
                        NotifyResetUserPwd(strTransactionId, strUserId, iPrintMode.ToString(), iSmsMode.ToString(), iEmailMode.ToString(), iOperationId, bImmediatePrint);
                    }
                }
            }
            catch (Exception exc)
            {
                logwriter.WriteLog("MailerService", "ServiceMethods", "CreateUser", exc.Message, EventType.Error);
            }
            // True only when the manager request was queued; every other path returns false.
            return bODINSent;
        }
    }
}
