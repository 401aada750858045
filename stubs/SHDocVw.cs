// Stand-in for SHDocVw (the Internet Explorer automation object, used by PrintUserDocument to
// print an HTML page). Navigate reads the local file and raises DocumentComplete; ExecWB with
// OLECMDID_PRINT hands the page's text to the printer stand-in FT.GenericBL.RawPrinterHelper
// and raises PrintTemplateTeardown when the printer stand-in accepted it.
using System;
using System.IO;

namespace SHDocVw
{
    public enum OLECMDID
    {
        OLECMDID_OPEN = 1,
        OLECMDID_SAVEAS = 4,
        OLECMDID_PRINT = 6,
        OLECMDID_PRINTPREVIEW = 7,
        OLECMDID_PAGESETUP = 8
    }

    public enum OLECMDEXECOPT
    {
        OLECMDEXECOPT_DODEFAULT = 0,
        OLECMDEXECOPT_PROMPTUSER = 1,
        OLECMDEXECOPT_DONTPROMPTUSER = 2,
        OLECMDEXECOPT_SHOWHELP = 3
    }

    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);

    public delegate void DWebBrowserEvents2_PrintTemplateTeardownEventHandler(object pDisp);

    public class InternetExplorer
    {
        private string _documentText;

        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

        public event DWebBrowserEvents2_PrintTemplateTeardownEventHandler PrintTemplateTeardown;

        public bool Visible { get; set; }

        public string LocationURL { get; private set; }

        /// <summary>Loads a local page (a "file:" URL or a path) and raises DocumentComplete; a missing file throws.</summary>
        public void Navigate(string URL)
        {
            string path = URL;
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                string local = path.Substring("file:".Length).TrimStart('/');
                path = File.Exists(local) ? local : "/" + local;
            }
            if (!File.Exists(path) && path.IndexOf('\\') >= 0)
            {
                // A Windows-style path under Mono: try it with forward slashes.
                string slashed = path.Replace('\\', '/');
                if (File.Exists(slashed))
                {
                    path = slashed;
                }
            }
            _documentText = File.ReadAllText(path);
            LocationURL = URL;
            object url = URL;
            var handler = DocumentComplete;
            if (handler != null)
            {
                handler(this, ref url);
            }
        }

        public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            Navigate(URL);
        }

        public void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut)
        {
            if (cmdID != OLECMDID.OLECMDID_PRINT)
            {
                return;
            }
            if (_documentText == null)
            {
                throw new InvalidOperationException("No document loaded.");
            }
            bool printed = FT.GenericBL.RawPrinterHelper.SendStringToPrinter(
                FT.GenericBL.RawPrinterHelper.GetDefaultPrinterName(), _documentText);
            if (printed)
            {
                var handler = PrintTemplateTeardown;
                if (handler != null)
                {
                    handler(this);
                }
            }
        }

        public void Quit()
        {
            _documentText = null;
        }
    }
}
