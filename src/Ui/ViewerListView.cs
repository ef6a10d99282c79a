/*
 * Shows a viewer's camera list with a header holding a refresh button and a menu to switch mode or
 * unpair the bridge. The list is rebuilt from the model's Viewer state whenever that state
 * changes, and camera refreshes are requested at startup, on a timer and on demand. Clicking a row
 * selects that camera on the model. Dispose must be called to stop the timer and detach from the
 * model's event.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using RenneLix.Data;
using RenneLix.Viewer;
using RenneLix.Strings;
using Garvora.UI.Controls;

namespace RenneLix.Ui;

public sealed class ViewerListView : UserControl, IDisposable
{
    /// <summary>
    /// Interval between automatic camera refreshes, in milliseconds (10 seconds).
    /// </summary>
    public const long PollMs = 10_000;

    private readonly CameraAppModel _model;
    private readonly StackPanel _list = new() { Margin = new Thickness(16, 0, 16, 16) };
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance it subscribed.
    /// </summary>
    private readonly Action<ViewerState> _onState;

    public ViewerListView(CameraAppModel model)
    {
        _model = model;
        var root = new DockPanel();
        var head = new DockPanel { Margin = new Thickness(16, 12, 8, 12), LastChildFill = true };
        var menu = Icon("\uE8AB", CameraStrings.SwitchMode, "viewer-menu");
        menu.ContextMenu = new ContextMenu();
        var switchMode = new MenuItem { Header = CameraStrings.SwitchMode };
        switchMode.Click += (_, _) => _model.SetMode(AppMode.Camera);
        var unpair = new MenuItem { Header = CameraStrings.UnpairBridge };
        unpair.Click += (_, _) => _model.UnpairBridge();
        menu.ContextMenu.Items.Add(switchMode);
        menu.ContextMenu.Items.Add(unpair);
        // The context menu is opened on a normal click, anchored to the menu button.
        menu.Click += (_, _) => { menu.ContextMenu.PlacementTarget = menu; menu.ContextMenu.IsOpen = true; };
        var refresh = Icon("\uE72C", CameraStrings.Refresh, "viewer-refresh");
        refresh.Click += (_, _) => _ = _model.RefreshCamerasAsync();
        // Right-docked children are added before the headline, so the headline, added last, fills
        // the remaining space because LastChildFill is true.
        DockPanel.SetDock(menu, Dock.Right);
        DockPanel.SetDock(refresh, Dock.Right);
        head.Children.Add(menu);
        head.Children.Add(refresh);
        head.Children.Add(Kit.Text(CameraStrings.ViewerTitle, "Garvora.Text.Headline"));
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list });
        Content = root;

        // BeginInvoke queues Render on this control's dispatcher, whatever thread raises Changed.
        _onState = s => Dispatcher.BeginInvoke(() => Render(s));
        _model.Viewer.Changed += _onState;
        // Ticks run at Background priority on this control's dispatcher, and the refresh task is
        // discarded without being awaited.
        _poll = new DispatcherTimer(TimeSpan.FromMilliseconds(PollMs), DispatcherPriority.Background,
            (_, _) => _ = _model.RefreshCamerasAsync(), Dispatcher);
        _poll.Start();

        // Shows the current state at once, before the first refresh finishes.
        Render(_model.Viewer.Value);
        _ = _model.RefreshCamerasAsync();
    }

    internal static Button Icon(string glyph, string name, string testId)
    {
        var button = new Button
        {
            Content = glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 18,
            Width = 40,
            Height = 40,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = name,
        }.TestId(testId);
        // The button shows only a glyph, so the automation name carries its readable label.
        AutomationProperties.SetName(button, name);
        return button;
    }

    private void Render(ViewerState s)
    {
        // Each render rebuilds all rows from scratch.
        _list.Children.Clear();
        // An error message appears only when the list is empty; with cameras present, an error
        // leaves the rows unchanged.
        if (s.List.Count == 0)
        {
            var empty = Kit.Text(s.Error != null ? CameraStrings.LoadError : CameraStrings.NoCameras, "Garvora.Text.Body", 32);
            empty.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            _list.Children.Add(empty);
            return;
        }
        foreach (var cam in s.List) _list.Children.Add(Row(cam));
    }

    private Button Row(CameraDto cam)
    {
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = cam.Online ? Kit.Online : Kit.Offline,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var stack = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        // A null or whitespace name falls back to the camera id.
        var name = string.IsNullOrWhiteSpace(cam.Name) ? cam.CameraId : cam.Name;
        stack.Children.Add(Kit.Text(name, "Garvora.Text.Title"));
        var status = cam.Online
            ? CameraStrings.OnlineLower
            : CameraStrings.OfflineLower + " · " + RelativeTime.Ago(cam.LastSeenMs);
        stack.Children.Add(Kit.Caption(status));
        // Any block value other than NeedsUpdate shows the TLS pairing message.
        if (CameraAppModel.ViewerBlockOf(cam) is { } blocked)
        {
            var line = blocked == ViewerBlock.NeedsUpdate
                ? CameraStrings.ViewerCameraNeedsUpdate
                : CameraStrings.ViewerCameraNeedsTlsPair;
            var warning = Kit.Colored(Kit.Caption(line), "Garvora.Brand.Danger.Brush");
            stack.Children.Add(warning.TestId("viewer-camera-" + cam.CameraId + "-video-blocked"));
        }
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(dot);
        content.Children.Add(stack);
        var button = new Button
        {
            Content = content,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = Cursors.Hand,
        }.TestId("viewer-camera-" + cam.CameraId);
        AutomationProperties.SetName(button, name);
        // The lambda captures this row's camera, so each button selects its own camera.
        button.Click += (_, _) => _model.SelectedCamera.Value = cam;
        return button;
    }

    /// <summary>
    /// Without this, the timer keeps firing and the model's event keeps a reference to this view.
    /// </summary>
    public void Dispose()
    {
        _poll.Stop();
        _model.Viewer.Changed -= _onState;
    }
}

internal static class RelativeTime
{
    /// <summary>
    /// Delegates formatting to Formats.Ago, passing the localized text for each unit.
    /// </summary>
    public static string Ago(long ageMs) => Formats.Ago(
        ageMs,
        CameraStrings.JustNow,
        s => CameraStrings.AgoSeconds(s),
        m => CameraStrings.AgoMinutes(m),
        h => CameraStrings.AgoHours(h));
}
