using System.Diagnostics;
using Garvora.Platform;
using Microsoft.Win32;

namespace RenneLix.Platform;

/// <summary>Windows' camera privacy switch: whether desktop apps may use the camera, and where to change it.</summary>
public static class CameraAccess
{
    private const string ConsentKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

    /// <summary>Opens the camera page of the privacy settings.</summary>
    public static void OpenSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:privacy-webcam") { UseShellExecute = true });

    /// <summary>Allowed unless the machine or the user denies the camera ("Deny" in the ConsentStore), or,
    /// while the app runs unpackaged, the user denies it to desktop apps (NonPackaged).</summary>
    public static bool Allowed()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using RegistryKey? key = root.OpenSubKey(ConsentKey);
                if (Denied(key)) return false;
            }
            if (WindowsAppPaths.Package().IsPackaged) return true;
            using RegistryKey? desktop = Registry.CurrentUser.OpenSubKey(ConsentKey + @"\NonPackaged");
            return !Denied(desktop);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return true;
        }
    }

    private static bool Denied(RegistryKey? key) =>
        key?.GetValue("Value") is string value && value.Equals("Deny", StringComparison.OrdinalIgnoreCase);
}
