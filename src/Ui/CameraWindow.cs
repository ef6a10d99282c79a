/*
 * Main window that shows one screen at a time, chosen from the model's state, with a pairing
 * certificate card laid over it and a tray icon beside it. Each model change queues a Render on
 * the dispatcher. Render replaces the screen only when the screen kind changes, and disposes the
 * old one. The sign-in screen is held back until the saved session has been restored after Loaded.
 * Closing either hides the window to the tray (camera mode with background mode on) or runs Exit,
 * which tears down the screen and tray and shuts the application down.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.Session;
using RenneLix.Data;
using RenneLix.Strings;
using RenneLix.Viewer;
using Garvora.Core.Config;
using Garvora.Core.Support;
using Garvora.Device.Bridge;
using Garvora.Device.UI;
using Garvora.UI.Controls;

namespace RenneLix.Ui;

public sealed class CameraWindow : Window
{
    /// <summary>
    /// One client shared by every window for the lazy lookup of bridge suggestions. It is created
    /// on first use and has an 8-second timeout.
    /// </summary>
    private static readonly Lazy<HttpClient> SuggestHttp = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(8) });

    private readonly CameraHost _host;
    private readonly ICoreLog _log;
    private readonly Grid _root = new();
    private readonly ContentControl _screen = new();
    private readonly LanPairStatus _certCard;
    private readonly CameraTray _tray;
    /// <summary>
    /// Stays null until the first screen is built, so the first Render that passes the sign-in gate
    /// always builds one.
    /// </summary>
    private CameraScreenKind? _kind;
    /// <summary>
    /// Set once by Exit. It makes Exit idempotent and lets OnClosing allow the close that Exit
    /// itself starts.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// True when Exit was reached from the Closing event, so Exit skips Close.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Stays false until RestoreAccountAsync finishes, whether it succeeds or fails. Until then
    /// Render refuses to show the sign-in screen.
    /// </summary>
    private bool _accountReady;

    public CameraWindow(CameraHost host, ICoreLog log)
    {
        _host = host;
        _log = log;
        Title = CameraStrings.AppTitle;
        Width = 1100;
        Height = 760;
        MinWidth = 560;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _root.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.Bg.Brush");
        _root.Children.Add(new ScreenScaffold { ShowHeader = false, Content = _screen });
        // The card sits in the same Grid cell as the scaffold and is aligned to the top, so it
        // overlays the current screen. Its first callback does nothing.
        _certCard = new LanPairStatus("cam-pair", _ => { }, host.Model.RepairBridge)
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16),
            MaxWidth = 560,
        };
        _root.Children.Add(_certCard);
        Content = _root;

        // The tray's two callbacks reopen the window and run the full Exit.
        _tray = new CameraTray(host, () => BringToFront(), () => Exit());

        CameraAppModel m = host.Model;
        // Post only queues Render with BeginInvoke, so these events can be raised from any thread.
        // Several changes in a row each queue their own Render.
        m.Mode.Changed += _ => Post();
        m.Bridge.Changed += _ => Post();
        m.PairSkipped.Changed += _ => Post();
        m.Repairing.Changed += _ => Post();
        m.SignedIn.Changed += _ => Post();
        m.SignInSkipped.Changed += _ => Post();
        m.SigningIn.Changed += _ => Post();
        m.SelectedCamera.Changed += _ => Post();
        m.Pair.Changed += _ => Post();
        // A change in recording state refreshes only the tray. The screen is left as it is.
        host.Runtime.Recording.Changed += _ => Dispatcher.BeginInvoke(_tray.Refresh);
        // Re-rendering on activation re-reads CameraGranted, which Render passes to the model's
        // screen choice.
        Activated += (_, _) => Render();
        Closing += OnClosing;

        // This Render runs before the session is restored. If the model asks for sign-in, it
        // returns early and the screen stays empty.
        Render();
        Loaded += async (_, _) => await RestoreAccountAsync();
    }

    /// <summary>Сессия поднимается асинхронно; до её конца вход не визуализируем,
    /// чтобы не моргать экраном входа на уже вошедшем аккаунте.</summary>
    private async Task RestoreAccountAsync()
    {
        try
        {
            await _host.Auth.Sessions.RestoreAsync();
            // The model is told about sign-in only when the restored session is actually signed
            // in.
            if (await _host.Auth.Sessions.IsSignedInAsync())
            {
                _host.Model.SignInCompleted();
            }
        }
        catch (Exception ex)
        {
            _log.Warn("auth", "восстановление сессии: " + ex.Message);
        }
        // The gate opens even after a failed restore, so a broken session falls through to the
        // sign-in screen.
        _accountReady = true;
        Render();
    }

    /// <summary>Выход из аккаунта. Локальная часть — <see cref="CameraAppModel.SignedOut"/>.</summary>
    public async Task SignOutAsync()
    {
        try
        {
            await _host.Auth.Gateway.SignOutAsync();
        }
        catch (Exception ex)
        {
            _log.Warn("auth", "выход: " + ex.Message);
        }
        // Local sign-out runs even when the remote call failed, so the UI always leaves the
        // account.
        _host.Model.SignedOut();
    }

    private void Post()
    {
        Dispatcher.BeginInvoke(Render);
    }

    /// <summary>Все машины рабочего места видны аккаунту — они же и мосты точки.</summary>
    private async Task<IReadOnlyList<LanBridgeSuggestion>?> AccountBridgesAsync(CancellationToken ct)
    {
        try
        {
            var session = _host.Auth.Sessions;
            // The method returns null when nobody is signed in, when there is no token, or on any
            // failure. Only cancellation propagates to the caller. The log records just the
            // exception type name.
            if (!await session.IsSignedInAsync(ct))
            {
                return null;
            }
            string? token = await session.CurrentIdTokenAsync(ct);
            if (token is null)
            {
                return null;
            }
            BrandInfo brand = await session.BrandAsync(ct);
            return await LanBridgeSuggest.FetchAsync(SuggestHttp.Value, brand.ApiBase, token, null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("lan", "мосты точки: " + ex.GetType().Name);
            return null;
        }
    }

    public void Render()
    {
        bool granted = _host.CameraGranted;
        CameraScreenKind kind = _host.Model.Screen(granted);
        // Reconcile runs on every Render, including the early return below.
        _host.Reconcile();
        // Пока сессия не поднялась, держимся текущего экрана, а не вход: иначе
        // уже вошедшего гоняли бы ко входу и обратно.
        if (kind == CameraScreenKind.SignIn && !_accountReady)
        {
            return;
        }
        // A view is rebuilt only when the kind changes, so repeated Renders keep the same view and
        // its state. The outgoing view is disposed if it implements IDisposable.
        if (kind != _kind)
        {
            (_screen.Content as IDisposable)?.Dispose();
            _kind = kind;
            _screen.Content = Build(kind);
            _log.Info("nav", kind.ToString());
        }
        CameraAppModel m = _host.Model;
        // The certificate card is re-rendered from the current pairing value every time it is
        // shown. Otherwise it is collapsed.
        if (m.ShowCertChanged)
        {
            _certCard.Render(m.Pair.Value);
            _certCard.Visibility = Visibility.Visible;
        }
        else
        {
            _certCard.Visibility = Visibility.Collapsed;
        }
        _tray.Refresh();
    }

    private UIElement Build(CameraScreenKind kind)
    {
        CameraAppModel m = _host.Model;
        // In viewer mode the Pair screen offers no skip, and the mode switch always targets the
        // other mode.
        bool viewer = m.Mode.Value == AppMode.Viewer;
        return kind switch
        {
            CameraScreenKind.ModePicker => new ModePickerView(m.SetMode),
            CameraScreenKind.SignIn => new CameraSignInView(_host),
            CameraScreenKind.Pair => new PairView(m, "", 9101,
                viewer ? null : m.SkipPairing, onCancel: null,
                onSwitchMode: () => m.SetMode(viewer ? AppMode.Camera : AppMode.Viewer),
                suggest: AccountBridgesAsync),
            CameraScreenKind.Repair => new PairView(m, m.Bridge.Value?.Host ?? "",
                m.Bridge.Value?.Port ?? 9101,
                onSkip: null, onCancel: m.CancelRepair, onSwitchMode: null),
            CameraScreenKind.Permission => new PermissionView(),
            CameraScreenKind.Camera => new CameraView(_host, this),
            CameraScreenKind.ViewerList => new ViewerListView(m),
            CameraScreenKind.ViewerDetail => new ViewerDetailView(m, m.SelectedCamera.Value, _log),
            _ => new Grid(),
        };
    }

    public void OnBackgroundModeChanged()
    {
        Render();
    }

    public void BringToFront()
    {
        // A window hidden to the tray is shown again and a minimized one is restored before
        // activation.
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        Render();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // This close was started by Exit, so it must go through.
        if (_exiting)
        {
            return;
        }
        // Only camera mode with background mode turned on keeps running. The close is cancelled
        // and the window hides behind a tray hint.
        if (_host.Model.Mode.Value == AppMode.Camera && _host.Prefs.BackgroundMode)
        {
            e.Cancel = true;
            Hide();
            _tray.Hint();
            _log.Info("window", "окно скрыто в область уведомлений, запись продолжается");
            return;
        }
        // The window is closing already, so Exit must not call Close again (WPF throws on that).
        _closing = true;
        Exit();
    }

    public void Exit()
    {
        if (_exiting)
        {
            return;
        }
        // The flag is set before any teardown, so the Close below and any repeated call return at
        // once.
        _exiting = true;
        (_screen.Content as IDisposable)?.Dispose();
        _tray.Dispose();
        if (!_closing)
        {
            Close();
        }
        // Shutdown ends the application even though the window may already be closed.
        Application.Current.Shutdown();
    }
}
