/*
 * Builds the camera screen: a black preview area with a status overlay, a settings gear, a record
 * toggle and a settings sheet over the right side. Preview frames reach OnPreviewFrame and are
 * copied into a bitmap on the dispatcher, with at most one copy queued at a time. A 500 ms timer
 * calls Refresh, which polls the host's runtime and model values to show or hide overlay lines,
 * relabel and restyle the record button, and rebuild the open sheet when settings or bridge state
 * change. Settings and BridgeBlock record the values they drew in the _shown fields, and Own
 * updates that record after each change made from the sheet. Loaded attaches the preview and
 * starts the timer; Unloaded calls Dispose, which undoes both, so the pair can repeat.
 */
using System.Globalization;
using RenneLix.Data;
using RenneLix.Platform;
using RenneLix.Recorder;
using RenneLix.Strings;
using Garvora.UI.Controls;
using Microsoft.Win32;
using FontWeights = System.Windows.FontWeights;
using Size = System.Windows.Size;
using Thickness = System.Windows.Thickness;
using UIElement = System.Windows.UIElement;

namespace RenneLix.Ui;

/// <summary>
/// The app's whole screen.
///
/// Record = preview + status; the settings sheet replaces the preview.
/// This view crosses window hide/show and ends in <see cref="IDisposable.Dispose"/>.
/// </summary>
public sealed class CameraView : UserControl, IDisposable
{
    readonly CameraHost _host;
    readonly CameraWindow _window;
    readonly Image _preview;
    /// <summary>
    /// Created on the first frame and replaced only when the frame size changes.
    /// </summary>
    WriteableBitmap? _bitmap;
    /// <summary>
    /// Set to 1 while a frame copy is queued on the dispatcher and back to 0 once it has run;
    /// frames that arrive while it is 1 are dropped.
    /// </summary>
    int _framePending;

