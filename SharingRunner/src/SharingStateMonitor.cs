/*
 * Watches two named system events, stop and pause, whose names come from SharingState. The events
 * are opened rather than created, so they must already exist. Initialize must succeed before any
 * other method is used. Each Start method starts a background worker that blocks on one event.
 * When the stop event is signaled, the worker ends the message loop; when the pause event is
 * signaled, it pauses sharing through the shared wrapper.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using Sellatix.SharingExtension;
using SharingApiWrapper;

namespace SharingRunner
{
    class SharingStateMonitor
    {
        private EventWaitHandle _eventStopWaitHandle;
        private EventWaitHandle _eventPauseWaitHandle;
        private SharingApiWrapperClass _sharingApi;

        public bool Initialize(SharingApiWrapperClass sharingApi)
        {
            _sharingApi = sharingApi;
            return OpenEventWaitHandle();
        }

        public bool IsNoSharingOngoing()
        {
            // A zero timeout polls without blocking and is true only if the stop event is already
            // signaled.
            return _eventStopWaitHandle.WaitOne(0);
        }

        public void StartWaitingForEndSignalInBackground()
        {
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += WaitForSharingToBeStopped;
            backgroundWorker.RunWorkerAsync();
        }

        public void StartWaitingForPauseSignalInBackground()
        {
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += WaitForSharingToBePaused;
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The method returns false if either event is missing, even when the stop handle has
        /// already been opened.
        /// </summary>
        private bool OpenEventWaitHandle()
        {
            try
            {
                _eventStopWaitHandle = EventWaitHandle.OpenExisting(SharingState.EVENT_NAME_STOP);
                _eventPauseWaitHandle = EventWaitHandle.OpenExisting(SharingState.EVENT_NAME_PAUSE); 
            }
            catch (Exception e)
            {
                Logger.Error("SharingStateMonitor", "ERROR while creating EventWaitHandle", e);
                return false;
            }
            return true;
        }

        private void WaitForSharingToBeStopped(object sender, DoWorkEventArgs e)
        {
            try
            {
                Logger.Info("SharingStateMonitor", "Start waiting for the signal telling us to 'stop the sharing'");
                // This blocks the worker thread with no timeout until the event is signaled.
                _eventStopWaitHandle.WaitOne();
            }
            catch (Exception exc)
            {
                Logger.Error("SharingStateMonitor", "ERROR while waiting for EventWaitHandle", exc);
            }
            Logger.Info("SharingStateMonitor", "Signal received : exit the application (that will end the current sharing");
            // This also runs after a failed wait, so an error ends the session just as a stop
            // signal does.
            Application.Exit();
        }

        private void WaitForSharingToBePaused(object sender, DoWorkEventArgs e)
        {
            try
            {
                Logger.Info("SharingStateMonitor", "Start waiting for the signal telling us to 'stop the sharing'");
                _eventPauseWaitHandle.WaitOne();
            }
            catch (Exception exc)
            {
                Logger.Error("SharingStateMonitor", "ERROR while waiting for EventWaitHandle", exc);
            }
            Logger.Info("SharingStateMonitor",
                "Signal received : pause the sharing api (that will pause the current sharing");
            // The worker reacts only to the first pause signal and then finishes; a failed wait
            // also leads to a pause.
            _sharingApi.pauseDesktopSharing();
        }
    }
}
