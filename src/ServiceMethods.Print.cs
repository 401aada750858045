using System;
using System.Threading;
using FT.GenericBL;

namespace PwdMailerService
{
    public partial class ServiceMethods
    {
        /// <summary>
        /// Prints an HTML page through Internet Explorer without a prompt
        /// </summary>
        /// <param name="printerName">Printer made default first; empty keeps the default one</param>
        /// <param name="filePath">The HTML file</param>
        /// <param name="transactionId">The transaction id</param>
        /// <returns>True when the page was printed</returns>
        public bool PrintUserDocument(string printerName, string filePath, string transactionId)
        {
            SHDocVw.InternetExplorer ie = null;
            try
            {
                if (printerName != string.Empty)
                {
                    SetDefaultPrinter(printerName);
                }
                documentLoaded = false;
                documentPrinted = false;
                ie = new SHDocVw.InternetExplorer();
                ie.DocumentComplete += new SHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler(ie_DocumentComplete);
                ie.PrintTemplateTeardown += new SHDocVw.DWebBrowserEvents2_PrintTemplateTeardownEventHandler(ie_PrintTemplateTeardown);
                ie.Navigate(filePath);
                while (!documentLoaded)
                {
                    Thread.Sleep(100);
                }
                object objNull = null;
                ie.ExecWB(SHDocVw.OLECMDID.OLECMDID_PRINT, SHDocVw.OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref objNull, ref objNull);
                // Printing is given at most 30 seconds to finish.
                for (int i = 0; i < 300 && !documentPrinted; i++)
                {
                    Thread.Sleep(100);
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteLog("ServiceMethods.cs", "PrintUserDocument", "strTransactionId : " + transactionId + " Exception :" + e.ToString());
                logwriter.WriteLog("MailerService", "ServiceMethods", "PrintUserDocument", e.Message, EventType.Error);
            }
            finally
            {
                if (ie != null)
                {
                    ie.Quit();
                }
            }
            return documentPrinted;
        }
    }
}
