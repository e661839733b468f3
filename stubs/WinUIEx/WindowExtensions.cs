// Stand-in for the WinUIEx package, which the NuGet registry here does not serve: only the five
// window extensions that App calls, done through the window's AppWindow. Move and MoveAndResize
// take device-independent units and scale them by the window's DPI into physical pixels.
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System;
using System.Runtime.InteropServices;
using Windows.Graphics;

namespace WinUIEx
{
    public static class WindowExtensions
    {
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        private static double Scale(Window window) => GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(window)) / 96.0;

        public static void SetIcon(this Window window, string iconPath) => window.AppWindow.SetIcon(iconPath);

        public static void Move(this Window window, int x, int y)
        {
            var scale = Scale(window);
            window.AppWindow.Move(new PointInt32((int)(x * scale), (int)(y * scale)));
        }

        public static void MoveAndResize(this Window window, double x, double y, double width, double height)
        {
            var scale = Scale(window);
            window.AppWindow.MoveAndResize(new RectInt32((int)(x * scale), (int)(y * scale), (int)(width * scale), (int)(height * scale)));
        }

        public static void Maximize(this Window window) => (window.AppWindow.Presenter as OverlappedPresenter)?.Maximize();

        public static void Hide(this Window window) => window.AppWindow.Hide();
    }
}
