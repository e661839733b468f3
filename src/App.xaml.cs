/*
 * Runs the app's startup and keeps one running instance that later activations are routed to.
 * OnLaunched reads the extended activation kind and redirects to the process registered under the
 * key "main", or kills itself if another holds it. It then does first-run setup, builds
 * MainWindow, restores the saved window geometry and subscribes to activation, toast and
 * camera/microphone access events. Each handler runs its work through the window's dispatcher, or
 * through the static DispatcherQueue if `_mainWindow` is null, and does nothing while the window
 * is null. The shared state is `_mainWindow` and the static DispatcherQueue, both assigned inside
 * OnLaunched.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.UI.Dispatching;
using jaltavex.Sources.Views;
using WinRT;
using System.Web;
using WinUIEx;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows;
using jaltavex.Sources.Utils;
using jaltavex.Sources.Logic;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NLog.Targets;
using Microsoft.UI.Windowing;
using System.Drawing.Text;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.Activation;
using Windows.Security.Authorization.AppCapabilityAccess;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel;
using AppInstance = Microsoft.Windows.AppLifecycle.AppInstance;
using Windows.UI.Popups;

namespace jaltavex
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Assigned only in OnLaunched, so every event handler tests it for null before using it.
        /// </summary>
        private MainWindow _mainWindow = null!;
        /// <summary>
        /// Kept in fields so the capability objects whose AccessChanged events are subscribed stay
        /// referenced for the life of the App.
        /// </summary>
        private AppCapability? _cameraCapability;
        private AppCapability? _microphoneCapability;
        public static FrameworkElement MainRoot { get; private set; } = null!;
        /// <summary>
        /// Captured on the UI thread in OnLaunched and used by the handlers as the fallback queue
        /// when `_mainWindow` is null.
        /// </summary>
        public static DispatcherQueue DispatcherQueue { get; private set; } = null!;

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // XAML resources load first, then logging and local settings, before any activation is
            // handled.
            Console.WriteLine("App STARTING");
            InitializeComponent();
            Logger.InitNLog();
            MyUtils.InitLocalSettings();
        }

        protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            Console.WriteLine("OnLaunched");



            // The AppLifecycle activation arguments are read instead of `args` because they carry
            // extended kinds such as Protocol and StartupTask.
            var activatedArgs = AppInstance.GetCurrent().GetActivatedEventArgs();

            bool startMinimized = false;

            // Stays null unless this is a protocol launch, and is passed unchanged to the
            // MainWindow constructor.
            Uri? urlProtocol = null;

            if (activatedArgs.Kind == ExtendedActivationKind.Protocol)
            {
                Console.WriteLine("OnLaunched: Protocol");

                if (activatedArgs.Data is IProtocolActivatedEventArgs eventArgs)
                {
                    urlProtocol = eventArgs.Uri;
                    Logger.Instance.Debug(this, $"OnLaunched Protocol: {eventArgs.Uri}");
                }

            }
            else if (activatedArgs.Kind == ExtendedActivationKind.StartupTask)
            {
                Console.WriteLine("OnLaunched: StartupTask");

                if (activatedArgs.Data is IStartupTaskActivatedEventArgs eventArgs)
                {
                    // A start-minimized setting is honored only for startup-task launches; every
                    // other launch leaves startMinimized false and shows the window.
                    startMinimized = MyUtils.ReadSettingAsBool("StartMinimized") ?? false;
                    Logger.Instance.Debug(this, $"OnLaunched StartupTask: {eventArgs.TaskId}");

                    // "StartupTaskID" is the same task id that SetLaunchAtStartup looks up and
                    // enables.
                    if (eventArgs.TaskId == "StartupTaskID")
                        startMinimized = MyUtils.ReadSettingAsBool("StartMinimized") ?? false;
                }
            }

            // The first process to register "main" owns it. A later process forwards its
            // activation there, where it arrives as App_Activated, and then kills itself, so the
            // return after Kill is not normally reached.
            var mainInstance = AppInstance.FindOrRegisterForKey("main");
            if(!mainInstance.IsCurrent)
            {
                await mainInstance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
                Process.GetCurrentProcess().Kill();
                return;
            }
          
            // A missing setting counts as true. The first run creates the shortcut, stores false
            // and asks for the startup task. SetLaunchAtStartup is async void and not awaited, so
            // startup goes on while the request is pending.
            var firstSetup = MyUtils.ReadSettingAsBool("FirstSetup") ?? true;
            if(firstSetup)
            {
                MyUtils.CreateShortcut();
                MyUtils.AddUpdateAppSettings("FirstSetup", false);
                SetLaunchAtStartup(true);
            }

            MyUtils.DisplayAllSettings(MyUtils.GetAppVersion());

            Logger.Instance.Debug(this, $"OnLaunched initializing MainWindow... StartMinimized[{startMinimized}]");
            // Subscribed only after the single-instance check, so only the main instance handles
            // redirected activations.
            AppInstance.GetCurrent().Activated += App_Activated;
            _mainWindow = new MainWindow(urlProtocol)
            {
                Title = "AppName".GetLocalized()
            };
            _mainWindow.SetIcon("Images/favicon.ico");
            _mainWindow.ExitApplication += MainWindow_ExitApplication;

            DispatcherQueue = DispatcherQueue.GetForCurrentThread();
            ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;

            // AppCapability needs Windows 10 build 18362, which matches the SupportedOSPlatform
            // attributes on the watcher methods.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362))
            {
                SetupCameraCapabilityWatcher();
                SetupMicrophoneCapabilityWatcher();
            }

            try
            {
                // The w_* values are the coordinates given to Move and MoveAndResize.
                var last_w_left = MyUtils.ReadSettingAsDouble("w_left");
                var last_w_top = MyUtils.ReadSettingAsDouble("w_top");
                var last_w_width = MyUtils.ReadSettingAsDouble("w_width");
                var last_w_height = MyUtils.ReadSettingAsDouble("w_height");

                // The real_w_* values are used only to check that the saved window would be
                // visible in the real working area.
                var last_r_w_left = MyUtils.ReadSettingAsDouble("real_w_left");
                var last_r_w_top = MyUtils.ReadSettingAsDouble("real_w_top");
                var last_r_w_width = MyUtils.ReadSettingAsDouble("real_w_width");
                var last_r_w_height = MyUtils.ReadSettingAsDouble("real_w_height");

                var last_w_maximized = MyUtils.ReadSettingAsBool("w_maximized");

                var waRealArea = MyUtils.GetWorkingArea(true);
                var waArea = MyUtils.GetWorkingArea(false);

                Logger.Instance.Debug(this, $"OnLaunched: REAL WORKING AREA: {waRealArea}");
                Logger.Instance.Debug(this, $"OnLaunched: WORKING AREA: {waArea}");

                // Both corners must be inside the working area. With an area of 0,0,1920,1040 and
                // a saved rectangle at left 100, top 50, width 800 and height 600, the corners
                // (100,50) and (900,650) both fit and the window is restored. A saved left of -10
                // fails the check, and the window is maximized instead.
                if (last_r_w_width != null && last_r_w_height != null && last_r_w_left != null && last_r_w_top != null)
                {
                    if (waRealArea.Contains(new Windows.Foundation.Point(last_r_w_left!.Value, last_r_w_top!.Value))
                        && waRealArea.Contains(new Windows.Foundation.Point(last_r_w_width!.Value + last_r_w_left!.Value, last_r_w_height!.Value + last_r_w_top!.Value))
                        )
                    {
                        //window needed properties for restoring correctly the position and size after startup finishing
                        Logger.Instance.Debug(this, $"OnLaunched: restoring last window position.");
                        // When the window was maximized it is only moved to the saved spot before
                        // Maximize. A start-minimized launch skips the Maximize.
                        if (last_w_maximized.HasValue && last_w_maximized.Value == true)
                        {
                            _mainWindow.Move((int)last_w_left!.Value, (int)last_w_top!.Value);
                            if (!startMinimized)
                                _mainWindow.Maximize();
                        }
                        else
                        {
                            _mainWindow.MoveAndResize(last_w_left!.Value, last_w_top!.Value, last_w_width!.Value, last_w_height!.Value);
                        }
                    }
                    else
                    {
                        Logger.Instance.Debug(this, $"OnLaunched: Can't restore the last window position.");

                        // Stores maximized as the new state so the next launch also treats the
                        // window as maximized.
                        MyUtils.AddUpdateAppSettings("w_maximized", true);
                        if (!startMinimized)
                            _mainWindow.Maximize();
                    }
                }
                else if (last_w_maximized.HasValue && last_w_maximized.Value == true && !startMinimized)
                {
                    _mainWindow.Maximize();
                }
                else if (last_w_left == null && last_w_top == null && last_w_width == null && last_w_height == null && last_w_maximized == null
                    && last_r_w_left == null && last_r_w_top == null && last_r_w_width == null && last_r_w_height == null)
                {
                    Logger.Instance.Debug(this, "OnLaunched: Seems like the first launch of the application.");

                    MyUtils.AddUpdateAppSettings("w_maximized", true);
                    if (!startMinimized)
                        _mainWindow.Maximize();
                }
            }
            catch (Exception ex)
            {
                // A failure while reading settings or placing the window is logged and does not
                // stop startup, so the window is still activated below.
                Logger.Instance.Error(this, "OnLaunched", ex);
            }


            // The window is activated even when starting minimized and is hidden right after, so
            // it exists but is not shown.
            _mainWindow.Activate();
            if(startMinimized)
            {
                _mainWindow.Hide();
            }
        }

        /// <summary>
        /// Runs the toast response on a dispatcher and parses the toast argument. A key named
        /// exactly "decline" (for example "decline;id=5") stops the window from being brought to
        /// the front. A key/value pair such as "action=decline" does not, because only keys are
        /// checked. The parsed arguments always go to the window, whether or not it is brought
        /// forward.
        /// </summary>
        private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
        {
            Logger.Instance.Debug(this, $"ToastNotificationManagerCompat_OnActivated: 1");
            (_mainWindow?.DispatcherQueue ?? DispatcherQueue).TryEnqueue(async delegate
            {
                Logger.Instance.Debug(this, $"ToastNotificationManagerCompat_OnActivated: 2");

                ToastArguments args = ToastArguments.Parse(e.Argument);
                if (_mainWindow is not null)
                {
                    bool bringToFront = true;
                    foreach (var arg in args)
                    {
                        if (arg.Key == "decline")
                        {
                            bringToFront = false;
                            break;
                        }
                    }

                    if (bringToFront)
                    {
                        // Activation and foregrounding are queued on the static queue as their own
                        // item, apart from the delegate that forwards the arguments.
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            _mainWindow.Activate();
                            WindowHelper.DoSetForegroundWindow(_mainWindow);
                        });
                    }
                    await _mainWindow.OnToastNotificationActivatedAsync(args);
                }
            });
        }

        /// <summary>
        /// Logs the exit and shuts down the logger before Exit, so this last message is written
        /// while logging is still running.
        /// </summary>
        private void MainWindow_ExitApplication(object? sender, EventArgs e)
        {
            Logger.Instance.Debug(this, "MainWindow_ExitApplication");
            Logger.ShutdownNLog();
            Exit();
        }

        /// <summary>
        /// Receives activations redirected from other processes as well as activations of this one.
        /// A protocol URI is passed to the window and the window is brought forward. A startup-task
        /// activation is only logged. A plain launch brings the existing window forward.
        /// </summary>
        private void App_Activated(object? sender, AppActivationArguments args)
        {
            Logger.Instance.Debug(this, $"App_Activated: {args.Kind}");
            if (args != null)
            {
                if (args.Kind == ExtendedActivationKind.Protocol)
                {
                    var eventArgs = args.Data as IProtocolActivatedEventArgs;
                    Logger.Instance.Debug(this, $"App_Activated Protocol: {eventArgs?.Uri}");

                    (_mainWindow?.DispatcherQueue ?? DispatcherQueue).TryEnqueue(delegate
                    {
                        if (_mainWindow is not null)
                        {
                            _mainWindow.OnLaunchedWithProtocol(eventArgs?.Uri);
                            _mainWindow.Activate();
                            WindowHelper.DoSetForegroundWindow(_mainWindow);
                        }
                    });
                }
                else if (args.Kind == ExtendedActivationKind.StartupTask)
                {
                    var eventArgs = args.Data as IStartupTaskActivatedEventArgs;
                    Logger.Instance.Debug(this, $"App_Activated StartupTask: {eventArgs?.TaskId}");
                }
                else if (args.Kind == ExtendedActivationKind.Launch)
                {
                    Logger.Instance.Debug(this, $"App_Activated Launch");
                    if (_mainWindow is not null)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            _mainWindow.Activate();
                            WindowHelper.DoSetForegroundWindow(_mainWindow);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Sets the packaged startup task "StartupTaskID" to the requested state, acting only when
        /// the current state differs. Exceptions are caught here because an async void method
        /// cannot pass them to a caller.
        /// </summary>
        private async void SetLaunchAtStartup(bool enable)
        {
            Logger.Instance.Debug(this, "SetLaunchAtStartup");
            try
            {
                // GetAsync takes the task id declared for the package and throws if it is unknown;
                // the throw is caught below.
                var startupTask = await Windows.ApplicationModel.StartupTask.GetAsync("StartupTaskID");
                Logger.Instance.Debug(this, $"SetLaunchAtStartup: startupTask.State: {startupTask.State}");
                switch (startupTask.State)
                {
                    case Windows.ApplicationModel.StartupTaskState.Enabled:
                        if (!enable)
                        {
                            Logger.Instance.Debug(this, $"SetLaunchAtStartup: Disabling...");
                            startupTask.Disable();
                        }
                        else
                            Logger.Instance.Debug(this, $"SetLaunchAtStartup: Nothing to do...");
                        break;
                    case Windows.ApplicationModel.StartupTaskState.Disabled:
                        if (enable)
                        {
                            Logger.Instance.Debug(this, $"SetLaunchAtStartup: Enabling...");
                            // Enabling goes through a request, and the new state it returns is not
                            // checked here.
                            await startupTask.RequestEnableAsync();
                        }
                        else
                            Logger.Instance.Debug(this, $"SetLaunchAtStartup: Nothing to do...");
                        break;
                    // These states can't be changed by the app itself; the task can be re-enabled
                    // only through the user or the policy that disabled it.
                    case Windows.ApplicationModel.StartupTaskState.DisabledByUser:
                    case Windows.ApplicationModel.StartupTaskState.DisabledByPolicy:
                        if (enable)
                            Logger.Instance.Debug(this, $"SetLaunchAtStartup: Unable to change state of startup task via the application.");
                        else
                            Logger.Instance.Debug(this, $"SetLaunchAtStartup: Unable to change state of startup task.");
                        break;
                    default:
                        // Covers the remaining states, such as ones set by policy, which the
                        // method does not change.
                        Logger.Instance.Debug(this, $"SetLaunchAtStartup: Unable to change state of startup task.");
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, $"SetLaunchAtStartup:", e);
            }
        }


        [SupportedOSPlatform("windows10.0.18362")]
        public void SetupCameraCapabilityWatcher()
        {
            try
            {
                // AccessChanged fires when the user changes camera access in the privacy settings.
                // If Create throws, the error is logged and no watcher is installed.
                _cameraCapability = AppCapability.Create("Webcam");
                _cameraCapability.AccessChanged += CameraCapability_AccessChanged;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "CheckCameraAccessStatus", e);
            }
        }

        /// <summary>
        /// Asks the window to recheck camera access on a dispatcher thread, because the capability
        /// event can arrive on another thread.
        /// </summary>
        [SupportedOSPlatform("windows10.0.18362")]
        private void CameraCapability_AccessChanged(AppCapability sender, AppCapabilityAccessChangedEventArgs args)
        {
            Logger.Instance.Debug(this, $"CameraCapability_AccessChanged....");
            (_mainWindow?.DispatcherQueue ?? DispatcherQueue).TryEnqueue(delegate
            {
                if (_mainWindow is not null)
                {
                    _mainWindow.CheckCameraAccessStatus();    
                }
            });
        }

        [SupportedOSPlatform("windows10.0.18362")]
        public void SetupMicrophoneCapabilityWatcher()
        {
            try
            {
                // Watches microphone access the same way the camera watcher watches "Webcam", and
                // if setup fails it only logs.
                _microphoneCapability = AppCapability.Create("microphone");
                _microphoneCapability.AccessChanged += MicrophoneCapability_AccessChanged;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "CheckCameraAccessStatus", e);
            }
        }

        /// <summary>
        /// Asks the window to recheck microphone access on a dispatcher thread, and skips the
        /// recheck while the window is null.
        /// </summary>
        [SupportedOSPlatform("windows10.0.18362")]
        private void MicrophoneCapability_AccessChanged(AppCapability sender, AppCapabilityAccessChangedEventArgs args)
        {
            Logger.Instance.Debug(this, $"MicrophoneCapability_AccessChanged....");
            (_mainWindow?.DispatcherQueue ?? DispatcherQueue).TryEnqueue(delegate
            {
                if (_mainWindow is not null)
                {
                    _mainWindow.CheckMicrophoneAccessStatus(); 
                }
            });
        }
    }
}
