// Stand-in for the maker's Garvora.Device.UI: the pairing status strip and the bridge suggestion list.
using System.Windows;
using System.Windows.Controls;
using Garvora.Device.Bridge;
using Garvora.UI.Controls;

namespace Garvora.Device.UI;

/// <summary>
/// Shows a <see cref="LanPairState"/>: busy, the error, the fingerprint to confirm with yes/no, or a
/// changed certificate with the repair action.
/// </summary>
public class LanPairStatus : StackPanel
{
    private readonly string _prefix;
    private readonly Action<bool> _onConfirm;
    private readonly Action? _onRepair;

    public LanPairStatus(string testIdPrefix, Action<bool> onConfirm, Action? onRepair)
    {
        _prefix = testIdPrefix;
        _onConfirm = onConfirm;
        _onRepair = onRepair;
    }

    public void Render(LanPairState state)
    {
        Children.Clear();
        if (state.Busy) Children.Add(Line("Verbinde mit der Bridge …", null, "busy"));
        if (state.Error != null) Children.Add(Line(state.Error, "Garvora.Brand.Danger.Brush", "error"));
        if (state.Confirm != null)
        {
            Children.Add(Line("Stimmt dieser Fingerabdruck mit dem der Bridge überein?", null, "confirm"));
            var print = Line(state.Confirm, "Garvora.Brand.TextMuted.Brush", "fingerprint");
            print.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            Children.Add(print);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            row.Children.Add(Action("Ja, koppeln", "confirm-yes", () => _onConfirm(true), primary: true));
            row.Children.Add(Action("Nein", "confirm-no", () => _onConfirm(false), primary: false));
            Children.Add(row);
        }
        if (state.CertChanged)
        {
            Children.Add(Line("Die Bridge meldet ein anderes Zertifikat. Bitte neu koppeln.", "Garvora.Brand.Danger.Brush", "cert-changed"));
            if (_onRepair != null) Children.Add(Action("Neu koppeln", "repair", _onRepair, primary: true));
        }
        Visibility = Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private TextBlock Line(string text, string? brush, string id)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) }
            .TestId($"{_prefix}-{id}");
        if (brush != null) t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    private Button Action(string text, string id, Action onClick, bool primary)
    {
        var b = new Button { Content = text, MinHeight = 32, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 8, 0) }
            .TestId($"{_prefix}-{id}");
        if (primary) b.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        b.Click += (_, _) => onClick();
        return b;
    }
}

/// <summary>The account's bridges as buttons; picking one hands it to the callback.</summary>
public class LanBridgeSuggestions : WrapPanel
{
    private readonly string _prefix;
    private readonly Action<LanBridgeSuggestion> _onPick;

    public LanBridgeSuggestions(string testIdPrefix, Action<LanBridgeSuggestion> onPick)
    {
        _prefix = testIdPrefix;
        _onPick = onPick;
        Visibility = Visibility.Collapsed;
    }

    public void Render(IReadOnlyList<LanBridgeSuggestion> bridges)
    {
        Children.Clear();
        for (int i = 0; i < bridges.Count; i++)
        {
            LanBridgeSuggestion bridge = bridges[i];
            var b = new Button { Content = $"{bridge.Name} · {bridge.Host}", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 8) }
                .TestId($"{_prefix}-suggestion-{i}");
            b.Click += (_, _) => _onPick(bridge);
            Children.Add(b);
        }
        Visibility = bridges.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetEnabled(bool enabled) => IsEnabled = enabled;
}
