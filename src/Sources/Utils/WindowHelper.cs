/*
 * Brings a WinUI window to the front by passing its native handle to Win32 SetForegroundWindow.
 */
using Microsoft.UI.Xaml;
using System;
using System.Runtime.InteropServices;

namespace jaltavex.Sources.Utils
{
    public static class WindowHelper
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static void DoSetForegroundWindow(Window window) =>
            SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
    }
}
