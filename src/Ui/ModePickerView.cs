/*
 * Mode picker screen with two cards, camera and viewer. Clicking a card passes the matching
 * AppMode to the caller's callback, and the camera card is highlighted. The cards are stacked
 * inside a branded scaffold with a title, and the view carries its own test id.
 */
using System.Windows;
using System.Windows.Controls;
using RenneLix.Data;
using RenneLix.Strings;
using Garvora.UI.Controls;

namespace RenneLix.Ui;

public sealed class ModePickerView : UserControl
{
    public ModePickerView(Action<AppMode> onPick)
    {
        // The width cap keeps both cards the same width in a wide window.
        var panel = new StackPanel { MaxWidth = 520 };
        var camera = new ModeCard
        {
            Title = CameraStrings.ModeCamera,
            Description = CameraStrings.ModeCameraDesc,
            Highlighted = true,
        }.TestId("cam-mode-pick-camera");
        camera.Click += (_, _) => onPick(AppMode.Camera);
        var viewer = new ModeCard
        {
            Title = CameraStrings.ModeViewer,
            Description = CameraStrings.ModeViewerDesc,
        }.TestId("cam-mode-pick-viewer");
        viewer.Click += (_, _) => onPick(AppMode.Viewer);
        panel.Children.Add(camera);
        panel.Children.Add(viewer);
        Content = new ModePickerScaffold
        {
            Brand = CameraStrings.AppTitle,
            Subtitle = CameraStrings.ModePickerTitle,
            Content = panel,
        };
        this.TestId("cam-mode-picker");
    }
}
