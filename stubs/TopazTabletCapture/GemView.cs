// Stand-in for the pen-display device SDK (TopazTabletCapture), which can't be had here. It is
// not the device: GemView describes a real screen of this machine, and GemViewDeviceAccess reads
// Present and Remote from the environment variables GEMVIEW_PRESENT and GEMVIEW_REMOTE
// ("true" or "1"; anything else, or unset, is false).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TopazTabletCapture
{
    /// <summary>
    /// The pen display, here the last screen of Screen.AllScreens (a pen display is an extra
    /// monitor).
    /// </summary>
    public class GemView
    {
        private readonly Screen _screen;

        public GemView()
        {
            Screen[] screens = Screen.AllScreens;
            _screen = screens[screens.Length - 1];
        }

        public string DisplayName { get { return _screen.DeviceName; } }
        public string Product { get { return "Pen display stand-in"; } }
        public string DisplayID { get { return "STANDIN-" + _screen.DeviceName; } }
        public Rectangle DisplayBounds { get { return _screen.Bounds; } }
        public Rectangle DisplayWorkingArea { get { return _screen.WorkingArea; } }
    }

    public class GemViewDeviceAccess
    {
        public bool Present { get { return Setting("GEMVIEW_PRESENT"); } }
        public bool Remote { get { return Setting("GEMVIEW_REMOTE"); } }

        private static bool Setting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
