/*
 * Integer code sets shared across the service. The explicit values matter because they travel as
 * plain numbers. CreateUser writes OdinMsgCode.UPDUSRPASSWD_REQ into the manager request and
 * passes the mode statuses to SetSendModeStatus.
 */
namespace PwdMailerService
{
    // Status values are the ones stored by db/WebAdmin.sql.
    public enum OperationId
    {
        ResetPassword = 1,
        ExpirePassword = 2,
        SendPassword = 3,
        UnlockUser = 4,
        CreateUser = 5,
        SendODINpwd = 6,
        SendPTN = 7,
        OTPPTN = 8,
        SendSMSOnly = 9,
        ManualOTP = 10,
        ManualEmailandSMSOTP = 11,
        LockUser = 12,
        SendPasswordThroughSMS = 22
    }

    public enum Operation_Type
    {
        Reset_Password = 1,
        Unlock_User = 2,
        Unlock_Resume_Session = 3
    }

    public enum Print_Mode_Status
    {
        NotAvailable = -1,
        NotRequired = 0,
        Success = 1,
        Failed = 2
    }

    public enum Mail_Sms_Mode_Status
    {
        NotRequired = 0,
        Success = 1,
        Failed = 2,
        /// <summary>
        /// Retry is 4, not 3. CreateUser passes it as the third status when the manager request
        /// can't be queued.
        /// </summary>
        Retry = 4
    }

    public enum Password_Modes
    {
        File = 0,
        RetryFile = 4
    }

    public enum Print_Mode
    {
        File = 0
    }

    public enum OdinStatus
    {
        ForFailures = -2
    }

    public enum OdinMsgCode
    {
        /// <summary>
        /// Each response code is its request code plus one. The value is written as an Int16, so it
        /// must stay at or below 32767.
        /// </summary>
        UPDUSRPASSWD_REQ = 26002,
        UPDUSRPASSWD_RESP = 26003,
        UPNCSSOTOKEN_REQ = 26004,
        UPNCSSOTOKEN_RESP = 26005
    }

    public enum OdinSentStatus
    {
        NotSent = 0,
        Sent = 1,
        RecToken = 2
    }

    public enum ODIN_Sent_Status
    {
        NotDownloaded = 0
    }

    public enum SendStatus
    {
        Error = -3,
        Ready = 2
    }

    public enum TransactionStatus
    {
        RequestSent = 3,
        PasswordSent = 4
    }
}
