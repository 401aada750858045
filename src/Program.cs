using System.ServiceProcess;

namespace PwdMailerService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new PwdMailerService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
