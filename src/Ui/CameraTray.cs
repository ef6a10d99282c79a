using RenneLix.Strings;
using Forms = System.Windows.Forms;

namespace RenneLix.Ui;

/// <summary>The notification-area icon: open and exit, and whether the camera records.</summary>
public sealed class CameraTray : IDisposable
{
    private readonly CameraHost _host;
    private readonly Forms.NotifyIcon _icon;

    public CameraTray(CameraHost host, Action open, Action exit)
    {
        _host = host;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(CameraStrings.TrayOpen, null, (_, _) => open());
        menu.Items.Add(CameraStrings.TrayExit, null, (_, _) => exit());
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => open();
        Refresh();
    }

    private string Status => _host.Runtime.Recording.Value ? CameraStrings.TrayRecording : CameraStrings.TrayIdle;

    public void Refresh()
    {
        string text = CameraStrings.AppTitle + " – " + Status;
        // NotifyIcon.Text takes at most 63 characters.
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    /// <summary>Tells, in a balloon, that the app goes on in the notification area.</summary>
    public void Hint() => _icon.ShowBalloonTip(3000, CameraStrings.AppTitle, Status, Forms.ToolTipIcon.Info);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
