/*
 * Shows one popup menu at a time below an anchor element and keeps the open popup in a static
 * field, so CloseOpen can dismiss it from elsewhere. Show replaces any open menu, turns each item
 * into a hover-highlighted row or a divider, and layers a shadowed backdrop under the card that
 * holds the rows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ValvaVex;

/// <summary>The hand-built popup card menu with its drop shadow.</summary>
public static class Menu
{
    /// <summary>
    /// Only one menu is tracked at a time; the Closed handler and CloseOpen clear it.
    /// </summary>
    static Popup? open;

    /// <summary>Closes whatever menu is open; true when there was one.</summary>
    public static bool CloseOpen()
    {
        // A reference to a popup that has already closed itself is dropped and reported as no menu
        // open.
        if (open is null || !open.IsOpen) { open = null; return false; }
        open.IsOpen = false;
        open = null;
        return true;
    }

    /// <summary>items: a title of "-" is a hairline divider.</summary>
    public static void Show(FrameworkElement anchor, params (string? Title, Action? Click)[] items)
    {
        CloseOpen();
        // StaysOpen false closes the menu on an outside click, and AllowsTransparency lets the
        // grid margin and shadow show around the card. The -180 offset moves the 220-wide card to
        // the left of the anchor.
        var popup = new Popup
        {
            PlacementTarget = anchor, Placement = PlacementMode.Bottom,
            HorizontalOffset = -180, VerticalOffset = 4, StaysOpen = false,
            AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        };
        var panel = new StackPanel { Margin = new Thickness(6) };
        foreach (var (title, click) in items)
        {
            if (title == "-")
            {
                panel.Children.Add(new Border { Height = Ui.HairW, Background = Ui.LineB, Margin = new Thickness(6, 5, 6, 5) });
                continue;
            }
            var row = Ui.T(title!, 13, Ui.TextB);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Margin = new Thickness(12, 0, 12, 0);
            // Each row gets its own brush, so changing its Color on hover affects that row alone.
            var bg = new SolidColorBrush(Colors.Transparent);
            var b = new Border { Height = 34, CornerRadius = new CornerRadius(6), Background = bg, Child = row, Cursor = Cursors.Hand };
            // Hovering sets a faint white overlay with alpha 0x0F; leaving sets the alpha back to
            // zero.
            b.MouseEnter += (_, _) => bg.Color = Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF);
            b.MouseLeave += (_, _) => bg.Color = Color.FromArgb(0, 0xFF, 0xFF, 0xFF);
            // The popup closes before the action runs; non-divider items are expected to carry an
            // action.
            b.MouseLeftButtonUp += (_, _) => { popup.IsOpen = false; click!(); };
            panel.Children.Add(b);
        }
        // The grid's margin, widest at the bottom, leaves room for the shadow cast downward.
        var grid = new Grid
        {
            Width = 220,
            Margin = new Thickness(12, 0, 12, 24),
            UseLayoutRounding = true, SnapsToDevicePixels = true,
        };
        // The shadow sits on a separate backdrop border under the card, so the card holding the
        // text carries no effect and can keep its ClearType hint.
        grid.Children.Add(new Border
        {
            Background = Ui.R("Card"),
            CornerRadius = new CornerRadius(8),
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = .95, BlurRadius = 45, ShadowDepth = 12, Direction = 270 },
        });
        var card = new Border
        {
            Background = Ui.R("Card"), BorderBrush = Ui.LineB, BorderThickness = Ui.Hair,
            CornerRadius = new CornerRadius(8), Child = panel,
        };
        RenderOptions.SetClearTypeHint(card, ClearTypeHint.Enabled);
        grid.Children.Add(card);
        TextOptions.SetTextFormattingMode(grid, TextFormattingMode.Ideal);
        popup.Child = grid;
        open = popup;
        // The check stops this older popup from clearing a later menu's reference when it finishes
        // closing.
        popup.Closed += (_, _) => { if (open == popup) open = null; };
        popup.IsOpen = true;
    }
}
