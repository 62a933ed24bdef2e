/*
 * Walks the WPF visual tree below a root element and writes a flat JSON array with one object per
 * recognised element. Each object gives its kind and its bounds in root coordinates, plus font,
 * text, caption or toggle state where they apply. Invisible, zero-sized and off-root subtrees are
 * skipped. A TextBlock is reported as one item and is not descended into; when it holds several
 * inlines, each visible Run is reported after it.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValvaVex;

/// Writes where each visible element is laid out, as JSON, so the layout can be checked.
public static class Layout
{
    public static void Dump(System.Windows.FrameworkElement root, string file)
    {
        var items = new List<Dictionary<string, object?>>();
        Walk(root, root, items);
        // Relaxed escaping keeps non-ASCII text readable in the file, and UTF8Encoding(false)
        // writes no byte-order mark.
        File.WriteAllText(file, JsonSerializer.Serialize(items,
            new JsonSerializerOptions { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
    }

    private static void Walk(System.Windows.DependencyObject d, System.Windows.FrameworkElement root,
        List<Dictionary<string, object?>> items)
    {
        if (d is System.Windows.FrameworkElement f && (!f.IsVisible || f.ActualWidth <= 0 || f.ActualHeight <= 0))
            return;    // a whole collapsed subtree is not drawn

        if (d is System.Windows.FrameworkElement e)
        {
            // Arm order matters: TextBlock, Button and Picture are matched before the style check,
            // so only other content controls are reported by a theme key. Elements matching no arm
            // produce no item, but their children are still walked.
            string? kind = e switch
            {
                System.Windows.Controls.TextBlock => "text",
                System.Windows.Controls.Button => "button",
                Picture => "picture",
                // A control with a theme style is reported by that style's key.
                System.Windows.Controls.ContentControl when e.Style != null && Ui.Theme != null
                    && Key(e.Style) is { } sn => sn,
                System.Windows.Controls.Primitives.ToggleButton => "toggle",
                _ => null
            };
            if (kind != null)
            {
                System.Windows.Rect r;
                // TransformToAncestor throws when the element is not under root; that element and
                // its subtree are then skipped.
                try { r = e.TransformToAncestor(root).TransformBounds(new System.Windows.Rect(0, 0, e.ActualWidth, e.ActualHeight)); }
                catch { return; }
                // Elements lying wholly outside the root's area are dropped along with their
                // children, while a partial overlap still counts.
                if (r.Right < 0 || r.Bottom < 0 || r.Left > root.ActualWidth || r.Top > root.ActualHeight) return;
                var item = new Dictionary<string, object?> { ["kind"] = kind,
                    ["x"] = R(r.X), ["y"] = R(r.Y), ["w"] = R(r.Width), ["h"] = R(r.Height) };
                if (e is System.Windows.Controls.TextBlock t) { item["font"] = Font(t.FontSize, t.FontWeight, t.Foreground); item["line"] = R(t.LineHeight); item["text"] = TextOf(t); }
                else if (e is System.Windows.Controls.Button b) item["label"] = TextIn(b);
                else if (e is System.Windows.Controls.Primitives.ToggleButton tb) item["text"] = tb.IsChecked == true ? "on" : "off";
                items.Add(item);
                // A paragraph of mixed parts gets the same mapping per part, so a
                // part's own font and colour are not lost on the way.
                if (e is System.Windows.Controls.TextBlock tp && tp.Inlines.Count > 1) Parts(tp, root, items);
                // A text block is one item — its children are not walked.
                if (e is System.Windows.Controls.TextBlock) return;
            }
        }
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
        // Children are visited depth first, in visual-child order, so items follow the tree's own
        // order.
        for (int i = 0; i < n; i++) Walk(System.Windows.Media.VisualTreeHelper.GetChild(d, i), root, items);
    }

    /// Every visible part of a paragraph, with where the renderer put it.
    private static void Parts(System.Windows.Controls.TextBlock t, System.Windows.FrameworkElement root,
        List<Dictionary<string, object?>> items)
    {
        foreach (var il in t.Inlines)
        {
            // Only Run inlines with visible text are listed; an em space on its own is treated as
            // spacing.
            if (il is not System.Windows.Documents.Run r || r.Text.Trim().Length == 0 || r.Text == "\u2003") continue;
            var a = r.ContentStart.GetCharacterRect(System.Windows.Documents.LogicalDirection.Forward);
            var b = r.ContentEnd.GetCharacterRect(System.Windows.Documents.LogicalDirection.Backward);
            if (a.IsEmpty || b.IsEmpty) continue;
            // The box runs from the first character's top-left to the furthest right and bottom
            // edges of the first and last characters, so a run that wraps across lines gets a
            // rough span rather than the union of its lines.
            var p = t.TransformToAncestor(root).TransformBounds(new System.Windows.Rect(a.TopLeft,
                new System.Windows.Point(Math.Max(b.Right, a.Right), Math.Max(a.Bottom, b.Bottom))));
            items.Add(new Dictionary<string, object?> { ["kind"] = "run",
                ["x"] = R(p.X), ["y"] = R(p.Y), ["w"] = R(p.Width), ["h"] = R(p.Height),
                ["font"] = Font(r.FontSize, r.FontWeight, r.Foreground), ["text"] = r.Text });
        }
    }

    private static string? Key(System.Windows.Style s)
    {
        // Returns the first key whose entry is this exact Style instance, compared by reference.
        foreach (var k in Ui.Theme.Keys)
            if (Ui.Theme[k] as System.Windows.Style == s) return k.ToString();
        return null;
    }

    /// <summary>
    /// NaN and infinite values, such as an unset LineHeight, become 0; 12.345 becomes 12.3.
    /// </summary>
    private static double R(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : Math.Round(v, 1);
    private static string Font(double size, System.Windows.FontWeight w, System.Windows.Media.Brush b)
    {
        var c = b as System.Windows.Media.SolidColorBrush;
        // Opaque red gives #FF0000, and a translucent colour appends its alpha, as in #FF000080;
        // brushes that are not solid give an empty colour, as in "14px 400 ".
        string col = c != null ? "#" + c.Color.R.ToString("X2") + c.Color.G.ToString("X2") + c.Color.B.ToString("X2")
            + (c.Color.A < 255 ? c.Color.A.ToString("X2") : "") : "";
        return size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px " + w.ToOpenTypeWeight() + " " + col;
    }
    /// The text of every run, in order.
    private static string TextOf(System.Windows.Controls.TextBlock t)
    {
        // A block with no inlines reports its Text property.
        if (t.Inlines.Count == 0) return t.Text;
        var sb = new System.Text.StringBuilder();
        // Inlines other than Run, such as line breaks, add nothing, and em spaces become plain
        // spaces.
        foreach (var il in t.Inlines) if (il is System.Windows.Documents.Run r) sb.Append(r.Text == "\u2003" ? " " : r.Text);
        return sb.ToString();
    }

    /// <summary>
    /// A depth-first search that returns the first non-empty TextBlock text, which gives a button
    /// its caption.
    /// </summary>
    private static string TextIn(System.Windows.DependencyObject d)
    {
        if (d is System.Windows.Controls.TextBlock b) return TextOf(b);
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < n; i++) { var s = TextIn(System.Windows.Media.VisualTreeHelper.GetChild(d, i)); if (!string.IsNullOrEmpty(s)) return s; }
        return "";
    }
}
