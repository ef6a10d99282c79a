// Stand-in for the maker's Garvora.Platform: whether the app runs inside an MSIX package.
using System.Runtime.InteropServices;

namespace Garvora.Platform;

public sealed record WindowsAppPackage(bool IsPackaged);

public static class WindowsAppPaths
{
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>Packaged when the process has a package identity (GetCurrentPackageFullName succeeds).</summary>
    public static WindowsAppPackage Package()
    {
        if (!OperatingSystem.IsWindows()) return new(false);
        int length = 0;
        try { return new(GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage); }
        catch (EntryPointNotFoundException) { return new(false); }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);
}
