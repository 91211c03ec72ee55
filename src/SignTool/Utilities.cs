/*
 * Holds one process-wide GemView instance, created on request, and works out which screen it is
 * shown on.
 */
using System;
using System.Windows.Forms;
using System.Reflection;

namespace SignTool
{
    class Utilities
    {
        /// <summary>
        /// log4net log for this class.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        private static TopazTabletCapture.GemView _GemView = null;
        public static TopazTabletCapture.GemView GemView
        {
            get
            {
                return _GemView;
            }
        }
        /// <summary>
        /// Returns the index in Screen.AllScreens whose DeviceName equals the view's DisplayName.
        /// It returns 0 when there is no view or no match, which cannot be told apart from the
        /// first screen.
        /// </summary>
        public static int ScreenIndex
        {
            get
            {
                int iIndex = 0;
                if (null != _GemView)
                {
                    Screen[] screens = Screen.AllScreens;
                    for (int iScreenIndex = 0; iScreenIndex < screens.Length; iScreenIndex++)
                    {
                        if (0 == _GemView.DisplayName.CompareTo(screens[iScreenIndex].DeviceName))
                        {
                            iIndex = iScreenIndex;
                            break;
                        }
                    }
                }
                return iIndex;
            }
        }

        /// <summary>
        /// Creates the view only if none exists yet. Returns true only when this call created it,
        /// and false if it already existed.
        /// </summary>
        public static bool CreateAutoContextGemView()
        {
            bool bRes = false;
            if (null == _GemView)
            {
                _GemView = new TopazTabletCapture.GemView();

                bRes = true;
            }
            return bRes;
        }

    }
}
