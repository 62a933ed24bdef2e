using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValvaVexSetup;

internal static class Ui
{
    /// <summary>The app's typeface.</summary>
    public static readonly FontFamily Font = new("Segoe UI");

    /// <summary>
    /// Tracking of <paramref name="em"/> per letter: a hair space after each
    /// letter but the last, its font size chosen so it advances em times the
    /// text's font size.
    /// </summary>
    public static void Letterspace(TextBlock tb, double em)
    {
        // A letter here means a UTF-16 unit, so a surrogate pair would be split by a spacer.
        string s = tb.Text;
        var tf = new Typeface(Font, tb.FontStyle, tb.FontWeight, tb.FontStretch);
        var probe = new FormattedText("\u200A", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, tf, 100, Brushes.White, 1.0);
        // Width of a hair space per unit of font size, measured at 100 to keep rounding small.
        double space = probe.WidthIncludingTrailingWhitespace / 100.0;
        // A font with no hair space width or a text of under two letters is left unchanged.
        if (space <= 0.001 || s.Length < 2) return;
        // Example: em 0.1, size 14 and a space ratio of 0.1 give a spacer font size of 14.
        double adv = em * tb.FontSize / space;
        // Replaces the text with runs, so a later change to Text drops the spacing.
        tb.Inlines.Clear();
        for (int i = 0; i < s.Length; i++)
        {
            tb.Inlines.Add(new Run(s[i].ToString()));
            if (i < s.Length - 1) tb.Inlines.Add(new Run("\u200A") { FontSize = adv });
        }
    }

    /// <summary>
    /// Baseline offset that centres the font's line box in a line of height
    /// <paramref name="lh"/>, as CSS does.
    /// </summary>
    public static double CssBaseline(double lh, double size) =>
        lh / 2 + (Font.Baseline - Font.LineSpacing / 2) * size;

    /// <summary>
    /// Applies <see cref="CssBaseline"/> to every TextBlock under
    /// <paramref name="node"/> that has a fixed line height.
    /// </summary>
    public static void CssBaselines(DependencyObject node)
    {
        if (node is TextBlock tb
            && !double.IsNaN(tb.LineHeight) && tb.LineStackingStrategy == LineStackingStrategy.BlockLineHeight)
        {
            tb.BaselineOffset = CssBaseline(tb.LineHeight, tb.FontSize);
        }
        foreach (object child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject d) CssBaselines(d);
        }
    }

    /// <remarks>
    /// A frozen brush from a colour string.
    /// </remarks>
    public static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
