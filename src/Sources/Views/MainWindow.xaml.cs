/*
 * Hosts the web client in a WebView2 and routes the window's other work into the page or the
 * settings. The start page comes from a protocol launch URI or the PelnotorUrl setting. Web
 * notifications become Windows toasts, and clicked toasts return to the page as JSON messages. The
 * settings dialog's events clear browsing data, navigate again or toggle dev tools. On close the
 * window stores its placement before raising ExitApplication.
 */
using jaltavex.Sources.Utils;
using jaltavex.Sources.Views.UI;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace jaltavex.Sources.Views
{
    /// <summary>
    /// The one window: the web client at the setting PelnotorUrl in a WebView2, and a Settings button.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Raised when the window has closed and its placement is stored.
        /// </summary>
        public event EventHandler? ExitApplication;

        public MainWindow(Uri? urlProtocol)
        {
            InitializeComponent();
            // The WebView setup runs without being awaited, so the constructor returns before the
            // page loads. A launch URI takes precedence over the PelnotorUrl setting.
            _ = InitializeWebViewAsync(GetProtocolUrl(urlProtocol) ?? MyUtils.ReadSettingAsString("PelnotorUrl"));

            // The capability checks need Windows 10 build 18362 or later; on older systems the
            // info bars are left untouched.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362))
            {
                CheckCameraAccessStatus();
                CheckMicrophoneAccessStatus();
            }
        }

        private async Task InitializeWebViewAsync(string? url)
        {
            try
            {
                // The core must exist before its settings and events can be set. Any failure here
                // is logged and no page is loaded.
                await WebView.EnsureCoreWebView2Async();
                WebView.CoreWebView2.Settings.AreDevToolsEnabled = MyUtils.ReadSettingAsBool("EnableDevTools") ?? false;
                WebView.CoreWebView2.NotificationReceived += CoreWebView2_NotificationReceived;
                Navigate(url);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "InitializeWebViewAsync", e);
            }
        }

        private void Navigate(string? url)
        {
            Logger.Instance.Debug(this, $"Navigate: {url}");
            // A null, relative or malformed URL is logged and otherwise ignored, so the current
            // page stays.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                WebView.Source = uri;
        }

        /// <summary>
        /// jaltavex://a/b?c names the page PelnotorUrl + a/b?c.
        /// </summary>
        private static string? GetProtocolUrl(Uri? uri) =>
            uri is null ? null : MyUtils.ReadSettingAsString("PelnotorUrl") + uri.OriginalString[(uri.Scheme.Length + 1)..].TrimStart('/');

        public void OnLaunchedWithProtocol(Uri? uri)
        {
            Logger.Instance.Debug(this, $"OnLaunchedWithProtocol: {uri}");
            Navigate(GetProtocolUrl(uri));
        }

        /// <summary>
        /// The page's web notifications are shown as Windows toasts, carrying the notification's tag.
        /// </summary>
        private void CoreWebView2_NotificationReceived(CoreWebView2 sender, CoreWebView2NotificationReceivedEventArgs args)
        {
            var notification = args.Notification;
            Logger.Instance.Debug(this, $"NotificationReceived: {notification.Title}");
            // Handled stops WebView2 from showing its own notification UI, and ReportShown tells
            // the page the notification was displayed.
            args.Handled = true;
            // The tag travels as the toast argument notificationTag, which a click later sends
            // back to the page.
            new ToastContentBuilder()
                .AddArgument("notificationTag", notification.Tag)
                .AddText(notification.Title)
                .AddText(notification.Body)
                .Show();
            notification.ReportShown();
        }

        /// <summary>
        /// Hands the clicked toast's arguments to the page as a web message (a JSON object).
        /// </summary>
        public async Task OnToastNotificationActivatedAsync(ToastArguments args)
        {
            try
            {
                await WebView.EnsureCoreWebView2Async();
                // The arguments become a flat JSON object of key to value, such as
                // {"notificationTag": "t1"} for a toast made with tag t1.
                WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(args.ToDictionary(arg => arg.Key, arg => arg.Value)));
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "OnToastNotificationActivatedAsync", e);
            }
        }

        [SupportedOSPlatform("windows10.0.18362")]
        public void CheckCameraAccessStatus() => CameraInfoBar.IsOpen = IsAccessDenied("Webcam");

        [SupportedOSPlatform("windows10.0.18362")]
        public void CheckMicrophoneAccessStatus() => MicrophoneInfoBar.IsOpen = IsAccessDenied("microphone");

        [SupportedOSPlatform("windows10.0.18362")]
        private bool IsAccessDenied(string capabilityName)
        {
            var status = AppCapability.Create(capabilityName).CheckAccess();
            Logger.Instance.Debug(this, $"IsAccessDenied: {capabilityName}: {status}");
            // Only denial by the user or by the system opens the info bar; any other status leaves
            // it closed.
            return status is AppCapabilityAccessStatus.DeniedByUser or AppCapabilityAccessStatus.DeniedBySystem;
        }

        private async void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SettingsContentDialog { XamlRoot = Content.XamlRoot };
            dialog.ClearCache += SettingsDialog_ClearCache;
            dialog.ClientOriginChanged += SettingsDialog_ClientOriginChanged;
            dialog.EnableDevToolsChanged += SettingsDialog_EnableDevToolsChanged;
            await dialog.ShowAsync();
        }

        private async void SettingsDialog_ClearCache(object? sender, EventArgs e)
        {
            Logger.Instance.Debug(this, "SettingsDialog_ClearCache");
            try
            {
                // If the core has not been created yet, the null access throws here and is logged.
                await WebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "SettingsDialog_ClearCache", ex);
            }
        }

        private void SettingsDialog_ClientOriginChanged(object? sender, EventArgs e) =>
            Navigate(MyUtils.ReadSettingAsString("PelnotorUrl"));

        // DevToolsCheckBox is a private field of the dialog, so it is found by name.
        private void SettingsDialog_EnableDevToolsChanged(object? sender, EventArgs e)
        {
            // A missing dialog or checkbox reads as unchecked, so dev tools are turned off and
            // stored as false.
            var enable = ((sender as SettingsContentDialog)?.FindName("DevToolsCheckBox") as CheckBox)?.IsChecked ?? false;
            MyUtils.AddUpdateAppSettings("EnableDevTools", enable);
            // Before the core exists only the setting is stored, and InitializeWebViewAsync
            // applies it once the core is created.
            if (WebView.CoreWebView2 is not null)
                WebView.CoreWebView2.Settings.AreDevToolsEnabled = enable;
        }

        /// <summary>
        /// Stores the placement that App.OnLaunched restores: w_* in device-independent units,
        /// real_w_* in physical pixels, and whether the window was maximized.
        /// </summary>
        private void Window_Closed(object sender, WindowEventArgs args)
        {
            // At a rasterization scale of 1.5, a window at physical x 300 with width 1200 is
            // stored as w_left 200 and w_width 800, beside the raw 300 and 1200.
            var scale = Content.XamlRoot.RasterizationScale;
            var position = AppWindow.Position;
            var size = AppWindow.Size;
            MyUtils.AddUpdateAppSettings("w_left", position.X / scale);
            MyUtils.AddUpdateAppSettings("w_top", position.Y / scale);
            MyUtils.AddUpdateAppSettings("w_width", size.Width / scale);
            MyUtils.AddUpdateAppSettings("w_height", size.Height / scale);
            MyUtils.AddUpdateAppSettings("real_w_left", position.X);
            MyUtils.AddUpdateAppSettings("real_w_top", position.Y);
            MyUtils.AddUpdateAppSettings("real_w_width", size.Width);
            MyUtils.AddUpdateAppSettings("real_w_height", size.Height);
            // False is stored when the presenter is not overlapped or the window is not maximized.
            MyUtils.AddUpdateAppSettings("w_maximized", (AppWindow.Presenter as OverlappedPresenter)?.State == OverlappedPresenterState.Maximized);
            ExitApplication?.Invoke(this, EventArgs.Empty);
        }
    }
}
