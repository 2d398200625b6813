/*
 * Publishes the sharing state to other processes through two system-wide manual-reset named
 * events, one for stop and one for pause. A signalled event means that request is active.
 * Initialize must run first, because until then the setters do nothing. SharingServer resets both
 * when sharing starts and sets one on a stop or pause request.
 */
using System;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Sellatix.SharingExtension
{
    public class SharingState
    {
        public static readonly String EVENT_NAME_STOP = "Global\\OTCWEBSHARINGSTATESTOP";
        public static readonly String EVENT_NAME_PAUSE = "Global\\OTCWEBSHARINGSTATEPAUSE";

        private EventWaitHandle _eventWaitHandleStop;
        private EventWaitHandle _eventWaitHandlePause;

        public void Initialize()
        {
            Logger.Info(nameof(SharingState), "Initialize");

            // Necessary to be able to access these events, from Session 0 (server) and session > 0 (app)
            EventWaitHandleSecurity securitySettings = new EventWaitHandleSecurity();
            // Authenticated Users get full control, so a helper in a user session can open, wait
            // on and signal the events.
            SecurityIdentifier securityIdentifier = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(
                securityIdentifier, EventWaitHandleRights.FullControl, AccessControlType.Allow);
            securitySettings.AddAccessRule(rule);

            // Initialize stop event
            bool createdNew;
            // Created signalled, so a reader before any sharing sees stop and pause as already
            // requested. If the name already exists, the existing event is opened with its current
            // state, and createdNew is not read.
            _eventWaitHandleStop = new EventWaitHandle(true, EventResetMode.ManualReset, EVENT_NAME_STOP, out createdNew, securitySettings);
            // Initialize pause event
            _eventWaitHandlePause = new EventWaitHandle(true, EventResetMode.ManualReset, EVENT_NAME_PAUSE, out createdNew, securitySettings);
        }

        /// <summary>
        /// Called only after a sharing process has been launched; both events drop to unsignalled
        /// together.
        /// </summary>
        public void SetSharingStateOngoing()
        {
            Logger.Info(nameof(SharingState), "Set sharing state ongoing");
            if (_eventWaitHandleStop != null)
                _eventWaitHandleStop.Reset();

            if (_eventWaitHandlePause != null)
                _eventWaitHandlePause.Reset();
        }

        public void SetSharingStateStopped()
        {
            Logger.Info(nameof(SharingState), "Set sharing state stopped");
            if (_eventWaitHandleStop != null)
                _eventWaitHandleStop.Set();
        }

        public void SetSharingStatePaused()
        {
            Logger.Info(nameof(SharingState), "Set sharing state stopped");
            if (_eventWaitHandlePause != null)
                _eventWaitHandlePause.Set();
        }
    }
}
