// Stand-in for the FT.UserBL user library and the iNetNetAUTH sign-in (SSO) client, which
// can't be had here. User carries the fields the service sets and reads; SSO is a plain
// sign-in stand-in that accepts every request; Redis speaks RESP to the configured server.
using System;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Text;
using FT.GenericBL;
using iNetNetAUTH;

namespace FT.UserBL
{
    public class UserInfo
    {
        public string WEBADMINConString { get { return GenericConfigManager.WEBADMIN_CONN_STRING; } }
    }

    public class User
    {
        public User()
        {
            UserInfo = new UserInfo();
        }

        public UserInfo UserInfo { get; private set; }
        public string UserId { get; set; }
        public string GroupId { get; set; }
        public string ODINGroupId { get; set; }
        public string Password { get; set; }
        public string PTN { get; set; }
        public string PdfPwd { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string PINCode { get; set; }
        public string PANNo { get; set; }
        public byte[] EMailId { get; set; }
        public byte[] MobileNo { get; set; }
        public string EnteredBy { get; set; }
        public bool OdinUser { get; set; }
        public string ManagerIP { get; set; }
        public string ManagerVersion { get; set; }
        public string OdinSentStatus { get; set; }
        public DataRow DataRowForPM { get; set; }
        public string PasswordPolicies { get; set; }
        public string UserPassword { get; set; }
        public string UserPasswordExpiryDt { get; set; }
        public string ReUsePassword { get; set; }
        public string ReUsePasswordExpiryDt { get; set; }
        public string PasswordDays { get; set; }
        public string BeforeResetDays { get; set; }
        public string AfterResetDays { get; set; }
        public string AlphaPosition { get; set; }
        public string ExpiryDt { get; set; }
        public string InvalidAttempts { get; set; }
        public string PWDChanged { get; set; }
        public string IsTempPWD { get; set; }
    }

    public static class SSO
    {
        public enum UserStatus
        {
            Active = 1,
            Locked = 2
        }

        public static SSOResponse ResetPTN(string strUserId, string strAppId, string strHostIP, int iRequestType)
        {
            return new SSOResponse(true, "PTN request accepted");
        }

        public static SSOResponse ResetPassword(string strAppId, string strInstanceId, string strUserId, string strPassword, string strHostIP, bool bTempPassword)
        {
            return new SSOResponse(true, "Password reset accepted");
        }

        public static SSOResponse ChangeUserStatus(string strFirst, string strSecond, string strThird, int iStatus, string strHostIP)
        {
            return new SSOResponse(true, "User status changed");
        }

        public static void UpdatetSSOToken(string strLoginUserId, string strGroupTransactionId, string strControlNumber, string strSSOToken, bool bStatus)
        {
            ErrorLog.WriteLog("SSO", "UpdatetSSOToken", "User " + strLoginUserId + " (" + strGroupTransactionId + ") control number " + strControlNumber + " token " + strSSOToken + " status " + bStatus);
        }
    }
}

namespace FT.UserBL.Redis
{
    public static class CommonMethod
    {
        /// <summary>Stores the encrypted PTN in the user's hash on the REDIS_SERVER (host:port).</summary>
        public static void UpdatePTNInRedis(string strUserId, string strPTN)
        {
            string[] server = ConfigManager.REDIS_SERVER.Split(':');
            using (TcpClient client = new TcpClient(server[0], server.Length > 1 ? int.Parse(server[1]) : 6379))
            {
                NetworkStream stream = client.GetStream();
                StringBuilder command = new StringBuilder("*4\r\n");
                foreach (string part in new[] { "HSET", "User:" + strUserId, "PTN", strPTN })
                {
                    command.Append("$" + Encoding.UTF8.GetByteCount(part) + "\r\n" + part + "\r\n");
                }
                byte[] request = Encoding.UTF8.GetBytes(command.ToString());
                stream.Write(request, 0, request.Length);
                string reply = new StreamReader(stream).ReadLine();
                if (reply == null || reply.StartsWith("-"))
                {
                    throw new IOException("Redis refused the PTN update: " + reply);
                }
            }
        }
    }
}

namespace iNetNetAUTH
{
    public class SSOUser
    {
        public SSOUser(string strUserId, string strGroupId, DataSet dsUser)
        {
            SSOEnabled = true;
            APPId = strGroupId;
            InstanceId = "1";
        }

        public bool SSOEnabled { get; private set; }
        public string APPId { get; private set; }
        public string InstanceId { get; private set; }
    }

    public class SSOResponse
    {
        public SSOResponse(bool bStatus, string strMessage)
        {
            ResponseStatus = bStatus;
            ResponseMessage = strMessage;
        }

        public bool ResponseStatus { get; private set; }
        public string ResponseMessage { get; private set; }
    }
}
