// Stand-in for the native desktop-sharing engine that SharingRunner drives, which can't be had here: the
// monitors are this machine's screens, and each call writes what it did to the console. No picture is
// captured or sent.
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace SharingApiWrapper
{
    public class SharingApiWrapperClass
    {
        public string getMonitors()
        {
            Screen[] screens = Screen.AllScreens;
            JArray monitors = new JArray();
            for (int i = 0; i < screens.Length; i++)
            {
                JObject monitor = new JObject();
                monitor["id"] = (i + 1).ToString();
                monitor["name"] = screens[i].DeviceName;
                monitors.Add(monitor);
            }
            JObject result = new JObject();
            result["monitors"] = monitors;
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }

        public string startDesktopSharing(string mediaUrl, string monitorId, string monitorName)
        {
            int index;
            if (!int.TryParse(monitorId, out index) || index < 1 || index > Screen.AllScreens.Length)
            {
                return "ERROR_UNKNOWN_MONITOR " + monitorId;
            }
            Console.WriteLine("SharingApiWrapper: sharing started of monitor " + monitorId + " (" + monitorName + ") to " + mediaUrl);
            return "";
        }

        public void stopDesktopSharing()
        {
            Console.WriteLine("SharingApiWrapper: sharing stopped");
        }

        public void pauseDesktopSharing()
        {
            Console.WriteLine("SharingApiWrapper: sharing paused");
        }

        public void highlightDesktopArea(string monitorId)
        {
            Console.WriteLine("SharingApiWrapper: monitor " + monitorId + " highlighted");
        }
    }
}
