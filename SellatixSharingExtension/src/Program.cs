/*
 * Logs startup, hands a single SharingService to the Service Control Manager, and logs exit after
 * the run call returns.
 */
using System.ServiceProcess;

namespace Sellatix.SharingExtension
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main()
        {
            Logger.Info("SharingApp", ">>>>>>>>>>>>>>>>>>>>>>>>>> Sharing service START");
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SharingService()
            };
            // Run blocks until the services in the array stop, so the exit log below follows
            // shutdown.
            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
            Logger.Info("SharingApp", "<<<<<<<<<<<<<<<<<<<<<<<<< Sharing service EXIT");
        }
    }
}
