/*
 * Wraps the one Win32 call that switches the system screen saver on or off and reports whether it
 * succeeded.
 */
using System.Runtime.InteropServices;

namespace DiagnoseFramework
{
    /// <summary>
    /// Turns the screen saver on or off through user32's SystemParametersInfo.
    /// </summary>
    public static class ScreenSaver
    {
        private const int SpiSetScreenSaveActive = 0x0011;
        private const int SpifSendWinIniChange = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, int pvParam, int fWinIni);

        public static bool SetScreenSaverActive(int active)
        {
            // A nonzero active turns the saver on and zero turns it off; the last flag broadcasts
            // the changed setting to running programs.
            return SystemParametersInfo(SpiSetScreenSaveActive, active, 0, SpifSendWinIniChange);
        }
    }
}
