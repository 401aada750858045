-- WebAdmin database for the password mailer service (MariaDB stand-in for the SQL Server DB).
-- Run as root over the socket: mariadb < db/WebAdmin.sql   (drops and rebuilds everything).
-- Request status (nStatus): 0 Pending, 1 InProgress, 2 Ready (retry), 3 RequestSent, 4 PasswordSent.
-- Operations (nOperationId): 1 ResetPassword, 2 ExpirePassword, 3 SendPassword, 4 UnlockUser,
-- 5 CreateUser, 6 SendODINpwd, 7 SendPTN, 8 OTPPTN, 9 SendSMSOnly, 10 ManualOTP,
-- 11 ManualEmailandSMSOTP, 12 LockUser, 22 SendPasswordThroughSMS.
-- Modes (PrintMode, SmsMode, EmailMode): -1 not available, 0 file/send, 4 retry (e-mail).
-- Channel statuses (nPrintStatus, nSmsStatus, nEmailStatus): 0 not required, 1 success, 2 failed, 4 retry,
-- -1 not available, -2 manager failure.

DROP DATABASE IF EXISTS WebAdmin;
CREATE DATABASE WebAdmin;
USE WebAdmin;

CREATE USER IF NOT EXISTS 'webadmin'@'localhost' IDENTIFIED BY 'webadmin';
CREATE USER IF NOT EXISTS 'webadmin'@'127.0.0.1' IDENTIFIED BY 'webadmin';
GRANT ALL ON WebAdmin.* TO 'webadmin'@'localhost';
GRANT ALL ON WebAdmin.* TO 'webadmin'@'127.0.0.1';

CREATE TABLE tbl_WAConfigParams (
    sParamName VARCHAR(100) NOT NULL PRIMARY KEY,
    sParamValue VARCHAR(1000) NOT NULL DEFAULT ''
);

INSERT INTO tbl_WAConfigParams (sParamName, sParamValue) VALUES
('EXCEPTION_STACKTRACE_STATUS', 'ON'),
('IS_SSO_ENABLED', 'false'),
('IS_SSO_UPDATE_FROM_WEBADMIN', 'false'),
('MAIL_SERVICE_INTERVAL_TIMER', '2000'),
('MAIL_SERVICE_START_TIMER', '1000'),
('MANAGER_VERSION_10XPLUS_SSO_LIST', ''),
('SMTP_DELIVERY_IIS_STATUS', 'N'),
('SMTP_RESETPASSMAIL_FROM', 'mailer@localhost'),
('SMTP_RESET_PASSSUB', 'Your new password'),
('SMTP_RESET_PTNSUB', 'Your new PTN'),
('SMTP_SEND_PASSSUB', 'Your password'),
('SMTP_SEND_PTNSUB', 'Your PTN'),
('SMTP_SERVER_IPADDR', '127.0.0.1'),
('SMTP_SERVER_PORT', '2525'),
('SMTP_SERVER_USENAME', ''),
('SMTP_SERVER_PASSWORD', ''),
('SMTP_SSL_FLAG', 'false'),
('SSO_HOST_IP_ADDRESS', '127.0.0.1'),
('TXT_PRINTING_PADDING_FIELD', ''),
('TXT_PRINTING_PADDING_LENGTH', '0'),
('TXT_PWD_PRINTING_FLAG', 'ON'),
('APPLICATIONERROR_TO_MAILADDR', 'admin@localhost'),
('IS_PASSWORD_PDF', 'OFF'),
('MAIL_SERVICE_PWD_SEND_DATETIME', 'dd-MMM-yyyy HH:mm:ss'),
('PDF_DIGITALLY_SIGNED', 'OFF'),
('PDF_PASSWORD_PROTECTION', 'ON'),
('PDF_DS_SIGNCONTACT', ''),
('PDF_DS_SIGNLOCATION', ''),
('PDF_DS_SIGNPAGE', 'L'),
('PDF_DS_SIGNREASON', ''),
('PDF_FOOTERIMAGE_XWIDTH', '0'),
('PDF_PKCS11_MODULENAME', ''),
('PDF_TOKEN_CERTIFICATENAME', ''),
('PDF_TOKEN_PASSWORD', ''),
('PTN_LENGTH', '6'),
('PWD_CLIENTID_MASK_LENGTH', '3'),
('RESET_PASSWORD_LENGTH', '8'),
('SMS_QUEUE_PATH', '127.0.0.1\\private$\\smsqueue'),
('USER_DATA_IN_REDIS_FLAG', 'OFF'),
('REDIS_SERVER', '127.0.0.1:6379'),
('ODIN_REQUEST_QUEUE_NAME', 'private$\\odinrequest'),
('PRINT_SPOOL_FOLDER', 'spool'),
('DEFAULT_PRINTER_NAME', 'SpoolPrinter'),
('PASSWORD_ENCRYPTION_KEY', 'WebAdminKey'),
('ODIN_TDES_KEY', 'OdinManagerTDESKey24Bytes!'),
('PASSWORDMAILER_BASIC_LICENSE_STATUS', 'ON'),
('PASSWORDMAILER_RESETPWD_ON_MAPPED_MANAGER_IP', 'OFF'),
('PasswordMailer_PASSWORD_CAPS', 'OFF'),
('PasswordMailer_PDF_DOCUMENT_FONT', 'Arial'),
('PasswordMailer_PDF_FONTS_DIRECTORY', 'Fonts'),
('PasswordMailer_PDF_MARGINS_RLTB', '36|36|36|36'),
('PasswordMailer_SMS_Message_Length', '160'),
('WEBADMIN_ODIN_RESPONSE_QUEUE', '127.0.0.1\\private$\\odinresponse');

