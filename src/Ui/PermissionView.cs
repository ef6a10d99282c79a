/*
 * Shows the camera-refused screen: a headline, an explanation and a single primary button, centred
 * in a 460 DIP column.
 */
using System.Windows;
using System.Windows.Controls;
using RenneLix.Platform;
using RenneLix.Strings;

namespace RenneLix.Ui;

/// <summary>Camera access was refused — the way out is Settings, nothing is captured.</summary>
public sealed class PermissionView : UserControl
{
    public PermissionView()
    {
        var column = new StackPanel();
        column.Children.Add(Kit.Text(CameraStrings.PermTitle, "Garvora.Text.Headline", 0));
        column.Children.Add(Kit.Text(CameraStrings.PermBody, "Garvora.Text.Body", 8));
        // The button only opens the system settings through CameraAccess.OpenSettings; nothing on
        // this screen rechecks access.
        var open = Kit.Button(CameraStrings.GrantPermission, true, null, CameraAccess.OpenSettings);
        open.Margin = new Thickness(0, 20, 0, 0);
        column.Children.Add(open);
        Content = Kit.Centered(column, 460);
    }
}
