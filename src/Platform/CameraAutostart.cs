/*
 * Reports and changes whether the app launches at sign-in. Both public methods first check whether
 * the process runs packaged. If it is not packaged, the state comes from the HKCU Run value
 * through RunEnabled and SetRun. If it is packaged, the state comes from the package's
 * StartupTask. SetAsync makes its change and then reads back through GetAsync, so callers get the
 * state as it stands afterwards rather than the state they asked for.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Garvora.Platform;

namespace RenneLix.Platform {
    // Camera's own launch-at-sign-in switch. Inside MSIX the package's StartupTask is used; outside
    // MSIX the HKCU Run entry stands in, and reads back as always toggleable.
    public static class CameraAutostart {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "RenneLix";

        public static async Task<AutostartState> GetAsync() {
            // The first flag comes from the registry check, and the last flag is false only on
            // this unpackaged path.
            if (!WindowsAppPaths.Package().IsPackaged) return new(RunEnabled(), true, false);
            try {
                // The ID passed here must match the StartupTask declared in the package manifest.
                StartupTask task = await StartupTask.GetAsync("RenneLixStartup");
                // Enabled and EnabledByPolicy both read as on, but only Enabled can be switched
                // off from here.
                return task.State switch {
                    StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy
                        => new(true, task.State == StartupTaskState.Enabled, true),
                    StartupTaskState.Disabled => new(false, true, true),               // disabled → toggling can re-enable it
                    _ => new(false, false, true),                                      // disabled by the user or by policy
                };
            } catch (Exception) { return new(false, false, true); }
        }

        public static async Task<AutostartState> SetAsync(bool enabled) {
            if (!WindowsAppPaths.Package().IsPackaged) { SetRun(enabled); return new(RunEnabled(), true, false); }
            try {
                StartupTask task = await StartupTask.GetAsync("RenneLixStartup");
                // A disabled task asks to be re-enabled, and the result is read back below rather
                // than trusted. Disabled-by-user or by-policy states are left alone.
                if (enabled && task.State == StartupTaskState.Disabled) await task.RequestEnableAsync();
                else if (!enabled && task.State == StartupTaskState.Enabled) task.Disable();   // not when enabled by policy
            } catch (Exception) { }
            // Reading back here also covers the silent catch above, which leaves the state
            // unchanged.
            return await GetAsync();
        }

        private static bool RunEnabled() {
            try {
                using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey);
                // This matches the value SetRun writes, which is the quoted path plus --minimized.
                // An entry that points at a different executable reads as off.
                return k?.GetValue(ValueName) is string value && value.Contains(ExePath(), StringComparison.OrdinalIgnoreCase);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
        }

        private static void SetRun(bool enabled) {
            try {
                using RegistryKey? k = Registry.CurrentUser.CreateSubKey(RunKey);
                // CreateSubKey can return null, and then nothing is written.
                if (k == null) return;
                // The quotes keep a path with spaces as one argument.
                if (enabled) k.SetValue(ValueName, "\"" + ExePath() + "\" --minimized");
                else k.DeleteValue(ValueName, throwOnMissingValue: false);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }

        /// <summary>
        /// The fallback path is used when the process path is unavailable.
        /// </summary>
        private static string ExePath() => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "RenneLix.exe");
    }
}
