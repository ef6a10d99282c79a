// Stand-in for the maker's Garvora.UI.Controls: the few controls and the plain theme RenneLix's views use.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Garvora.UI.Controls;

public static class TestIdExtensions
{
    /// <summary>Sets the automation id that UI tests find the element by; returns the element.</summary>
    public static T TestId<T>(this T element, string id) where T : DependencyObject
    {
        AutomationProperties.SetAutomationId(element, id);
        return element;
    }
}

/// <summary>A large clickable card with a title and a description.</summary>
public class ModeCard : Button
{
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private bool _highlighted;

    public ModeCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(_title);
        panel.Children.Add(_description);
        Content = panel;
        Padding = new Thickness(20);
        Margin = new Thickness(0, 0, 0, 12);
        HorizontalContentAlignment = HorizontalAlignment.Left;
        SetResourceReference(BackgroundProperty, "Garvora.Brand.Surface.Brush");
        BorderThickness = new Thickness(1);
    }

    public string Title
    {
        get => _title.Text;
        set { _title.Text = value; AutomationProperties.SetName(this, value); }
    }

    public string Description { get => _description.Text; set => _description.Text = value; }

    /// <summary>A highlighted card gets a brand-coloured border.</summary>
    public bool Highlighted
    {
        get => _highlighted;
        set
        {
            _highlighted = value;
            BorderThickness = new Thickness(value ? 2 : 1);
            if (value) SetResourceReference(BorderBrushProperty, "Garvora.Brand.Brand.Brush");
            else ClearValue(BorderBrushProperty);
        }
    }
}

/// <summary>The brand name and a subtitle above centred content.</summary>
public class ModePickerScaffold : UserControl
{
    private readonly TextBlock _brand = new() { FontSize = 32, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _subtitle = new() { FontSize = 16, Margin = new Thickness(0, 8, 0, 24), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ContentControl _body = new() { HorizontalAlignment = HorizontalAlignment.Center };

    public ModePickerScaffold()
    {
        _brand.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        var column = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
        column.Children.Add(_brand);
        column.Children.Add(_subtitle);
        column.Children.Add(_body);
        base.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = column };
    }

    public string Brand { get => _brand.Text; set => _brand.Text = value; }
    public string Subtitle { get => _subtitle.Text; set => _subtitle.Text = value; }
    public new object? Content { get => _body.Content; set => _body.Content = value; }
}

/// <summary>A screen: an optional brand strip on top, the content below.</summary>
public class ScreenScaffold : UserControl
{
    private readonly Border _header = new() { Height = 4 };
    private readonly ContentControl _body = new();

    public ScreenScaffold()
    {
        _header.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");
        var root = new DockPanel();
        DockPanel.SetDock(_header, Dock.Top);
        root.Children.Add(_header);
        root.Children.Add(_body);
        base.Content = root;
    }

    public bool ShowHeader
    {
        get => _header.Visibility == Visibility.Visible;
        set => _header.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public new object? Content { get => _body.Content; set => _body.Content = value; }
}

/// <summary>The plain theme: brushes, text styles, the primary button and the card.</summary>
public static class GarvoraTheme
{
    public static void Apply(Application app) => app.Resources.MergedDictionaries.Add(Build());

    private static ResourceDictionary Build()
    {
        var d = new ResourceDictionary();
        void Brush(string name, uint argb) => d[$"Garvora.Brand.{name}.Brush"] = Frozen(argb);
        Brush("Bg", 0xFFF5F6F8);
        Brush("Surface", 0xFFFFFFFF);
        Brush("Brand", 0xFF2563EB);
        Brush("Danger", 0xFFDC2626);
        Brush("Text", 0xFF111827);
        Brush("TextMuted", 0xFF4B5563);
        Brush("TextFaint", 0xFF9CA3AF);

        void Text(string name, double size, FontWeight weight, string brush)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, size));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, weight));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, d[$"Garvora.Brand.{brush}.Brush"]));
            d["Garvora.Text." + name] = style;
        }
        Text("Headline", 24, FontWeights.Bold, "Text");
        Text("Title", 16, FontWeights.SemiBold, "Text");
        Text("Section", 13, FontWeights.SemiBold, "TextMuted");
        Text("Body", 14, FontWeights.Normal, "Text");
        Text("Caption", 12, FontWeights.Normal, "TextMuted");

        var primary = new Style(typeof(Button));
        primary.Setters.Add(new Setter(Control.BackgroundProperty, d["Garvora.Brand.Brand.Brush"]));
        primary.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        primary.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        primary.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        d["Garvora.Style.PrimaryButton"] = primary;

        var card = new Style(typeof(Border));
        card.Setters.Add(new Setter(Border.BackgroundProperty, d["Garvora.Brand.Surface.Brush"]));
        card.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(8)));
        card.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(16)));
        d["Garvora.Card"] = card;
        return d;
    }

    private static SolidColorBrush Frozen(uint argb)
    {
        var b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        b.Freeze();
        return b;
    }
}