-- sEmail and sMobileNo hold GZip-compressed bytes; sPassword and sPTN the encrypted text.
CREATE TABLE tbl_WAUser (
    nWAUserId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    sLoginUserId VARCHAR(50) NOT NULL,
    sLoginGroupId VARCHAR(50) NOT NULL,
    sODINGroupId VARCHAR(50) NULL,
    sFName VARCHAR(100) NULL,
    sLName VARCHAR(100) NULL,
    sAddress1 VARCHAR(200) NULL,
    sAddress2 VARCHAR(200) NULL,
    sCityDesc VARCHAR(100) NULL,
    sPIN VARCHAR(20) NULL,
    sPAN VARCHAR(20) NULL,
    sEmail VARBINARY(1000) NULL,
    sMobileNo VARBINARY(1000) NULL,
    bODINUser BOOLEAN NOT NULL DEFAULT FALSE,
    sManagerIP VARCHAR(50) NULL,
    sPassword VARCHAR(500) NULL,
    sPTN VARCHAR(500) NULL,
    bLocked BOOLEAN NOT NULL DEFAULT FALSE,
    nInvalidAttempts INT NOT NULL DEFAULT 0,
    dtPwdChanged DATETIME NULL,
    sModifiedBy VARCHAR(50) NULL,
    -- password-policy columns read by ProcessWebRequest
    sPasswordPolicies VARCHAR(500) NULL,
    sUserPassword VARCHAR(500) NULL,
    dtUserPasswordExpiryDt DATETIME NULL,
    sReUsePassword VARCHAR(500) NULL,
    dtReUsePasswordExpiryDt DATETIME NULL,
    sPasswordDays VARCHAR(20) NULL,
    sBeforeResetDays VARCHAR(20) NULL,
    sAfterResetDays VARCHAR(20) NULL,
    sAlphaPosition VARCHAR(20) NULL,
    dtExpiryDt DATETIME NULL,
    sInvalidAttempts VARCHAR(20) NULL,
    sPWDChanged VARCHAR(20) NULL,
    sIsTempPWD VARCHAR(20) NULL,
    UNIQUE KEY uq_WAUser_Login (sLoginUserId, sLoginGroupId)
);

-- nEnteredStatus is nStatus as it was when a fetch marked the row InProgress; sBatchId marks
-- the rows of one fetch.
CREATE TABLE tbl_WAServiceRequest (
    nTransactionId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nWAUserId INT NOT NULL,
    nOperationId INT NOT NULL,
    nStatus INT NOT NULL DEFAULT 0,
    nEnteredStatus INT NOT NULL DEFAULT 0,
    PrintMode INT NOT NULL DEFAULT -1,
    SmsMode INT NOT NULL DEFAULT -1,
    EmailMode INT NOT NULL DEFAULT -1,
    nPrintStatus INT NOT NULL DEFAULT 0,
    nSmsStatus INT NOT NULL DEFAULT 0,
    nEmailStatus INT NOT NULL DEFAULT 0,
    sMessage VARCHAR(1000) NULL,
    sErrorMessage VARCHAR(1000) NULL,
    bImmediatePrint BOOLEAN NOT NULL DEFAULT FALSE,
    sClientLogId VARCHAR(100) NULL,
    sSourceApp VARCHAR(100) NULL,
    sEnteredBy VARCHAR(50) NULL,
    dtCreationDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    dtUpdated DATETIME NULL,
    nOdinSentStatus INT NOT NULL DEFAULT 0,
    nUnsolicitedSentStatus INT NOT NULL DEFAULT 0,
    nRetryFlag INT NOT NULL DEFAULT 0,
    sPassword VARCHAR(500) NULL,
    sMailerServiceIP VARCHAR(50) NULL,
    sBatchId VARCHAR(36) NULL,
    KEY ix_WAServiceRequest_Status (nStatus),
    CONSTRAINT fk_WAServiceRequest_User FOREIGN KEY (nWAUserId) REFERENCES tbl_WAUser (nWAUserId)
);

