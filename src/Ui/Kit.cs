/*
 * Static helpers that build WPF text, buttons, switches, segmented pickers, cards and centered
 * scrolling layouts. Styles and brushes are attached by resource key with SetResourceReference, so
 * they resolve at runtime and follow later resource changes. Each interactive control gets an
 * automation name from its visible text and an optional test id. Fixed colors are frozen brushes
 * shared across the application.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.UI.Controls;

namespace RenneLix.Ui;

/// <summary>Мелкие строители на C#: текст, кнопки, переключатели и карточки
/// в фирменном стиле.</summary>
internal static class Kit
{
    /// <summary>
    /// These are created once through Brush, so they are frozen and can be shared by every control.
    /// </summary>
    public static readonly SolidColorBrush RecRed = Brush(0xFFDC2626);

    public static readonly SolidColorBrush Amber = Brush(0xFFFBBF24);
    public static readonly SolidColorBrush Online = Brush(0xFF10B981);
    public static readonly SolidColorBrush Offline = Brush(0xFF6B7280);

    public static TextBlock Text(string text, string style = "Garvora.Text.Body", double top = 0)
    {
        // Text always wraps and takes only a top margin, so vertical spacing is set by the caller
        // through top.
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        return t;
    }

    public static TextBlock Caption(string text, double top = 0)
    {
        return Text(text, "Garvora.Text.Caption", top);
    }

    /// <summary>
    /// Section labels default to a 12-unit top gap, while Text and Caption default to none.
    /// </summary>
    public static TextBlock Label(string text, double top = 12)
    {
        return Text(text, "Garvora.Text.Section", top);
    }

    public static TextBlock Colored(TextBlock t, string brushKey)
    {
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }

    public static Button Button(string text, bool primary, string? testId, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            MinHeight = 36,
            Padding = new Thickness(14, 6, 14, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Only primary buttons get an explicit style. Others keep the default button style.
        if (primary)
        {
            b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        }
        if (testId != null)
        {
            b.TestId(testId);
        }
        // The visible text doubles as the accessible name.
        AutomationProperties.SetName(b, text);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Текстовая кнопка (secondary-действие): прозрачный фон без рамки,
    /// цвет бренда — чтобы не спорить с основной кнопкой.</summary>
    public static Button TextButton(string text, string? testId, Action onClick)
    {
        // This reuses the non-primary Button, then strips the background and border and colors the
        // text with the brand brush.
        Button b = Button(text, false, testId, onClick);
        b.Background = Brushes.Transparent;
        b.BorderThickness = new Thickness(0);
        b.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        return b;
    }

    public static CheckBox Switch(string title, string? hint, bool value, string? testId, Action<bool> onChange)
    {
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(Text(title));
        // A null hint adds no caption line.
        if (hint != null)
        {
            content.Children.Add(Caption(hint));
        }
        var cb = new CheckBox
        {
            IsChecked = value,
            Content = content,
            Margin = new Thickness(0, 6, 0, 6),
            MinHeight = 36,
        };
        if (testId != null)
        {
            cb.TestId(testId);
        }
        AutomationProperties.SetName(cb, title);
        // The switch uses Click rather than Checked, so setting IsChecked in code does not call
        // onChange. An indeterminate state maps to false.
        cb.Click += (_, _) => onChange(cb.IsChecked == true);
        return cb;
    }

    /// <summary>Переключатель из радиокнопок в ряд — для небольшого фиксированного набора.</summary>
    public static WrapPanel Segmented<T>(IEnumerable<T> values, T selected, Func<T, string> label,
        Action<T> onPick, string group)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (T value in values)
        {
            string caption = label(value);
            var rb = new RadioButton
            {
                Content = caption,
                GroupName = group,
                IsChecked = EqualityComparer<T>.Default.Equals(value, selected),
                Margin = new Thickness(0, 0, 16, 4),
                MinHeight = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(rb, caption);
            // The loop variable is captured per iteration, so each button reports its own value.
            // Unchecking the other buttons calls nothing.
            rb.Checked += (_, _) => onPick(value);
            panel.Children.Add(rb);
        }
        return panel;
    }

    public static Border Card(UIElement content, double top = 0)
    {
        var card = new Border { Child = content, Margin = new Thickness(0, top, 0, 0) };
        card.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Card");
        return card;
    }

    /// <summary>Экран по центру с прокруткой и ограничением ширины.</summary>
    public static ScrollViewer Centered(UIElement content, double maxWidth = 460)
    {
        // The outer 24-unit padding keeps content off the edges. The inner border caps the width
        // and centers it both ways, and the scroll bar appears only on overflow.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                Padding = new Thickness(24),
                Child = new Border
                {
                    MaxWidth = maxWidth,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = content,
                },
            },
        };
    }

    public static SolidColorBrush Brush(uint argb)
    {
        // Each shift moves one byte down and the byte cast keeps the low eight bits. For example,
        // 0x80112233 gives alpha 0x80, red 0x11, green 0x22 and blue 0x33.
        return Frozen(new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)));
    }

    private static SolidColorBrush Frozen(SolidColorBrush b)
    {
        // A frozen brush is immutable, which lets the static brushes be used from any thread.
        b.Freeze();
        return b;
    }
}
