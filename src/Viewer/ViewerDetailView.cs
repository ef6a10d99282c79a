/*
 * Shows one camera through the bridge in a Live tab and an Archive tab. The constructor starts the
 * live stream once if the camera is online; RunLiveAsync decodes each MJPEG part into a frozen
 * bitmap for the image. The archive list is fetched only the first time its tab is selected;
 * picking a segment downloads its clip to a temp file and plays it. All bridge calls share one
 * cancellation source. Dispose cancels it, closes the player and deletes the downloaded files.
 * Failures are logged and shown as notes, and failures after cancellation are swallowed silently.
 */
using System.Globalization;
using System.IO;
using Garvora.Core.Support;
using Garvora.UI.Controls;
using RenneLix.Data;
using RenneLix.Recorder;
using RenneLix.Strings;
using RenneLix.Ui;

namespace RenneLix.Viewer;

/// <summary>
/// One camera through the bridge: its live MJPEG stream, drawn frame by frame, and its archive, where
/// a picked segment is fetched as a clip and played.
/// </summary>
public sealed class ViewerDetailView : UserControl, IDisposable
{
    private readonly CameraAppModel _model;
    private readonly CameraDto _camera;
    private readonly ICoreLog _log;
    /// <summary>
    /// Cancelled only in Dispose; each catch tests IsCancellationRequested to tell a shutdown from
    /// a real failure.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly Image _live = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _liveNote = new() { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _segments = new() { Margin = new Thickness(0, 0, 12, 0) };
    /// <summary>
    /// Manual means nothing plays until PlayAsync calls Play explicitly.
    /// </summary>
    private readonly MediaElement _player = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close };
    private readonly TextBlock _archiveNote = Kit.Text("", "Garvora.Text.Body", 8);
    /// <summary>
    /// Each temp file from PlayAsync is recorded before its download starts, so Dispose also
    /// removes partial files from failed downloads.
    /// </summary>
    private readonly List<string> _clips = new();
    /// <summary>
    /// Set on the first archive selection, so later tab switches never fetch the list again.
    /// </summary>
    private bool _archiveLoaded;

    public ViewerDetailView(CameraAppModel model, CameraDto camera, ICoreLog log)
    {
        _model = model;
        _camera = camera;
        _log = log;

        var head = new DockPanel { Margin = new Thickness(8, 8, 16, 8) };
        var back = Kit.TextButton(CameraStrings.Back, "viewer-detail-back", () => _model.SelectedCamera.Value = null);
        DockPanel.SetDock(back, Dock.Left);
        head.Children.Add(back);
        // A null, empty or whitespace name falls back to the camera id.
        var title = Kit.Text(string.IsNullOrWhiteSpace(camera.Name) ? camera.CameraId : camera.Name, "Garvora.Text.Headline");
        title.Margin = new Thickness(12, 0, 0, 0);
        head.Children.Add(title);

        var liveRoot = new Grid { Background = Brushes.Black };
        liveRoot.Children.Add(_live);
        liveRoot.Children.Add(_liveNote);

        var list = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _segments, Width = 260 };
        var archiveRoot = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(list, Dock.Left);
        DockPanel.SetDock(_archiveNote, Dock.Top);
        archiveRoot.Children.Add(list);
        archiveRoot.Children.Add(_archiveNote);
        archiveRoot.Children.Add(new Border { Background = Brushes.Black, Child = _player });
        _player.MediaFailed += (_, e) => ArchiveNote(CameraStrings.ArchivePlayFailed, e.ErrorException);

        var archiveTab = new TabItem { Header = CameraStrings.TabArchive, Content = archiveRoot }.TestId("viewer-tab-archive");
        var tabs = new TabControl { Margin = new Thickness(16, 0, 16, 16) };
        tabs.Items.Add(new TabItem { Header = CameraStrings.TabLive, Content = liveRoot }.TestId("viewer-tab-live"));
        tabs.Items.Add(archiveTab);
        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a routed event that bubbles up from nested selectors, so
            // OriginalSource must be this tab control itself.
            if (e.OriginalSource == tabs && tabs.SelectedItem == archiveTab && !_archiveLoaded)
            {
                _archiveLoaded = true;
                _ = LoadArchiveAsync();
            }
        };

        var root = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        root.Children.Add(tabs);
        Content = root;
        this.TestId("viewer-detail");

        // Online is read only once, at construction; an offline camera gets the note and no stream
        // is opened.
        if (camera.Online) _ = RunLiveAsync();
        else _liveNote.Text = CameraStrings.LiveOffLabel;
    }

    private async Task RunLiveAsync()
    {
        try
        {
            await using Stream stream = await _model.CallBridgeAsync(c => c.OpenStreamAsync(CameraPath("live"), _cts.Token));
            await foreach (byte[] jpeg in MjpegReader.FramesAsync(stream, _cts.Token))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole JPEG during EndInit, so the MemoryStream is not needed
                // afterwards; Freeze makes the bitmap immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(jpeg);
                image.EndInit();
                image.Freeze();
                _live.Source = image;
                _liveNote.Text = "";
            }
            // Reached when the reader ran out of frames without a cancellation, so the stream
            // ended on the bridge's or camera's side.
            if (!_cts.IsCancellationRequested) _liveNote.Text = CameraStrings.LiveUnavailable;
        }
        catch (Exception e) when (!_cts.IsCancellationRequested)
        {
            // The first catch handles only failures while the view is still live; after Dispose,
            // the second catch swallows the exception.
            _log.Warn("viewer", "live: " + e.Message);
            _liveNote.Text = CameraStrings.LiveUnavailable;
        }
        catch (Exception)
        {
        }
    }

    private async Task LoadArchiveAsync()
    {
        try
        {
            List<SegmentFile> segments = await _model.CallBridgeAsync(c =>
                c.GetJsonAsync<List<SegmentFile>>(CameraPath("segments"), _cts.Token));
            _segments.Children.Clear();
            // An empty list shows the note; the loop below then adds nothing.
            if (segments.Count == 0) ArchiveNote(CameraStrings.NoRecordings, null);
            foreach (SegmentFile segment in segments.OrderByDescending(s => s.StartMs))
            {
                // The start time in local time, for example "05.03. 14:07:09".
                string start = DateTimeOffset.FromUnixTimeMilliseconds(segment.StartMs).ToLocalTime()
                    .ToString("dd.MM. HH:mm:ss", CultureInfo.InvariantCulture);
                // The duration is shown in whole seconds by integer division: 59999 ms gives 59.
                var pick = Kit.Button(start + " · " + CameraStrings.SecondsShort(segment.DurationMs / 1000), false,
                    "viewer-segment-" + segment.StartMs, () => _ = PlayAsync(segment));
                pick.HorizontalAlignment = HorizontalAlignment.Stretch;
                pick.Margin = new Thickness(0, 0, 0, 6);
                _segments.Children.Add(pick);
            }
        }
        catch (Exception e) when (!_cts.IsCancellationRequested)
        {
            ArchiveNote(CameraStrings.LoadError, e);
        }
        catch (Exception)
        {
        }
    }

    private async Task PlayAsync(SegmentFile segment)
    {
        // Hides any note from an earlier attempt.
        ArchiveNote(null, null);
        // A fresh, unique temp name for each play, so a new clip never overwrites the file the
        // player may still hold.
        string file = Path.Combine(Path.GetTempPath(), "rennelix-view-" + Guid.NewGuid().ToString("N") + SegmentFile.Extension);
        _clips.Add(file);
        try
        {
            // The range spans the segment, for example StartMs 1000 and DurationMs 60000 give
            // from=1000&to=61000.
            string path = CameraPath($"clip?from={segment.StartMs}&to={segment.StartMs + segment.DurationMs}");
            // Both streams are disposed before Source is set, so the player opens a complete,
            // closed file.
            await using (Stream clip = await _model.CallBridgeAsync(c => c.OpenStreamAsync(path, _cts.Token, untimed: true)))
            await using (FileStream target = File.Create(file))
                await clip.CopyToAsync(target, _cts.Token);
            _player.Source = new Uri(file);
            _player.Play();
        }
        catch (Exception e) when (!_cts.IsCancellationRequested)
        {
            ArchiveNote(CameraStrings.ArchivePlayFailed, e);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>This camera's <paramref name="what"/> on the bridge.</summary>
    private string CameraPath(string what) => $"cameras/{Uri.EscapeDataString(_camera.CameraId)}/{what}";

    /// <summary>
    /// A null text hides the note; an error, when given, is logged either way.
    /// </summary>
    private void ArchiveNote(string? text, Exception? error)
    {
        if (error != null) _log.Warn("viewer", "archive: " + error.Message);
        _archiveNote.Text = text ?? "";
        _archiveNote.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    public void Dispose()
    {
        // Cancelling first ends any pending stream, list or download quietly through the silent
        // catches.
        _cts.Cancel();
        // Closing the player first releases the clip it has open, so that file can be deleted.
        _player.Close();
        foreach (string clip in _clips)
        {
            // An IOException, such as a file still in use, leaves that file on disk without
            // stopping the other deletions.
            try { File.Delete(clip); } catch (IOException) { }
        }
    }
}