-- Passwords handed over for the print server (ServiceMode=PRINT); statuses as the request's.
CREATE TABLE tbl_WAPrintRequest (
    nPrintId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nTransactionId INT NOT NULL,
    sPassword VARCHAR(500) NULL,
    nStatus INT NOT NULL DEFAULT 0,
    nPrintStatus INT NOT NULL DEFAULT 0,
    nSmsStatus INT NOT NULL DEFAULT 0,
    nEmailStatus INT NOT NULL DEFAULT 0,
    sMessage VARCHAR(1000) NULL,
    nRetryFlag INT NOT NULL DEFAULT 0,
    dtCreationDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    dtUpdated DATETIME NULL,
    sBatchId VARCHAR(36) NULL,
    KEY ix_WAPrintRequest_Status (nStatus)
);

CREATE TABLE tbl_WAMigratedODINPassword (
    nId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nWAUserId INT NOT NULL,
    sODINPassword VARBINARY(1000) NULL,
    nTransactionId INT NULL,
    KEY ix_WAMigratedODINPassword_User (nWAUserId)
);

-- nStatus: 1 running, 2 stopped.
CREATE TABLE tbl_WAMailerService (
    sMailerServiceIP VARCHAR(50) NOT NULL PRIMARY KEY,
    nStatus INT NOT NULL,
    dtUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- sDBPassword is stored encrypted (the service decrypts it).
CREATE TABLE tbl_WAOdinManagerSettings (
    sManagerIP VARCHAR(50) NOT NULL PRIMARY KEY,
    sDBIP VARCHAR(50) NULL,
    sDBName VARCHAR(100) NULL,
    sDBLoginId VARCHAR(100) NULL,
    sDBPassword VARCHAR(500) NULL,
    sManagerVersion VARCHAR(50) NULL,
    sMappedManagerIP VARCHAR(50) NULL
);

-- The request row as the service reads it. sPassword is the user's encrypted password, except
-- for rows fetched in Ready status (a retry), which carry the password stored on the request.
CREATE VIEW vw_WAServiceRequest AS
SELECT r.nTransactionId, r.nWAUserId, r.nOperationId, r.nStatus, r.nEnteredStatus,
       r.PrintMode, r.SmsMode, r.EmailMode, r.nPrintStatus, r.nSmsStatus, r.nEmailStatus,
       r.bImmediatePrint, r.sClientLogId, r.sSourceApp, r.sEnteredBy, r.dtCreationDate,
       r.nOdinSentStatus, r.nRetryFlag, r.sBatchId,
       u.sLoginUserId, u.sLoginGroupId, u.sODINGroupId, u.sFName, u.sLName,
       u.sAddress1, u.sAddress2, u.sCityDesc, u.sPIN, u.sPAN, u.sEmail, u.sMobileNo,
       u.bODINUser, u.sManagerIP,
       CASE WHEN r.nEnteredStatus = 2 AND r.sPassword <> '' THEN r.sPassword ELSE u.sPassword END AS sPassword,
       u.sPTN,
       u.sPasswordPolicies, u.sUserPassword, u.dtUserPasswordExpiryDt, u.sReUsePassword,
       u.dtReUsePasswordExpiryDt, u.sPasswordDays, u.sBeforeResetDays, u.sAfterResetDays,
       u.sAlphaPosition, u.dtExpiryDt, u.sInvalidAttempts, u.sPWDChanged, u.sIsTempPWD
FROM tbl_WAServiceRequest r
JOIN tbl_WAUser u ON u.nWAUserId = r.nWAUserId;

DELIMITER //

CREATE PROCEDURE stp_WAGetConfigParams()
BEGIN
    SELECT sParamName, sParamValue FROM tbl_WAConfigParams;
END //

-- Mailer service registration (one running copy per IP).
CREATE PROCEDURE stp_WAGetRunningMailerService()
BEGIN
    SELECT sMailerServiceIP FROM tbl_WAMailerService WHERE nStatus = 1;
END //

-- p_Action: 1 Start (status running), 2 Stop (status stopped).
CREATE PROCEDURE stp_WAAddServiceInDB(IN p_MailerServiceIP VARCHAR(50), IN p_Action INT)
BEGIN
    INSERT INTO tbl_WAMailerService (sMailerServiceIP, nStatus, dtUpdated)
    VALUES (p_MailerServiceIP, p_Action, NOW())
    ON DUPLICATE KEY UPDATE nStatus = p_Action, dtUpdated = NOW();
END //

CREATE PROCEDURE stp_GetOdinManagerSettings(IN p_ManagerIP VARCHAR(50))
BEGIN
    SELECT sManagerIP, sDBIP, sDBName, sDBLoginId, sDBPassword, sManagerVersion, sMappedManagerIP
    FROM tbl_WAOdinManagerSettings WHERE sManagerIP = p_ManagerIP;
END //

-- Marks Pending and Ready rows InProgress and returns them: (1) all but SendODINpwd,
-- (2) the SendODINpwd rows, (3) the distinct manager IPs of (2).
CREATE PROCEDURE stp_WAGetPendingServiceReq(IN p_MailerServiceIP VARCHAR(50))
BEGIN
    DECLARE batch VARCHAR(36) DEFAULT UUID();
    UPDATE tbl_WAServiceRequest
    SET nEnteredStatus = nStatus, nStatus = 1, sBatchId = batch,
        sMailerServiceIP = p_MailerServiceIP, dtUpdated = NOW()
    WHERE nStatus IN (0, 2);
    SELECT * FROM vw_WAServiceRequest WHERE sBatchId = batch AND nOperationId <> 6;
    SELECT * FROM vw_WAServiceRequest WHERE sBatchId = batch AND nOperationId = 6;
    SELECT DISTINCT sManagerIP FROM vw_WAServiceRequest WHERE sBatchId = batch AND nOperationId = 6;
END //

-- Manager requests that were never sent: RequestSent rows of manager (ODIN) users whose
-- sign-in token came back (nOdinSentStatus 2, RecToken) and was not yet sent on to the manager.
-- They are marked InProgress and returned.
CREATE PROCEDURE stp_WAGetUnsentPendingServiceReq()
BEGIN
    DECLARE batch VARCHAR(36) DEFAULT UUID();
    UPDATE tbl_WAServiceRequest r JOIN tbl_WAUser u ON u.nWAUserId = r.nWAUserId
    SET r.nEnteredStatus = r.nStatus, r.nStatus = 1, r.sBatchId = batch, r.dtUpdated = NOW()
    WHERE r.nStatus = 3 AND r.nOdinSentStatus = 2 AND r.nUnsolicitedSentStatus = 0 AND u.bODINUser = TRUE;
    SELECT * FROM vw_WAServiceRequest WHERE sBatchId = batch;
END //

-- Puts rows left InProgress back to the status they were fetched in.
CREATE PROCEDURE stp_WAUpdateWIPStatusforPM()
BEGIN
    UPDATE tbl_WAServiceRequest SET nStatus = nEnteredStatus, dtUpdated = NOW() WHERE nStatus = 1;
END //

CREATE PROCEDURE stp_WAGetPendingServiceReqDetailsById(IN p_TransactionId VARCHAR(20))
BEGIN
    SELECT * FROM vw_WAServiceRequest WHERE nTransactionId = p_TransactionId;
END //

-- A status of 0 (not required) leaves the stored value as it is.
CREATE PROCEDURE stp_WAUpdateSendModeStatusForPM(IN p_TransactionId INT, IN p_PrintStatus INT,
    IN p_SmsStatus INT, IN p_EmailStatus INT, IN p_Message VARCHAR(1000))
BEGIN
    UPDATE tbl_WAServiceRequest
    SET nPrintStatus = IF(p_PrintStatus <> 0, p_PrintStatus, nPrintStatus),
        nSmsStatus = IF(p_SmsStatus <> 0, p_SmsStatus, nSmsStatus),
        nEmailStatus = IF(p_EmailStatus <> 0, p_EmailStatus, nEmailStatus),
        sMessage = p_Message, dtUpdated = NOW()
    WHERE nTransactionId = p_TransactionId;
END //

CREATE PROCEDURE stp_WAUpdateSendModeStatusForError(IN p_TransactionId INT, IN p_ErrorMessage VARCHAR(1000))
BEGIN
    UPDATE tbl_WAServiceRequest SET sErrorMessage = p_ErrorMessage, dtUpdated = NOW()
    WHERE nTransactionId = p_TransactionId;
END //

-- p_Log is the final status (3 RequestSent, 4 PasswordSent). A row whose e-mail is to be
-- retried (nEmailStatus 4) within the retry window (p_RetryFlag 1) goes to Ready instead, with
-- EmailMode 4 (retry) so the retry path resends the mail.
CREATE PROCEDURE stp_WAUpdateTransactionStatus(IN p_TransactionId VARCHAR(20), IN p_Log INT,
    IN p_RetryFlag INT, IN p_Password VARCHAR(500))
BEGIN
    UPDATE tbl_WAServiceRequest
    SET nRetryFlag = p_RetryFlag,
        sPassword = IF(IFNULL(p_Password, '') <> '', p_Password, sPassword),
        nStatus = IF(p_RetryFlag = 1 AND nEmailStatus = 4, 2, p_Log),
        dtUpdated = NOW()
    WHERE nTransactionId = p_TransactionId;
END //

-- Returns TRUE when the user exists. p_Flag, p_Message, p_ResetPasswordFlag (sum of the modes)
-- and p_SSO (2 from the sign-in path, else NULL) are accepted as the callers pass them.
CREATE PROCEDURE stp_WAResetPwdAndUpdateStatusForPM(IN p_UserId VARCHAR(50), IN p_GroupId VARCHAR(50),
    IN p_Password VARCHAR(500), IN p_EnteredBy VARCHAR(50), IN p_TransactionId INT, IN p_Flag INT,
    IN p_Message VARCHAR(1000), IN p_ResetPasswordFlag INT, IN p_SSO INT)
BEGIN
    DECLARE ok BOOLEAN DEFAULT FALSE;
    SET ok = EXISTS (SELECT 1 FROM tbl_WAUser WHERE sLoginUserId = p_UserId AND sLoginGroupId = p_GroupId);
    IF ok THEN
        UPDATE tbl_WAUser
        SET sPassword = p_Password, bLocked = FALSE, nInvalidAttempts = 0,
            dtPwdChanged = NOW(), sModifiedBy = p_EnteredBy
        WHERE sLoginUserId = p_UserId AND sLoginGroupId = p_GroupId;
        UPDATE tbl_WAServiceRequest SET sPassword = p_Password, dtUpdated = NOW()
        WHERE nTransactionId = p_TransactionId;
    END IF;
    SELECT ok;
END //

CREATE PROCEDURE stp_WAResetPassword(IN p_UserId VARCHAR(50), IN p_GroupId VARCHAR(50),
    IN p_Password VARCHAR(500), IN p_EnteredBy VARCHAR(50))
BEGIN
    UPDATE tbl_WAUser
    SET sPassword = p_Password, dtPwdChanged = NOW(), sModifiedBy = p_EnteredBy
    WHERE sLoginUserId = p_UserId AND sLoginGroupId = p_GroupId;
END //

-- Returns TRUE when the user exists.
CREATE PROCEDURE stp_WASetPtnAndUpdateStatus(IN p_UserId VARCHAR(50), IN p_GroupId VARCHAR(50),
    IN p_Ptn VARCHAR(500), IN p_TransactionId INT)
BEGIN
    DECLARE ok BOOLEAN DEFAULT FALSE;
    SET ok = EXISTS (SELECT 1 FROM tbl_WAUser WHERE sLoginUserId = p_UserId AND sLoginGroupId = p_GroupId);
    IF ok THEN
        UPDATE tbl_WAUser SET sPTN = p_Ptn WHERE sLoginUserId = p_UserId AND sLoginGroupId = p_GroupId;
    END IF;
    SELECT ok;
END //

-- Returns TRUE when the user exists. p_OdinFlag (1 manager user, 0 other) comes from the
-- sign-in path only.
CREATE PROCEDURE stp_WAUnlockPWDForPM(IN p_UserId VARCHAR(50), IN p_GroupId VARCHAR(50),
    IN p_EnteredBy VARCHAR(50), IN p_TransactionId INT, IN p_OdinFlag INT)
BEGIN
    DECLARE ok BOOLEAN DEFAULT FALSE;
    SET ok = EXISTS (SELECT 1 FROM tbl_WAUser WHERE sLoginUserId = p_UserId AND sLoginGroupId = p_GroupId);
    IF ok THEN
        UPDATE tbl_WAUser SET bLocked = FALSE, nInvalidAttempts = 0, sModifiedBy = p_EnteredBy
        WHERE sLoginUserId = p_UserId AND sLoginGroupId = p_GroupId;
    END IF;
    SELECT ok;
END //

CREATE PROCEDURE stp_WAUpdateODINSentStatusForPM(IN p_TransactionId INT, IN p_Status INT)
BEGIN
    UPDATE tbl_WAServiceRequest SET nOdinSentStatus = p_Status, dtUpdated = NOW()
    WHERE nTransactionId = p_TransactionId;
END //

CREATE PROCEDURE stp_WAUpdateODINUnsolicitedSentStatus(IN p_TransactionId INT, IN p_Status INT)
BEGIN
    UPDATE tbl_WAServiceRequest SET nUnsolicitedSentStatus = p_Status, dtUpdated = NOW()
    WHERE nTransactionId = p_TransactionId;
END //

-- The latest password fetched from the user's manager (compressed bytes).
CREATE PROCEDURE stp_WAGetMigratedOdinUserPwd(IN p_WAUserId INT, IN p_TransactionId VARCHAR(20))
BEGIN
    SELECT sODINPassword FROM tbl_WAMigratedODINPassword
    WHERE nWAUserId = p_WAUserId ORDER BY nId DESC LIMIT 1;
END //

-- Print server (ServiceMode=PRINT).
CREATE PROCEDURE stp_WASendPasswordDetailsToPrint(IN p_TransactionId INT, IN p_Password VARCHAR(500))
BEGIN
    INSERT INTO tbl_WAPrintRequest (nTransactionId, sPassword) VALUES (p_TransactionId, p_Password);
END //

-- Marks pending print rows InProgress and returns them as request rows whose sPassword is the
-- print row's: (1) password operations, (2) PTN operations (7, 8, 9).
CREATE PROCEDURE stp_WAGetPendingServiceReqPrint()
BEGIN
    DECLARE batch VARCHAR(36) DEFAULT UUID();
    UPDATE tbl_WAPrintRequest SET nStatus = 1, sBatchId = batch, dtUpdated = NOW()
    WHERE nStatus IN (0, 2);
    DROP TEMPORARY TABLE IF EXISTS tmp_WAPrintRequest;
    CREATE TEMPORARY TABLE tmp_WAPrintRequest AS
        SELECT v.*, p.nPrintId, p.sPassword AS sPrintPassword
        FROM tbl_WAPrintRequest p JOIN vw_WAServiceRequest v ON v.nTransactionId = p.nTransactionId
        WHERE p.sBatchId = batch;
    UPDATE tmp_WAPrintRequest SET sPassword = sPrintPassword;
    SELECT * FROM tmp_WAPrintRequest WHERE nOperationId NOT IN (7, 8, 9) ORDER BY nPrintId;
    SELECT * FROM tmp_WAPrintRequest WHERE nOperationId IN (7, 8, 9) ORDER BY nPrintId;
    DROP TEMPORARY TABLE tmp_WAPrintRequest;
END //

CREATE PROCEDURE stp_WAUpdateSendModeStatusForPMPrint(IN p_TransactionId INT, IN p_PrintStatus INT,
    IN p_SmsStatus INT, IN p_EmailStatus INT, IN p_Message VARCHAR(1000))
BEGIN
    UPDATE tbl_WAPrintRequest
    SET nPrintStatus = IF(p_PrintStatus <> 0, p_PrintStatus, nPrintStatus),
        nSmsStatus = IF(p_SmsStatus <> 0, p_SmsStatus, nSmsStatus),
        nEmailStatus = IF(p_EmailStatus <> 0, p_EmailStatus, nEmailStatus),
        sMessage = p_Message, dtUpdated = NOW()
    WHERE nTransactionId = p_TransactionId AND nStatus = 1;
END //

CREATE PROCEDURE stp_WAUpdateTransactionStatusPrint(IN p_TransactionId VARCHAR(20), IN p_Log INT, IN p_RetryFlag INT)
BEGIN
    UPDATE tbl_WAPrintRequest
    SET nRetryFlag = p_RetryFlag,
        nStatus = IF(p_RetryFlag = 1 AND nEmailStatus = 4, 2, p_Log),
        dtUpdated = NOW()
    WHERE nTransactionId = p_TransactionId AND nStatus = 1;
END //

DELIMITER ;