    readonly StackPanel _overlay;
    readonly Ellipse _recDot = new()
    {
        Width = 12,
        Height = 12,
        Fill = Kit.RecRed,
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly TextBlock _recText = new TextBlock
    {
        Foreground = Kit.RecRed,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(8, 0, 0, 0)
    }.TestId("cam-status-rec");
    readonly TextBlock _idleText = new() { Foreground = White(0.8) };
    readonly Ellipse _motionDot = new()
    {
        Width = 10,
        Height = 10,
        Fill = Kit.Amber,
        Margin = new Thickness(12, 0, 6, 0),
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly TextBlock _motionText = new()
    {
        Foreground = Kit.Amber,
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly TextBlock _segText = Small(White(0.7), 2);
    readonly TextBlock _storageText = Small(White(0.8), 4);
    readonly TextBlock _liveText = Small(Kit.Amber, 4);
    readonly TextBlock _retryText = Small(Kit.Amber, 4);
    /// <summary>
    /// Its label and colours follow RecordingRequested, not Recording, so they change as soon as a
    /// request is made.
    /// </summary>
    readonly Button _rec;

    /// <summary>
    /// Added last to the grid, so it draws over the preview, the overlay and both buttons.
    /// </summary>
    readonly Border _sheet;
    readonly ContentControl _sheetContent;
    readonly DispatcherTimer _tick;

    /// <summary>
    /// Holds the bridge section while the sheet is built; it is null after CloseSettings, so
    /// Refresh never rebuilds a section that isn't shown.
    /// </summary>
    ContentControl? _bridgeBlock;
    /// <summary>
    /// Together with the next two fields, this is the state the sheet last drew; Refresh compares
    /// it with current values using Equals.
    /// </summary>
    RenneLix.Recorder.CameraRuntime.Registration? _shownRegistration;
    BridgeConfig? _shownBridge;
    CameraSettings? _shownSettings;

    public CameraView(CameraHost host, CameraWindow window)
    {
        _host = host;
        _window = window;

        _preview = new Image { Stretch = Stretch.Uniform };
        var cameraRoot = new Grid
        {
            Background = System.Windows.Media.Brushes.Black,
            ClipToBounds = true
        };

        // Grid children draw in the order they are added: preview, test caption, overlay, gear,
        // record button, then the sheet on top.
        cameraRoot.Children.Add(_preview);
        if (host.TestSource)
        {
            var feed = Kit.Colored(
                Kit.Caption(CameraStrings.TestSource, 0),
                "Garvora.Brand.TextFaint.Brush");
            feed.Foreground = Kit.Amber;
            feed.HorizontalAlignment = HorizontalAlignment.Center;
            feed.VerticalAlignment = VerticalAlignment.Top;
            feed.Margin = new Thickness(0, 16, 0, 0);
            cameraRoot.Children.Add(feed);
        }
        _overlay = new StackPanel
        {
            Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Kit.Brush(0x8C000000)
        };
        // Must run after _overlay is assigned, because it adds the status rows to it.
        BuildOverlay();
        cameraRoot.Children.Add(_overlay);

        var gear = new Button
        {
            Content = "\uE713",
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 20,
            Foreground = System.Windows.Media.Brushes.White,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Width = 44,
            Height = 44,
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        }.TestId("cam-settings-open");
        // The button's content is a single icon-font glyph, so screen readers get the settings
        // title instead.
        AutomationProperties.SetName(gear, CameraStrings.SettingsTitle);
        gear.Click += (_, _) => OpenSettings();
        cameraRoot.Children.Add(gear);

        _rec = new Button
        {
            MinHeight = 52,
            MinWidth = 220,
            Padding = new Thickness(24, 8, 24, 8),
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(24)
        }.TestId("cam-rec-toggle");
        // Requests the opposite of the requested state rather than the actual one, so a second
        // click while a start is still pending asks to stop.
        _rec.Click += (_, _) =>
            _host.Model.SetRecording(!_host.Runtime.RecordingRequested.Value);
        cameraRoot.Children.Add(_rec);

        _sheetContent = new ContentControl();
        _sheet = new Border
        {
            Width = 440,
            HorizontalAlignment = HorizontalAlignment.Right,
            Visibility = Visibility.Collapsed,
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20, 16, 20, 24),
                Content = _sheetContent
            }
        };
        // A resource reference rather than a fixed brush, so the sheet follows resource changes
        // made after it is built.
        _sheet.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        cameraRoot.Children.Add(_sheet);

        Content = cameraRoot;

        // Bound to this view's dispatcher at Background priority; it doesn't run until Loaded
        // starts it.
        _tick = new DispatcherTimer(
            TimeSpan.FromMilliseconds(500),
            DispatcherPriority.Background,
            (_, _) => Refresh(),
            Dispatcher);

        // Loaded can fire again after Unloaded when the window is shown again, so the preview is
        // re-attached and the timer restarted each time.
        Loaded += (_, _) =>
        {
            host.Preview.Attach(OnPreviewFrame);
            _tick.Start();
            Refresh();
        };
        // Dispose only stops the timer and detaches the preview, which the next Loaded restores.
        Unloaded += (_, _) => Dispose();
        // The record button has no content yet, so this first pass sets its label and style before
        // the view is shown.
        Refresh();
    }

    void OnPreviewFrame(byte[] bgra, int w, int h, int stride)
    {
        // Exchange sets the flag and returns its old value. If frames A, B and C arrive before the
        // dispatcher runs, A is queued and B and C are dropped.
        if (Interlocked.Exchange(ref _framePending, 1) == 1) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            try
            {
                // True on the first frame or when the resolution changes; the Image must then be
                // pointed at the new bitmap.
                if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
                {
                    // Bgra32 takes four bytes per pixel, matching the buffer layout the callback
                    // receives.
                    _bitmap = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
                    _preview.Source = _bitmap;
                }
                // Copies the whole frame; stride is the source row length in bytes and may be
                // larger than w × 4.
                _bitmap.WritePixels(new Int32Rect(0, 0, w, h), bgra, stride, 0);
            }
            finally
            {
                // Cleared in finally, so a throwing copy can't leave the flag at 1 and freeze the
                // preview.
                Volatile.Write(ref _framePending, 0);
            }
        });
    }

    /// <summary>
    /// The top row holds the recording and idle indicators plus motion; Refresh shows only the
    /// subset that fits the current state.
    /// </summary>
    void BuildOverlay()
    {
        _recText.Text = CameraStrings.StatusRec;
        AutomationProperties.SetName(_recText, CameraStrings.StatusRec);
        _idleText.Text = CameraStrings.StatusIdle;
        _motionText.Text = CameraStrings.MotionDetected;
        _liveText.Text = CameraStrings.LiveUnavailable;

        var top = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var e in new UIElement[] { _recDot, _recText, _idleText, _motionDot, _motionText })
            top.Children.Add(e);
        _overlay.Children.Add(top);
        foreach (var e in new UIElement[] { _segText, _storageText, _liveText, _retryText })
            _overlay.Children.Add(e);
        // Covers the top row and the four small lines. It sets 10 on each side, keeps each child's
        // own top margin and adds 6 for the top row: _segText gets (10, 2, 10, 0) and the top row
        // gets (10, 6, 10, 0).
        foreach (FrameworkElement child in _overlay.Children)
        {
            child.Margin = new Thickness(10, child.Margin.Top + (ReferenceEquals(child, top) ? 6 : 0), 10, 0);
        }
        // Added after the loop so this bottom spacer keeps its zero margin.
        _overlay.Children.Add(new Border { Height = 6 });
    }

    static void Show(UIElement e, bool on) =>
        e.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A null text hides the line; the Text is written only when it differs, so the unchanged value
    /// written on every tick isn't reassigned.
    /// </summary>
    static void SetText(TextBlock t, string? text)
    {
        Show(t, text != null);
        if (text != null && t.Text != text) t.Text = text;
    }

    /// <summary>
    /// Polls current values on every tick rather than subscribing, so each change shows within
    /// about 500 ms.
    /// </summary>
    void Refresh()
    {
        var runtime = _host.Runtime;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var rec = runtime.Recording.Value;
        Show(_recDot, rec);
        Show(_recText, rec);
        Show(_idleText, !rec);
        // Motion shows for five seconds after the last event. With now = 10,000, m = 6,000 gives
        // 4,000 and shows it; m = 4,000 gives 6,000 and hides it. A timestamp in the future gives
        // a negative value and also hides it.
        var moving = runtime.LastMotionMs.Value is { } m && now - m is >= 0 and <= 5000;
        Show(_motionDot, moving);
        Show(_motionText, moving);
        // Invariant culture with HH gives 24-hour digits whatever the user's locale is.
        SetText(_segText, runtime.CurrentSegmentStartMs.Value is { } s
            ? CameraStrings.SegmentLabel + ": " +
              DateTimeOffset.FromUnixTimeMilliseconds(s).ToLocalTime()
                  .ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            : null);
        SetText(_storageText, CameraStrings.StorageUsage(
            Formats.Bytes(runtime.BytesUsed.Value), Formats.Bytes(runtime.LimitBytes.Value)));
        // The live-unavailable warning appears only while the service is running.
        Show(_liveText, !runtime.LiveAvailable.Value && runtime.ServiceRunning.Value);
        SetText(_retryText, runtime.RetryingInMs.Value is { } r
            ? CameraStrings.ReconnectingIn(r / 1000) : null);

        var requested = runtime.RecordingRequested.Value;
        var label = requested ? CameraStrings.StopRecording : CameraStrings.StartRecording;
        // Content starts as null, so this runs on the first Refresh and then once per change of
        // request state, not on every tick.
        if (!Equals(_rec.Content, label))
        {
            _rec.Content = label;
            AutomationProperties.SetName(_rec, label);
            // Recording-red owns this button while recording; otherwise the
            // primary button style applies.
            if (requested)
            {
                _rec.Style = null;
                _rec.Background = Kit.RecRed;
                _rec.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                // Local values outrank style setters, so the red and white must be cleared or they
                // would hide the primary style.
                _rec.ClearValue(Control.BackgroundProperty);
                _rec.ClearValue(Control.ForegroundProperty);
                _rec.SetResourceReference(Control.StyleProperty, "Garvora.Style.PrimaryButton");
            }
        }

        // Checked only while the sheet is visible; a closed sheet is rebuilt fresh by OpenSettings
        // anyway.
        if (_sheet.Visibility == Visibility.Visible)
        {
            // Bridge/settings changes while the sheet is open must surface.
            if (!Equals(_shownSettings, _host.Model.Settings.Value))
            {
                // A full rebuild replaces every control, including the name box, which gets the
                // saved name again; it also replaces _bridgeBlock.
                _sheetContent.Content = Settings();
            }
            else if (_bridgeBlock != null && (
                !Equals(_shownRegistration, runtime.Bridge.Value) ||
                !Equals(_shownBridge, _host.Model.Bridge.Value)))
            {
                _bridgeBlock.Content = BridgeBlock();
            }
        }
    }

    /// <summary>
    /// Alpha goes in the top byte over white: White(0.8) gives (uint)204 &lt;&lt; 24 | 0xFFFFFF =
    /// 0xCCFFFFFF, and 0.7 × 255 = 178.5 truncates to 178.
    /// </summary>
    static System.Windows.Media.SolidColorBrush White(double a) =>
        Kit.Brush((uint)(a * 255) << 24 | 0xFFFFFFu);

    static TextBlock Small(System.Windows.Media.Brush fg, double top) =>
        new()
        {
            Foreground = fg,
            FontSize = 12,
            Margin = new Thickness(0, top, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

    // ---- settings sheet ----------------------------------------------------

    void OpenSettings()
    {
        // Built fresh on each open, so the sheet starts from current model values.
        _sheetContent.Content = Settings();
        _sheet.Visibility = Visibility.Visible;
    }

    void CloseSettings()
    {
        // The content stays in place while hidden; Refresh skips it until the next open rebuilds
        // it.
        _sheet.Visibility = Visibility.Collapsed;
        _bridgeBlock = null;
    }

    StackPanel Settings()
    {
        var m = _host.Model;
        var s = m.Settings.Value;
        // Recorded before the controls are built; every starting value below comes from this same
        // snapshot s.
        _shownSettings = s;
        var panel = new StackPanel();

        var header = new DockPanel();
        // Docked right and added before the title, because DockPanel's last child fills the
        // remaining width by default.
        var close = Kit.TextButton(CameraStrings.Close, null, CloseSettings);
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(Kit.Text(CameraStrings.SettingsTitle, "Garvora.Text.Title", 0));
        panel.Children.Add(header);

        TextBox name = new()
        {
            Text = s.Name,
            MinHeight = 36,
            Margin = new Thickness(0, 4, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(name, CameraStrings.SettingCameraName);
        panel.Children.Add(Kit.Label(CameraStrings.SettingCameraName, 16));
        panel.Children.Add(name);
        // The name is applied only when Save is clicked, not on each keystroke.
        panel.Children.Add(Kit.TextButton(CameraStrings.Save, null, () => Own(() => m.SetName(name.Text))));

        panel.Children.Add(Kit.Label(CameraStrings.SettingSegmentLength, 12));
        panel.Children.Add(Kit.Segmented(
            CameraSettingsWire.Segments, s.Segment,
            v => CameraStrings.SecondsShort(CameraSettingsWire.Seconds(v)),
            v => Own(() => m.SetSegment(v)), "seg"));
        panel.Children.Add(Kit.Label(CameraStrings.SettingQuality, 12));
        panel.Children.Add(Kit.Segmented(
            CameraSettingsWire.Qualities, s.Quality,
            v => v switch
            {
                VideoQuality.Sd => CameraStrings.QualitySd,
                VideoQuality.Fhd => CameraStrings.QualityFhd,
                _ => CameraStrings.QualityHd
            },
            v => Own(() => m.SetQuality(v)), "quality"));
        panel.Children.Add(Kit.Label(CameraStrings.SettingFrameRate, 12));
        panel.Children.Add(Kit.Segmented(
            CameraSettingsWire.FpsChoices, s.Fps,
            v => CameraStrings.FpsShort(CameraSettingsWire.Fps(v)),
            v => Own(() => m.SetFps(v)), "fps"));
        panel.Children.Add(Kit.Label(CameraStrings.SettingCompression, 12));
        panel.Children.Add(Kit.Segmented(
            CameraSettingsWire.BitrateModes, s.BitrateMode,
            v => v switch
            {
                BitrateMode.Eco => CameraStrings.CompressionEco,
                BitrateMode.Quality => CameraStrings.CompressionQuality,
                _ => CameraStrings.CompressionBalanced
            },
            v => Own(() => m.SetBitrateMode(v)), "bitrate"));
        panel.Children.Add(Kit.Label(CameraStrings.SettingArchiveSize, 12));
        var archiveNote = Kit.Caption(CameraStrings.GbShort(CameraSettingsWire.Gib(s.Archive)), 4);
        var estimate = Kit.Colored(
            Kit.Caption(CameraStrings.EstimatedArchive(Formats.EstimatedArchiveHours(s)), 0),
            "Garvora.Brand.Brand.Brush");
        // Reads m.Settings.Value again instead of using s, because s stays fixed at the value the
        // sheet was built with.
        RoutedEventHandler refreshEstimate = (_, _) =>
        {
            var cur = m.Settings.Value;
            archiveNote.Text = CameraStrings.GbShort(CameraSettingsWire.Gib(cur.Archive));
            estimate.Text = CameraStrings.EstimatedArchive(Formats.EstimatedArchiveHours(cur));
        };
        panel.Children.Add(Kit.Segmented(
            CameraSettingsWire.Archives, s.Archive,
            v => CameraSettingsWire.Gib(v).ToString(CultureInfo.InvariantCulture),
            v => { Own(() => m.SetArchive(v)); refreshEstimate(null!, null!); }, "archive"));
        panel.Children.Add(archiveNote);
        panel.Children.Add(estimate);
        // Of the WrapPanel children so far, the first four are the segment, quality, frame-rate
        // and compression bars, and the fifth, the archive bar, refreshes itself. Adding a bar
        // above these would change which four are hooked.
        foreach (var bar in panel.Children.OfType<WrapPanel>().Take(4))
            foreach (var radio in bar.Children.OfType<RadioButton>())
                radio.Checked += refreshEstimate;

        panel.Children.Add(Kit.Label(CameraStrings.SettingMotion, 12));
        panel.Children.Add(Kit.Segmented(
            CameraSettingsWire.MotionModes, s.MotionMode,
            v => v switch
            {
                MotionMode.Off => CameraStrings.MotionOff,
                MotionMode.Only => CameraStrings.MotionOnly,
                _ => CameraStrings.MotionSmart
            },
            v => Own(() => m.SetMotionMode(v)), "motion"));
        panel.Children.Add(Kit.Switch(CameraStrings.SettingAudio, null, s.AudioOn, null,
            v => Own(() => m.SetAudioOn(v))));

        // Select the saved device, else the saved lens's first row, else the
        // first available device.
        panel.Children.Add(Kit.Label(CameraStrings.SettingCamera, 12));
        // With no devices, selectedDevice ends up null; the choice saves both the lens and the
        // device id.
        var devices = _host.Runtime.AvailableDevices.Value;
        var selectedDevice = devices.FirstOrDefault(d => d.Id == _host.Prefs.DeviceId) ??
                             devices.FirstOrDefault(d => d.Lens == s.Lens) ??
                             devices.FirstOrDefault();
        panel.Children.Add(Kit.Segmented(
            devices, selectedDevice,
            d => d.Name + " · " + LensName(d.Lens),
            d => Own(() => m.SetLens(d.Lens, d.Id)), "lens"));

        // Account.
        panel.Children.Add(Kit.Label(CameraStrings.AccountSection, 16));
        panel.Children.Add(AccountBlock());

        // Bridge.
        panel.Children.Add(Kit.Label(CameraStrings.BridgeSection, 16));
        // Kept so Refresh can swap only this section when the bridge changes.
        _bridgeBlock = new ContentControl { Content = BridgeBlock() };
        panel.Children.Add(_bridgeBlock);

        // Reliability.
        panel.Children.Add(Kit.Label(CameraStrings.ReliabilitySection, 16));
        var restart = Kit.Button(CameraStrings.RestartCameraAction, false, "cam-restart", m.RequestRestart);
        restart.HorizontalAlignment = HorizontalAlignment.Stretch;
        restart.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(restart);
        panel.Children.Add(Autostart());
        panel.Children.Add(Kit.Switch(CameraStrings.SettingWifiKeepAlive,
            CameraStrings.SettingWifiKeepAliveHint, _host.Prefs.KeepAwake, "cam-settings-wifi-keep-alive",
            v => { _host.Prefs.KeepAwake = v; _host.Reconcile(); }));
        panel.Children.Add(Kit.Switch(CameraStrings.SettingBackgroundMode,
            CameraStrings.SettingBackgroundModeHint, _host.Prefs.BackgroundMode, "cam-settings-background-mode",
            v =>
            {
                _host.Prefs.BackgroundMode = v;
                // Same order here: the preference is stored first, then the window is told that it
                // changed.
                _window.OnBackgroundModeChanged();
            }));

        var switchMode = Kit.TextButton(CameraStrings.SwitchMode, null, () =>
        {
            // The sheet closes before the mode changes.
            CloseSettings();
            m.SetMode(AppMode.Viewer);
        });
        switchMode.HorizontalAlignment = HorizontalAlignment.Stretch;
        switchMode.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(switchMode);
        return panel;
    }

    /// <summary>
    /// Runs a change made from the sheet and then records the resulting settings as shown, so
    /// Refresh doesn't treat the user's own edit as an outside change and rebuild the sheet under
    /// the control just clicked.
    /// </summary>
    void Own(Action change)
    {
        change();
        _shownSettings = _host.Model.Settings.Value;
    }

    /// <summary>
    /// Any lens other than Front or External is labelled as the back lens.
    /// </summary>
    static string LensName(LensChoice l) => l switch
    {
        LensChoice.Front => CameraStrings.LensFront,
        LensChoice.External => CameraStrings.LensExternal,
        _ => CameraStrings.LensBack
    };

    // ---- sheet sections ----------------------------------------------------

    StackPanel AccountBlock()
    {
        var m = _host.Model;
        var panel = new StackPanel();
        // Chosen when the sheet is built; Refresh doesn't watch SignedIn, so this section only
        // changes on a full rebuild.
        if (m.SignedIn.Value)
        {
            panel.Children.Add(Kit.Text(CameraStrings.AccountSignedIn, "Garvora.Text.Body", 4).TestId("cam-account-state"));
            var signOut = Kit.Button(CameraStrings.AccountSignOut, false, "cam-account-sign-out", async () =>
            {
                CloseSettings();
                // The sheet is closed before the sign-out is awaited.
                await _window.SignOutAsync();
            });
            signOut.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(signOut);
        }
        else
        {
            panel.Children.Add(Kit.Text(CameraStrings.AccountSignedOut, "Garvora.Text.Body", 4).TestId("cam-account-state"));
            var signIn = Kit.Button(CameraStrings.AccountSignIn, false, "cam-account-sign-in", () =>
            {
                CloseSettings();
                m.OpenSignIn();
            });
            signIn.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(signIn);
        }
        return panel;
    }

    /// <summary>
    /// Records the registration and the bridge it draws, so Refresh can tell when either has
    /// changed.
    /// </summary>
    StackPanel BridgeBlock()
    {
        var m = _host.Model;
        var registration = _host.Runtime.Bridge.Value;
        var bridge = m.Bridge.Value;
        _shownRegistration = registration;
        _shownBridge = bridge;
        var panel = new StackPanel();
        // With no paired bridge, only a pairing prompt is shown; the registration isn't read.
        if (bridge == null)
        {
            panel.Children.Add(Kit.Text(CameraStrings.NotPaired, "Garvora.Text.Body", 4));
            var pair = Kit.Button(CameraStrings.PairBridgeAction, false, "cam-bridge-pair-open", () =>
            {
                CloseSettings();
                m.OpenPairing();
            });
            pair.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(pair);
            return panel;
        }

        panel.Children.Add(Kit.Text(CameraStrings.PairedAt($"{bridge.Host}:{bridge.Port}"), "Garvora.Text.Body", 4));
        panel.Children.Add(Kit.Colored(
                Kit.Caption(registration.Online ? CameraStrings.StatusOnline : CameraStrings.StatusOffline, 0),
                registration.Online ? "Garvora.Brand.Brand.Brush" : "Garvora.Brand.Danger.Brush")
            .TestId("cam-bridge-online"));
        // A null status means no video line is shown.
        if (CameraAppModel.VideoStatusOf(registration) is { } status)
        {
            // Only Secure counts as ready: it gets the muted colour and the secure test id, and
            // every other status gets the danger colour.
            var ready = status == VideoStatus.Secure;
            string text;
            switch (status)
            {
                case VideoStatus.Secure: text = CameraStrings.VideoSecure; break;
                case VideoStatus.BridgeOld: text = CameraStrings.VideoBridgeOld; break;
                case VideoStatus.NeedsTlsPair: text = CameraStrings.VideoNeedsTlsPair; break;
                case VideoStatus.ServerUnavailable: text = CameraStrings.VideoServerUnavailable; break;
                case VideoStatus.OwnedByOtherDevice: text = CameraStrings.CameraOwnedByOtherDevice; break;
                case VideoStatus.TransferPending: text = CameraStrings.CameraTransferPending; break;
                // Any status not listed above shows the camera-limit text.
                default: text = CameraStrings.CameraLimit; break;
            }
            panel.Children.Add(Kit.Colored(
                    Kit.Caption(text, 0),
                    ready ? "Garvora.Brand.TextMuted.Brush" : "Garvora.Brand.Danger.Brush")
                .TestId(ready ? "cam-bridge-video-secure" : "cam-bridge-video-blocked"));
        }
        var unpair = Kit.Button(CameraStrings.UnpairBridge, false, "cam-bridge-unpair", m.UnpairBridge);
        unpair.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(unpair);
        return panel;
    }

    UIElement Autostart()
    {
        // The no-op callback leaves all changes to the Click handler below; the switch stays
        // disabled until the real state has been read.
        var sw = Kit.Switch(CameraStrings.SettingAutostart, CameraStrings.SettingAutostartHint,
            _host.Prefs.Autostart, "cam-settings-autostart", _ => { });
        sw.IsEnabled = false;
        // Each Loaded reads the actual autostart state, which can differ from the stored
        // preference and wins over it.
        sw.Loaded += async (_, _) => ApplyState(await CameraAutostart.GetAsync());
        sw.Click += async (_, _) =>
        {
            var want = sw.IsChecked == true;
            // Disabled while the change is in progress so repeated clicks can't overlap;
            // ApplyState enables it again according to CanChange.
            sw.IsEnabled = false;
            // The preference keeps the wanted value even if SetAsync reports a different result.
            _host.Prefs.Autostart = want;
            ApplyState(await CameraAutostart.SetAsync(want));
        };
        sw.Margin = new Thickness(0, 16, 0, 6);
        return sw;

        void ApplyState(AutostartState st)
        {
            // The check mark shows the reported state rather than the click.
            sw.IsChecked = st.Enabled;
            sw.IsEnabled = st.CanChange;
        }
    }

    /// <summary>
    /// Not final: Unloaded calls it, and a later Loaded attaches the preview and starts the timer
    /// again.
    /// </summary>
    public void Dispose()
    {
        _tick.Stop();
        _host.Preview.Attach(null);
    }
}
