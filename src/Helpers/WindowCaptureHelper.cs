using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// Keeps the program's own tool windows out of screen captures (SetWindowDisplayAffinity).
    /// </summary>
    public static class WindowCaptureHelper
    {
        private const uint WDA_NONE = 0x00000000;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        /// <summary>
        /// Works before the window is shown: the native handle is created when needed.
        /// </summary>
        public static void SetExcludeFromCapture(Window window, bool exclude)
        {
            if (window == null) return;
            var hwnd = new WindowInteropHelper(window).EnsureHandle();
            SetWindowDisplayAffinity(hwnd, exclude ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);
        }
    }
}
