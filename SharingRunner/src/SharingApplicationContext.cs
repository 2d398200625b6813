/*
 * Keeps a Windows Forms message loop running while a desktop share is active and shows a tray icon
 * with a balloon tip. The icon's only menu item ends the loop. Every text is read from the
 * resources in the culture given by the language code, for example "fr". Clicking the icon shows
 * the balloon tip again.
 */
using System;
using System.Globalization;
using System.Runtime.Remoting.Channels;
using System.Windows.Forms;

namespace SharingRunner
{
    class SharingApplicationContext : ApplicationContext
    {
        private NotifyIcon notifyIcon;

        public SharingApplicationContext( string language)
        {
            // An unknown culture name makes the CultureInfo constructor throw, so the context is
            // never built.
            CultureInfo culture = new CultureInfo(language);
           
            string localizedStopSharing = global::SharingRunner.Properties.Resources.ResourceManager.GetString("StopSharing", culture);
            // Choosing this item runs Exit, which ends the loop started by Application.Run.
            MenuItem mnuItemStop = new MenuItem(localizedStopSharing, new System.EventHandler(Exit));

            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = global::SharingRunner.Properties.Resources.favicon;
            notifyIcon.ContextMenu = new ContextMenu(new MenuItem[] { mnuItemStop });
            notifyIcon.Click += ShowBalloon;    
            notifyIcon.Visible = true;

            notifyIcon.Text = global::SharingRunner.Properties.Resources.ResourceManager.GetString("OngoingDesktopSharing", culture);
            notifyIcon.BalloonTipTitle = global::SharingRunner.Properties.Resources.ResourceManager.GetString("ProductName", culture);
            notifyIcon.BalloonTipText = global::SharingRunner.Properties.Resources.ResourceManager.GetString("OngoingDesktopSharing", culture);
            notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            notifyIcon.ShowBalloonTip(0);
       
        }

        void ShowBalloon(object sender, EventArgs e)
        {
            notifyIcon.ShowBalloonTip(0);
        }

        void Exit(object sender, EventArgs e)
        {
            HideSystrayIcon();
            // ExitThread makes Application.Run return to StartDesktopSharing, which then stops the
            // sharing.
            ExitThread();
        }

        /// <summary>
        /// This is public because Application.Exit, which the stop signal triggers, ends the loop
        /// without passing through Exit, so the caller hides the icon itself.
        /// </summary>
        public void HideSystrayIcon()
        {
            notifyIcon.Visible = false;
        }


    }
}
