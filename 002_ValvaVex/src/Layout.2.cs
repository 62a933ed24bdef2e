using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValvaVex;

/// <summary>Writes every visible element with its exact font as JSON.</summary>
public static class Layout
{
    public static void Dump(FrameworkElement root, string file)
    {
        var items = new List<Dictionary<string, object?>>();
        Walk(root, root, items);
        File.WriteAllText(file, JsonSerializer.Serialize(items, new JsonSerializerOptions
        {
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }), new UTF8Encoding(false));
    }

    static void Walk(DependencyObject d, FrameworkElement root,
                     List<Dictionary<string, object?>> items)
    {
        // Hidden or zero-sized elements are skipped with their whole subtree.
        if (d is FrameworkElement fe && (!fe.IsVisible || fe.ActualWidth <= 0 || fe.ActualHeight <= 0))
            return;

        if (d is FrameworkElement el)
        {
            string? kind = el switch
            {
                TextBlock => "text",
                Button => "button",
                Picture => "picture",
                ContentControl { Style: { } s } when Ui.Theme is not null && Key(s) is { } k => k,
                System.Windows.Controls.Primitives.ToggleButton => "toggle",
                _ => null,
            };
            if (kind is not null)
            {
                Rect r;
                try
                {
                    r = el.TransformToAncestor(root).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight));
                }
                catch { return; }
                // Elements lying wholly outside root's bounds are dropped along with their
                // subtree.
                if (r.Right < 0 || r.Bottom < 0 || r.Left > root.ActualWidth || r.Top > root.ActualHeight)
                    return;
                var row = new Dictionary<string, object?>
                {
                    ["kind"] = kind, ["x"] = R(r.X), ["y"] = R(r.Y),
                    ["w"] = R(r.Width), ["h"] = R(r.Height),
                };
                if (el is TextBlock t)
                {
                    row["font"] = Font(t.FontSize, t.FontWeight, t.Foreground);
                    row["line"] = R(t.LineHeight);
                    row["text"] = TextOf(t);
                }
                else if (el is Button b) row["label"] = TextIn(b);
                else if (el is System.Windows.Controls.Primitives.ToggleButton tg) row["text"] = tg.IsChecked == true ? "on" : "off";
                items.Add(row);
                // Spans that carry their own font and ink.
                if (el is TextBlock tb && tb.Inlines.Count > 1) Parts(tb, root, items);
                if (el is TextBlock) return;        // text is leaf
            }
        }
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            Walk(VisualTreeHelper.GetChild(d, i), root, items);
    }

    static void Parts(TextBlock t, FrameworkElement root, List<Dictionary<string, object?>> items)
    {
        foreach (var inl in t.Inlines)
        {
            // Blank runs and the em-space spacers are not reported as runs.
            if (inl is not Run r || r.Text.Trim().Length == 0 || r.Text == "\u2003") continue;
            var a = r.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            var b = r.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
            if (a.IsEmpty || b.IsEmpty) continue;
            var s = t.TransformToAncestor(root).TransformBounds(
                new Rect(a.TopLeft, new Point(Math.Max(b.Right, a.Right), Math.Max(a.Bottom, b.Bottom))));
            items.Add(new Dictionary<string, object?>
            {
                ["kind"] = "run", ["x"] = R(s.X), ["y"] = R(s.Y), ["w"] = R(s.Width), ["h"] = R(s.Height),
                ["font"] = Font(r.FontSize, r.FontWeight, r.Foreground), ["text"] = r.Text,
            });
        }
    }

    static string? Key(Style s)
    {
        foreach (var k in Ui.Theme!.Keys)
            if (Ui.Theme[k] == s) return k.ToString();
        return null;
    }

    /// <summary>
    /// Auto sizes are NaN in WPF; NaN and infinity become 0 so the JSON stays numeric.
    /// </summary>
    static double R(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : Math.Round(v, 1);

    static string Font(double size, FontWeight w, Brush b)
    {
        var ink = b is SolidColorBrush c ? "#" + c.Color.R.ToString("X2") + c.Color.G.ToString("X2")
                  + c.Color.B.ToString("X2") + (c.Color.A < 255 ? c.Color.A.ToString("X2") : "") : "";
        return size.ToString(CultureInfo.InvariantCulture) + "px " + w.ToOpenTypeWeight() + " " + ink;
    }

    static string TextOf(TextBlock t)
    {
        if (t.Inlines.Count == 0) return t.Text;
        var sb = new StringBuilder();
        // Em-space spacers become a plain space in the combined text.
        foreach (var i in t.Inlines) if (i is Run r) sb.Append(r.Text == "\u2003" ? " " : r.Text);
        return sb.ToString();
    }

    static string TextIn(DependencyObject d)
    {
        if (d is TextBlock t) return TextOf(t);
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
        {
            var s = TextIn(VisualTreeHelper.GetChild(d, i));
            if (!string.IsNullOrEmpty(s)) return s;
        }
        return "";
    }
}
