/*
 * Builds the bridge pairing screen: host, port and PIN fields, a suggestions list, a status strip
 * and the Pair button, all driven by the model's Pair state. Every change to that state, the host
 * text or the PIN runs Refresh. Refresh locks the inputs while pairing is busy or a fingerprint
 * awaits confirmation, and enables Pair only for a non-blank host and a 4–6 digit PIN. Pair hands
 * the model the trimmed host, a checked port and the PIN. An optional suggestion source loads in
 * the background; Dispose cancels it and unsubscribes from the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RenneLix.Strings;
using Garvora.Device.Bridge;
using Garvora.Device.UI;
using Garvora.UI.Controls;

namespace RenneLix.Ui;

/// <summary>
/// Connect to the WLAN bridge.
/// </summary>
/// <remarks>
/// Pairing goes through <see cref="CameraAppModel.PairBridge"/> and the fingerprint is
/// confirmed through the shared <see cref="LanPairStatus"/> strip. Skipping leaves the
/// camera without a server. The copy comes from <see cref="CameraStrings"/>.
/// </remarks>
public sealed class PairView : UserControl, IDisposable
{
    readonly CameraAppModel _model;
    readonly TextBox _host;
    readonly TextBox _port;
    readonly PasswordBox _pin;
    readonly LanPairStatus _status;
    readonly Button _action;
    /// <summary>
    /// Secondary buttons (skip, switch mode) that Refresh disables along with the inputs while
    /// locked; they are added through Lock during construction.
    /// </summary>
    readonly List<Button> _lockable = [];
    readonly Action<LanPairState> _onPair;
    readonly LanBridgeSuggestions _suggestions;
    /// <summary>
    /// Owned by the view: its token goes to the suggestion source, and Dispose cancels it so a late
    /// result is not rendered.
    /// </summary>
    readonly CancellationTokenSource _cts = new();

    public PairView(
        CameraAppModel model,
        string initialHost,
        int initialPort,
        Action? onSkip,
        Action? onCancel,
        Action? onSwitchMode,
        Func<CancellationToken, Task<IReadOnlyList<LanBridgeSuggestion>>>? suggest = null
    )
    {
        _model = model;

        var column = new StackPanel();
        column.Children.Add(Kit.Text(CameraStrings.PairTitle, "Garvora.Text.Headline", 0));
        column.Children.Add(Kit.Text(CameraStrings.PairHint, "Garvora.Text.Body", 8));

        _host = Field(CameraStrings.BridgeHostLabel, initialHost, "cam-pair-host");
        _port = Field(CameraStrings.BridgePortLabel, initialPort.ToString(CultureInfo.InvariantCulture), "cam-pair-port");
        // Drops typed characters that aren't ASCII digits; the PIN box below applies the same
        // filter.
        _port.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);

        // Six characters at most. Never echoed back.
        _pin = new PasswordBox { MaxLength = 6, MinHeight = 36, Margin = new Thickness(0, 4, 0, 0) }
                   .TestId("cam-pair-pin");
        AutomationProperties.SetName(_pin, CameraStrings.BridgePinLabel);
        _pin.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);

        // Suggestions, not auto-connect: picking one fills the host and Pair still waits for the code.
        _suggestions = new LanBridgeSuggestions("cam-pair",
            b => _host.Text = b.Host) { Margin = new Thickness(0, 16, 0, 0) };
        column.Children.Add(_suggestions);

        column.Children.Add(Kit.Label(CameraStrings.BridgeHostLabel, 20));
        column.Children.Add(_host);

        var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // Three columns: 120 DIP for the port, a 12 DIP gutter, and the rest for the PIN; the port
        // stack stays in the default column 0.
        row.ColumnDefinitions.Add(new() { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(12) });
        row.ColumnDefinitions.Add(new());
        var portCol = new StackPanel();
        portCol.Children.Add(Kit.Label(CameraStrings.BridgePortLabel, 0));
        portCol.Children.Add(_port);
        var pinCol = new StackPanel();
        pinCol.Children.Add(Kit.Label(CameraStrings.BridgePinLabel, 0));
        pinCol.Children.Add(_pin);
        Grid.SetColumn(pinCol, 2);
        row.Children.Add(portCol);
        row.Children.Add(pinCol);
        column.Children.Add(row);

        // The strip's confirm callback is forwarded to the model's fingerprint confirmation.
        _status = new LanPairStatus("cam-pair",
            m => model.ConfirmBridgeFingerprint(m), null) { Margin = new Thickness(0, 12, 0, 0) };
        column.Children.Add(_status);

        _action = Kit.Button(CameraStrings.PairAction, true, "cam-pair-action", Pair);
        _action.HorizontalAlignment = HorizontalAlignment.Stretch;
        _action.MinHeight = 44;
        _action.Margin = new Thickness(0, 20, 0, 0);
        column.Children.Add(_action);
        if (onSkip is not null)
            column.Children.Add(Lock(Kit.TextButton(
                CameraStrings.RecordWithoutBridge, "cam-pair-skip", onSkip)));
        if (onCancel is not null)
            column.Children.Add(Kit.TextButton(CameraStrings.Back, "cam-pair-cancel", onCancel));
        if (onSwitchMode is not null)
            column.Children.Add(Lock(Kit.TextButton(
                CameraStrings.SwitchMode, null, onSwitchMode)));
        // Secondary buttons stack with tight spacing; the primary action keeps its 20 DIP.
        foreach (var button in column.Children.OfType<Button>().Skip(1))
            button.Margin = new Thickness(0, 8, 0, 0);

        Content = Kit.Centered(column, 420);
        this.TestId("cam-pair-screen");

        // Host and PIN edits only change whether Pair is enabled, so they re-run Refresh with the
        // model's current state.
        _host.TextChanged += (_, _) => Refresh(_model.Pair.Value);
        _pin.PasswordChanged += (_, _) => Refresh(_model.Pair.Value);
        // Model changes may arrive off the UI thread, so the handler posts Refresh through the
        // Dispatcher. It is kept in a field so that Dispose can remove the same delegate.
        _onPair = s => Dispatcher.BeginInvoke(() => Refresh(s));
        model.Pair.Changed += _onPair;
        // Initial pass so the controls match the state that exists before the first change event.
        Refresh(model.Pair.Value);

        if (suggest is not null)
            _ = LoadSuggestionsAsync(suggest);
    }

    /// <summary>
    /// Bridges offered as host suggestions. A single suggestion fills an empty host field;
    /// Pair still waits for the operator and the code. A <c>null</c> list is ignored.
    /// </summary>
    private async Task LoadSuggestionsAsync(
        Func<CancellationToken, Task<IReadOnlyList<LanBridgeSuggestion>>> suggest)
    {
        IReadOnlyList<LanBridgeSuggestion>? items;
        try
        {
            items = await suggest(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A view disposed while the source was running stops here without touching its controls.
        if (items is null || _cts.IsCancellationRequested)
            return;
        await Dispatcher.InvokeAsync(() =>
        {
            _suggestions.Render(items);
            if (items.Count == 1 && _host.Text.Trim().Length == 0)
                _host.Text = items[0].Host;
            // Re-applies the lock state, including SetEnabled on the freshly rendered suggestions.
            Refresh(_model.Pair.Value);
        });
    }

    Button Lock(Button b)
    {
        _lockable.Add(b);
        return b;
    }

    static TextBox Field(string label, string value, string testId)
    {
        var box = new TextBox
        { Text = value, MinHeight = 36, Margin = new Thickness(0, 4, 0, 0), VerticalContentAlignment = VerticalAlignment.Center }
            .TestId(testId);
        AutomationProperties.SetName(box, label);
        return box;
    }

    void Pair()
    {
        // An empty, non-numeric or out-of-range port falls back to 9101: "70000" and "0" both give
        // 9101, while "8080" is kept.
        var port = int.TryParse(_port.Text, out var p) && p is > 0 and < 65536
            ? p : 9101;
        _model.PairBridge(_host.Text.Trim(), port, _pin.Password);
    }

    void Refresh(LanPairState s)
    {
        // Locked while a pairing call is busy or a fingerprint waits for confirmation. Even when
        // unlocked, a PIN of "123" keeps Pair disabled, and "1234" enables it if the host isn't
        // blank.
        var locked = s.Busy || s.Confirm is not null;
        _host.IsEnabled = _port.IsEnabled = _pin.IsEnabled = !locked;
        _action.IsEnabled = !locked && _host.Text.Trim().Length > 0 && _pin.Password.Length is >= 4 and <= 6;
        _action.Content = s.Busy ? CameraStrings.Pairing : CameraStrings.PairAction;
        foreach (var b in _lockable) b.IsEnabled = !locked;
        _suggestions.SetEnabled(!locked);
        _status.Render(s);
    }

    public void Dispose()
    {
        // Unsubscribing stops the model from keeping this view alive and from posting Refresh to
        // detached controls.
        _model.Pair.Changed -= _onPair;
        _cts.Cancel();
        _cts.Dispose();
    }
}
