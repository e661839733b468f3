/*
 * Settings dialog that shows the stored state of launch at startup, start minimized, client origin
 * and developer tools, and writes user changes back. When the dialog loads, each Refresh/Check
 * method reads the current value, from the app's StartupTask or from MyUtils settings, into its
 * control. The change handlers then save through MyUtils or the StartupTask API, report failures
 * in the shared ErrorInfoBar, and re-read the stored value so the control matches what was
 * actually saved. A client origin change first looks up a URL through ApiCommunication and saves
 * two settings before raising ClientOriginChanged. Clearing the cache and toggling developer tools
 * only raise events for subscribers to handle.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using System;
using System.Threading.Tasks;
using jaltavex.Sources.Datas;
using jaltavex.Sources.Logic;
using jaltavex.Sources.Utils;
using Windows.ApplicationModel;
using Windows.Security.Authentication.Web.Core;


// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.
namespace jaltavex.Sources.Views.UI {
	public sealed partial class SettingsContentDialog : Microsoft.UI.Xaml.Controls.ContentDialog {

		/// <summary>
		/// Raised with EventArgs.Empty; the dialog does no work of its own for these actions beyond
		/// raising them.
		/// </summary>
		public event EventHandler? ClearCache;
		public event EventHandler? ClientOriginChanged;
		public event EventHandler? EnableDevToolsChanged;

		public bool clearCache = false;

		public SettingsContentDialog() {
			this.InitializeComponent();
			this.Loaded += this.SettingsContentDialog_Loaded;
			this.Opened += this.SettingsContentDialog_Opened;
			this.Closing += this.SettingsContentDialog_Closing;
		}
	
		private void SettingsContentDialog_Closing(Microsoft.UI.Xaml.Controls.ContentDialog sender, Microsoft.UI.Xaml.Controls.ContentDialogClosingEventArgs args) {

			Logger.Instance.Debug(this, "SettingsContentDialog_Closing");
		}

		private void SettingsContentDialog_Opened(Microsoft.UI.Xaml.Controls.ContentDialog sender, Microsoft.UI.Xaml.Controls.ContentDialogOpenedEventArgs args) {
			Logger.Instance.Debug(this, "SettingsContentDialog_Opened");
		}

		/// <summary>
		/// CheckLaunchAtStartup is async void and returns at its first await, so the three setting
		/// refreshes run before the startup state is known.
		/// </summary>
		private void SettingsContentDialog_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
			Logger.Instance.Debug(this, "SettingsContentDialog_Loaded");
			CheckLaunchAtStartup();
			RefreshStartMinimized();
			RefreshClientOrigin();
			RefreshEnableDevTools();
		}

		/// <summary>
		/// Maps the state of the task with id "StartupTaskID" onto the checkbox. A state not listed
		/// in the switch leaves IsChecked as it was, but the box is still re-enabled once the state
		/// has been read.
		/// </summary>
		private async void CheckLaunchAtStartup() {

			StartupTask startupTask = await StartupTask.GetAsync("StartupTaskID");

			Logger.Instance.Debug(this, $"CheckLaunchAtStartup: startupTask.State: {startupTask.State}");

			switch (startupTask.State) {
				case StartupTaskState.Disabled:
					// Task is disabled but can be enabled.
					Logger.Instance.Debug(this, "CheckLaunchAtStartup: Disabled");
					StartupCheckBox.IsChecked = false;
					break;
				case StartupTaskState.DisabledByUser:
					// Task is disabled and user must enable it manually.
					Logger.Instance.Debug(this, "CheckLaunchAtStartup: Task is disabled and user must enable it manually.");
					StartupCheckBox.IsChecked = false;
					break;
				case StartupTaskState.DisabledByPolicy:
					Logger.Instance.Debug(this, "CheckLaunchAtStartup: Startup disabled by group policy, or not supported on this device.");
					StartupCheckBox.IsChecked = false;
					break;
				case StartupTaskState.Enabled:
					Logger.Instance.Debug(this, "CheckLaunchAtStartup: Startup is enabled.");
					StartupCheckBox.IsChecked = true;
					break;
			}

			StartupCheckBox.IsEnabled = true;
		}

		/// <summary>
		/// Only an Enabled task can be disabled and only a Disabled task can be enabled from here;
		/// asking to enable in the user- or policy-blocked states shows a localized error instead.
		/// The checkbox is disabled first so it cannot be clicked again while the task is being
		/// fetched.
		/// </summary>
		private async void SetLaunchAtStartup(bool enable) {

			Logger.Instance.Debug(this, "SetLaunchAtStartup");

			this.ErrorInfoBar.IsOpen = false;
			StartupCheckBox.IsEnabled = false;

			StartupTask startupTask = await StartupTask.GetAsync("StartupTaskID");

			Logger.Instance.Debug(this, $"SetLaunchAtStartup: startupTask.State: {startupTask.State}");

			switch (startupTask.State) {
				case StartupTaskState.Enabled:
					// Disable the task.
					if (enable == false) {
						Logger.Instance.Debug(this, "SetLaunchAtStartup: Disabling...");
						startupTask.Disable();
					} else if (enable) {
						Logger.Instance.Debug(this, "SetLaunchAtStartup: Nothing to do...");
					}
					break;
				case StartupTaskState.Disabled:
					// Task is disabled but can be enabled.
					if (enable) {
						Logger.Instance.Debug(this, "SetLaunchAtStartup: Enabling...");
						// The result of RequestEnableAsync is not read; the recheck below picks up
						// whatever state the task ended in.
						await startupTask.RequestEnableAsync();
					} else if (enable == false) {
						Logger.Instance.Debug(this, "SetLaunchAtStartup: Nothing to do...");
					}
					break;
				case StartupTaskState.DisabledByUser:
					// Task is disabled and user must enable it manually.
					if (enable) {
						Logger.Instance.Debug(this, "SetLaunchAtStartup: Unable to change state of startup task via the application.");
						this.ErrorInfoBar.Message = "StartUpErrorDisabledByUser".GetLocalized();
						this.ErrorInfoBar.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error;
						this.ErrorInfoBar.IsClosable = true;
						this.ErrorInfoBar.IsOpen = true;
					} else if (enable == false) {
						Logger.Instance.Debug(this, "SetLaunchAtStartup: Nothing to do...");
					}
					break;
				case StartupTaskState.DisabledByPolicy:
				default:
					if (enable) {
						Logger.Instance.Debug(this, "SetLaunchAtStartup: Unable to change state of startup task.");
						this.ErrorInfoBar.Message = "StartUpErrorDefault".GetLocalized();
						this.ErrorInfoBar.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error;
						this.ErrorInfoBar.IsClosable = true;
						this.ErrorInfoBar.IsOpen = true;
					} else if (enable == false) {
						Logger.Instance.Debug(this, "SetLaunchAtStartup: Nothing to do...");
					}
					break;
			}

			// Resyncs the checkbox with the real task state. For example, if enabling is refused,
			// the state stays Disabled and the box is unchecked again. This call is not awaited
			// because CheckLaunchAtStartup is async void.
			this.CheckLaunchAtStartup();
		}

		/// <summary>
		/// A missing setting counts as off.
		/// </summary>
		private void RefreshStartMinimized() {
			bool? StartMinimized = MyUtils.ReadSettingAsBool("StartMinimized");
			if (StartMinimized == null) {
				StartMinimized = false;
			}
			this.StartMinimizedToggle.IsOn = StartMinimized.Value;
		}
		
		/// <summary>
		/// A missing setting becomes "", so the combo box selects the string item equal to the
		/// stored value. If no item matches, the current selection is left unchanged, and items
		/// that are not strings are skipped.
		/// </summary>
		private void RefreshClientOrigin() {
			string ClientOrigin = MyUtils.ReadSettingAsString("ClientOrigin") ?? "";

			for (int i = 0; i < this.ClientOriginComboBox.Items.Count; i++) {
				if (this.ClientOriginComboBox.Items[i] is string item) {
					if (item == ClientOrigin) {
						this.ClientOriginComboBox.SelectedIndex = i;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Same as RefreshStartMinimized: a null setting is treated as false.
		/// </summary>
		private void RefreshEnableDevTools() {
			bool? EnableDevTools = MyUtils.ReadSettingAsBool("EnableDevTools");
			if (EnableDevTools == null) {
				EnableDevTools = false;
			}
			if (EnableDevTools == true) {
				this.DevToolsCheckBox.IsChecked = true;
			} else {
				this.DevToolsCheckBox.IsChecked = false;
			}
		}

		private void ClearCacheButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
			this.ClearCache?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// An indeterminate (null) checkbox is treated as a request to disable.
		/// </summary>
		private void StartupCheckBox_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
			SetLaunchAtStartup(this.StartupCheckBox.IsChecked ?? false);
		}

		/// <summary>
		/// Toggled also fires when RefreshStartMinimized sets IsOn, so the stored value is compared
		/// first to stop a loop. Example: stored false, user switches on, so IsOn true differs and
		/// is saved. If the save fails, the refresh flips the toggle back to false, Toggled fires
		/// again, the values now match, and nothing more happens.
		/// </summary>
		private void StartMinimizedToggle_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {

			bool? StartMinimized = MyUtils.ReadSettingAsBool("StartMinimized");
			if (StartMinimized == null) {
				StartMinimized = false;
			}

			if (this.StartMinimizedToggle.IsOn != StartMinimized) {
				if (!MyUtils.AddUpdateAppSettings("StartMinimized", this.StartMinimizedToggle.IsOn)) {
					this.ErrorInfoBar.Message = "Error while saving settings (CODE 3).";
					this.ErrorInfoBar.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error;
					this.ErrorInfoBar.IsClosable = true;
					this.ErrorInfoBar.IsOpen = true;
				}
				RefreshStartMinimized();
			}
		}

		/// <summary>
		/// Selecting an item from code, as RefreshClientOrigin does, also raises this event.
		/// Comparing with the stored value keeps such resyncs from starting a new lookup and hides
		/// the progress bar.
		/// </summary>
		private void ComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e) {

			string ClientOrigin = MyUtils.ReadSettingAsString("ClientOrigin") ?? "";

			string newClientOrigin = "";
			if (this.ClientOriginComboBox.SelectedValue is string newItem) {
				newClientOrigin = newItem;
			}

			if (!ClientOrigin.Equals(newClientOrigin)) {
				this.ClientOriginProgressBar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
				this.ErrorInfoBar.IsOpen = false;
				// Started without awaiting; the progress bar stays visible until DoGetUrl hides it
				// on either path.
				_ = DoGetUrl(newClientOrigin);
			} else {
				this.ClientOriginProgressBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Asks ApiCommunication for the URL that belongs to the chosen origin. Only when the
		/// lookup succeeds are ClientOrigin and then PelnotorUrl saved. A failure at any step shows
		/// an error and returns false before ClientOriginChanged is raised.
		/// </summary>
		private async Task<bool> DoGetUrl(string newClientOrigin) {

			Logger.Instance.Debug(this, "DoGetUrl...");

			ApiCommunication apiCommunication = new ApiCommunication();

			GetUrlResult getUrlResult = await apiCommunication.GetUrl(newClientOrigin);

			if (getUrlResult.Result == false) {
				
				Logger.Instance.Error(this, "DoGetUrl: FAILED");

				this.ClientOriginProgressBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

				// manage errors
				this.ErrorInfoBar.Message = "Error while changing the client origin.";
				this.ErrorInfoBar.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error;
				this.ErrorInfoBar.IsClosable = true;
				this.ErrorInfoBar.IsOpen = true;

				// refresh the combobox to correspond the current value
				this.RefreshClientOrigin();
	
				return false;
			}

			Logger.Instance.Debug(this, "DoGetUrl: OK, saving settings...");
			this.ClientOriginProgressBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
			this.ErrorInfoBar.IsOpen = false;

			if (!MyUtils.AddUpdateAppSettings("ClientOrigin", newClientOrigin)) {
				this.ErrorInfoBar.Message = "Error while saving settings (CODE 1).";
				this.ErrorInfoBar.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error;
				this.ErrorInfoBar.IsClosable = true;
				this.ErrorInfoBar.IsOpen = true;
				return false;
			}

			// ClientOrigin is already saved at this point, so a failure here leaves the new origin
			// stored without its URL.
			if (!MyUtils.AddUpdateAppSettings("PelnotorUrl", getUrlResult.Url)) {
				this.ErrorInfoBar.Message = "Error while saving settings (CODE 2).";
				this.ErrorInfoBar.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error;
				this.ErrorInfoBar.IsClosable = true;
				this.ErrorInfoBar.IsOpen = true;
				return false;
			}

			Logger.Instance.Debug(this, "DoGetUrl: Saving settings done.");
			
			this.ClientOriginChanged?.Invoke(this, EventArgs.Empty);

			// The selection already equals the saved origin, so any SelectionChanged this causes
			// does nothing.
			this.RefreshClientOrigin();

			return true;
		}

		/// <summary>
		/// Shows or hides the developer panel on each press. Marking the event handled keeps the
		/// shortcut from reaching other handlers.
		/// </summary>
		private void DevKeyboardAccelerator_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args) {
			Logger.Instance.Debug(this, "DevKeyboardAccelerator_Invoked");

			if (this.DevBorder.Visibility == Microsoft.UI.Xaml.Visibility.Visible) {
				this.DevBorder.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
			} else {
				this.DevBorder.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
			}
			args.Handled = true;
		}

		private void OpenLogButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
			OpenLog(true);
		}

		private void OpenLogFolderButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
			OpenLog(false);
		}

		/// <summary>
		/// Opens the log file when file is true, otherwise the log folder. UseShellExecute lets the
		/// shell choose the program that opens the path. The process object is disposed when the
		/// method returns, without waiting for the opened program.
		/// </summary>
		private void OpenLog(bool file) {

			using System.Diagnostics.Process process = new System.Diagnostics.Process();
			System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(file ? Logger.GetLogFilePath() : Logger.GetLogPath()) {
				UseShellExecute = true
			};
			try {
				process.StartInfo = startInfo;
				process.EnableRaisingEvents = true;
				_ = process.Start();
			} catch (Exception ex) {
				Logger.Instance.Error(this, $"OpenLogFile:", ex);
				this.ErrorInfoBar.Message = $"Error opening the log: {ex.Message}";
				this.ErrorInfoBar.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error;
				this.ErrorInfoBar.IsClosable = true;
				this.ErrorInfoBar.IsOpen = true;
			}

		}

		/// <summary>
		/// The checkbox state is not saved here; RefreshEnableDevTools reads it from the
		/// EnableDevTools setting when the dialog loads.
		/// </summary>
		private void DevToolsCheckBox_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
			EnableDevToolsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
