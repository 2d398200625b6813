using System.ServiceProcess;

namespace Sellatix.SharingExtension {
    public partial class SharingService : ServiceBase {
        /// <summary>
        /// Assigned in OnStart and read in OnStop, so stopping relies on a prior start.
        /// </summary>
        SharingServer sharingServer;

        public SharingService() {
            Logger.Debug("SharingService", "Instanciation");
            InitializeComponent();
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args">string[] - An array of arguments</param>
        protected override void OnStart(string[] args) {
            Logger.Info("SharingService", "Starting...");
            // A fresh server and connection are built on every start, so each start after a stop
            // gets new instances.
            sharingServer = new SharingServer(new SellatixWebConnectionWSS());
            sharingServer.StartServer();
            // Logged only once StartServer returns without throwing.
            Logger.Info("SharingService", "Started");
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
        /// </summary>
        protected override void OnStop() {
            Logger.Info("SharingService", "Stopping...");
            sharingServer.StopServer();
            Logger.Info("SharingService", "Stopped");
        }
    }
}
