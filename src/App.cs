using System.IO;
using Garvora.Core.Support;
using Garvora.UI.Controls;
using RenneLix.Data;
using RenneLix.Ui;

namespace RenneLix;

/// <summary>
/// The start. <c>--minimized</c> (the autostart entry) starts hidden in the notification area;
/// <c>--test-source</c> uses the test source instead of a camera.
/// </summary>
public static class App
{
    [STAThread]
    public static void Main(string[] args)
    {
        bool testSource = args.Contains("--test-source");
        string dataDir = CameraPrefs.DefaultDataDir;
        ICoreLog log = new FileCoreLog(Path.Combine(dataDir, "rennelix.log"));
        log.Info("app", "start " + string.Join(' ', args));

        // The tray keeps the app alive; CameraWindow.Exit shuts it down.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        GarvoraTheme.Apply(app);
        using var host = new CameraHost(dataDir, testSource, log);
        host.Start();
        // Restored before the window: a hidden (autostart) window never loads, and the camera screen
        // needs the session to record.
        host.Auth.Sessions.RestoreAsync().GetAwaiter().GetResult();
        if (host.Auth.Sessions.IsSignedInAsync().GetAwaiter().GetResult()) host.Model.SignInCompleted();
        var window = new CameraWindow(host, log);
        if (!args.Contains("--minimized")) window.Show();
        app.Run();
    }
}
