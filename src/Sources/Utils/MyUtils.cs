/*
 * Keeps the application's settings in memory as a map from key to JSON element, loaded from one
 * JSON file and written back to it. Also gives Windows helpers for the app version, a desktop
 * shortcut and the combined display work area. InitLocalSettings must run first, or the readers
 * give only null. Each AddUpdateAppSettings call changes the map and rewrites the whole file. The
 * typed readers check the stored JSON kind, so a value stored as one kind never reads as another.
 */
using Microsoft.UI.Windowing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace jaltavex.Sources.Utils
{
    /// <summary>
    /// Settings, kept in one JSON file (settings.json in the app's local data folder), and Windows helpers.
    /// </summary>
    public static class MyUtils
    {
        /// <summary>
        /// Starts empty, so every read before InitLocalSettings gives null.
        /// </summary>
        private static Dictionary<string, JsonElement> _settings = new();

        internal static string AppDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jaltavex");

        private static string SettingsFilePath => Path.Combine(AppDataFolder, "settings.json");

        public static void InitLocalSettings()
        {
            try
            {
                // A missing file or a file holding JSON null leaves an empty map, and so does
                // unreadable or malformed content through the catch.
                _settings = File.Exists(SettingsFilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(SettingsFilePath)) ?? new()
                    : new();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(typeof(MyUtils), "InitLocalSettings", e);
                _settings = new();
            }
        }

        /// <summary>
        /// Stores the value under the key and writes the settings file; false when it cannot be written.
        /// </summary>
        public static bool AddUpdateAppSettings(string key, object value)
        {
            // The in-memory value changes even when the write below fails, so later reads see it
            // until the next reload.
            _settings[key] = JsonSerializer.SerializeToElement(value);
            try
            {
                // Creates the folder on the first save and rewrites the whole map, not just this
                // key.
                Directory.CreateDirectory(AppDataFolder);
                File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(typeof(MyUtils), $"AddUpdateAppSettings: {key}", e);
                return false;
            }
        }

        // Each reader gives null for a missing key or a value of another kind.
        public static bool? ReadSettingAsBool(string key) =>
            _settings.TryGetValue(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;

        /// <summary>
        /// Any JSON number reads as a double, so a stored 3 reads as 3.0.
        /// </summary>
        public static double? ReadSettingAsDouble(string key) =>
            _settings.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

        public static string? ReadSettingAsString(string key) =>
            _settings.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        /// <summary>
        /// Logs the version, then each stored setting with its raw JSON text, all at Debug level.
        /// </summary>
        public static void DisplayAllSettings(string version)
        {
            Logger.Instance.Debug(typeof(MyUtils), $"Version: {version}");
            foreach (var setting in _settings)
                Logger.Instance.Debug(typeof(MyUtils), $"Setting {setting.Key}: {setting.Value}");
        }

        public static string GetAppVersion()
        {
            var version = Package.Current.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        /// <summary>
        /// A desktop shortcut that starts the packaged app through the shell's Apps folder.
        /// </summary>
        public static void CreateShortcut()
        {
            try
            {
                // WScript.Shell is bound late through COM, so its members resolve at run time. Any
                // failure in creating or saving the shortcut is only logged.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                dynamic shortcut = shell.CreateShortcut(Path.Combine(desktop, $"{Package.Current.DisplayName}.lnk"));
                shortcut.TargetPath = "explorer.exe";
                // Explorer opens the package family's App entry in the shell Apps folder, which
                // starts the packaged app.
                shortcut.Arguments = $"shell:AppsFolder\\{Package.Current.Id.FamilyName}!App";
                shortcut.IconLocation = Path.Combine(Package.Current.InstalledLocation.Path, "Images", "favicon.ico");
                shortcut.Save();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(typeof(MyUtils), "CreateShortcut", e);
            }
        }

        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        /// <summary>
        /// The rectangle that holds the work areas of all displays: in physical pixels when real,
        /// else in the device-independent units of the window's w_* settings.
        /// </summary>
        public static Rect GetWorkingArea(bool real)
        {
            var displays = DisplayArea.FindAll();
            // The edges start at the int extremes, so the first display sets every edge and later
            // displays only widen the union.
            int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
            for (int i = 0; i < displays.Count; i++)
            {
                var area = displays[i].WorkArea;
                left = Math.Min(left, area.X);
                top = Math.Min(top, area.Y);
                right = Math.Max(right, area.X + area.Width);
                bottom = Math.Max(bottom, area.Y + area.Height);
            }
            // Take two work areas of 1920 by 1040 side by side at system DPI 144. The physical
            // union is 3840 by 1040, and dividing by scale 1.5 gives 2560 by about 693.3.
            var scale = real ? 1.0 : GetDpiForSystem() / 96.0;
            return new Rect(left / scale, top / scale, (right - left) / scale, (bottom - top) / scale);
        }
    }
}
