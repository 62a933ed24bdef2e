/*
 * Shows the app's notification-area icon and its custom right-click menu. Left clicks open the
 * main window and right clicks call ShowMenu. Set swaps between a plain icon and a dotted copy and
 * rewrites the tooltip. ShowMenu builds a new borderless, topmost WPF window each time and keeps
 * at most one in the menu field. CloseMenu, the window's own events and every item click all clear
 * that field, and identity checks stop an old window from touching a newer one.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace ValvaVex;

public sealed class Tray : IDisposable
{
    readonly WinForms.NotifyIcon icon = new();
    readonly Icon plain, withDot;
    Window? menu;

    public Tray()
    {
        // The size arguments pick the 16-pixel image from the embedded icon, and the stream is
        // only needed while the Icon is being built.
        using (var stream = typeof(App).Assembly.GetManifestResourceStream("icon.ico")!)
            plain = new Icon(stream, 16, 16);
        withDot = Dot(plain);
        icon.Icon = plain;
        icon.Text = "ValvaVex";
        icon.MouseUp += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left) App.ShowWindow();
            else if (e.Button == WinForms.MouseButtons.Right) ShowMenu();
        };
        icon.Visible = true;
    }

    // Иконка с точкой-индикатором в правом нижнем углу.
    static Icon Dot(Icon baseIcon)
    {
        using var bmp = baseIcon.ToBitmap();
        using var dot = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(dot))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawImage(bmp, 0, 0, 16, 16);
            // A dark circle goes under a smaller filled one, which leaves a one-unit ring around
            // the dot; the outer circle runs past the 16-pixel edge and is clipped.
            using (var back = new SolidBrush(System.Drawing.Color.FromArgb(28, 30, 32)))
                g.FillEllipse(back, 7.5f, 7.5f, 9.5f, 9.5f);
            using (var fill = new SolidBrush(System.Drawing.Color.FromArgb(53, 184, 180)))
                g.FillEllipse(fill, 8.5f, 8.5f, 7.5f, 7.5f);
        }
        return Icon.FromHandle(dot.GetHicon());
    }

    public void Set(int updates, bool news)
    {
        icon.Icon = news ? withDot : plain;
        // With zero or fewer updates, the tooltip falls back to the bare name.
        icon.Text = updates > 0 ? "ValvaVex · " + Fmt.Plural(updates, "обновление", "обновления", "обновлений") : "ValvaVex";
    }

    public void Balloon(string title, string text) => icon.ShowBalloonTip(8000, title, text, WinForms.ToolTipIcon.None);

    public void CloseMenu()
    {
        var m = menu;
        // The field is cleared before Close, so this window's Deactivated and Closed handlers see
        // a different menu and do nothing.
        menu = null;
        m?.Close();
    }

    public bool MenuOpen => menu != null;
    public bool MenuActive => menu?.IsActive == true;

    public void ShowMenu()
    {
        // Closing the old menu first keeps at most one menu window alive.
        CloseMenu();
        var updates = App.Shell?.M?.AllUpdates ?? 0;
        var stack = new StackPanel { Margin = new Thickness(6) };
        stack.Children.Add(Item("Открыть ValvaVex", true, null, () => App.ShowWindow()));
        if (updates > 0)
            stack.Children.Add(Item("Обновить всё", false, updates.ToString(), () => App.UpdateEverything()));
        stack.Children.Add(Item("Проверить сейчас", false, null, () => App.Refresh()));
        stack.Children.Add(new Border { Height = Ui.HairW, Background = Ui.LineB, Margin = new Thickness(6, 5, 6, 5) });
        stack.Children.Add(Item("Выход", false, null, () => App.Quit()));

        const double flyW = 232;
        var panel = new Border
        {
            Width = flyW, Background = Ui.R("Card"), BorderBrush = Ui.LineB,
            BorderThickness = Ui.Hair, CornerRadius = new CornerRadius(8), Child = stack
        };
        RenderOptions.SetClearTypeHint(panel, ClearTypeHint.Enabled);

        // Под меню лежит подложка того же размера, от которой падает тень.
        var layout = new Grid { Margin = new Thickness(24, 12, 24, 36), UseLayoutRounding = true };
        layout.SnapsToDevicePixels = true;
        // Grid draws later children on top, so this shadowed copy sits behind the panel; the
        // margins leave room for the blur, most of it below because the shadow points down.
        layout.Children.Add(new Border
        {
            Width = flyW, Background = Ui.R("Card"), CornerRadius = new CornerRadius(8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, Opacity = 0.95, BlurRadius = 45, ShadowDepth = 12, Direction = 270
            }
        });
        layout.Children.Add(panel);
        TextOptions.SetTextFormattingMode(layout, TextFormattingMode.Ideal);

        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false, Topmost = true, SizeToContent = SizeToContent.WidthAndHeight,
            Content = layout, ResizeMode = ResizeMode.NoResize
        };
        menu = w;
        // Clicking outside the menu deactivates and closes it; the identity check stops a stale
        // window from closing a newer menu.
        w.Deactivated += (_, _) => { if (menu == w) CloseMenu(); };
        w.Closed += (_, _) => { if (menu == w) menu = null; };
        // Positioning waits for Loaded because ActualWidth and ActualHeight are only known after
        // layout.
        w.Loaded += (_, _) =>
        {
            var p = WinForms.Cursor.Position;
            // The cursor is in device pixels while WPF uses device-independent units; M11 gives
            // the scale, or 1 without a presentation source.
            var dpi = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
            var area = SystemParameters.WorkArea;
            // Example at scale 1: width is 232 plus 48 of margin, 280; with the cursor at X 1000
            // and the work area ending at 1920, Left is min(760, 1652) = 760, which puts the
            // panel's right edge 16 past the cursor.
            w.Left = Math.Min(p.X * dpi - w.ActualWidth + 40, area.Right - w.ActualWidth + 12);
            // The window bottom lands 24 below the cursor, or below the work-area bottom, so the
            // 36-unit bottom margin leaves the panel's lower edge 12 above that point.
            w.Top = Math.Min(p.Y * dpi, area.Bottom) - w.ActualHeight + 24;
            w.Activate();
        };
        w.Show();
    }

    FrameworkElement Item(string text, bool bold, string? count, Action click)
    {
        var grid = new Grid { Height = 34 };
        var label = Ui.T(text, 13, Ui.TextB, bold, false, 1.45);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(12, 0, 12, 0);
        grid.Children.Add(label);
        if (count != null)
        {
            var num = Ui.T(count, 10.5, Ui.B("#0F1315"), true, false, 1.52);
            num.FontWeight = FontWeights.Bold;
            var badge = new Border
            {
                CornerRadius = new CornerRadius(99), Background = Ui.Bright, Padding = new Thickness(6, 0, 6, 0),
                Child = num, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0)
            };
            grid.Children.Add(badge);
        }
        var item = new Border
        {
            CornerRadius = new CornerRadius(6), Child = grid,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 255, 255, 255)), Cursor = System.Windows.Input.Cursors.Hand
        };
        item.MouseEnter += (_, _) => ((SolidColorBrush)item.Background).Color = System.Windows.Media.Color.FromArgb(0x0F, 255, 255, 255);
        item.MouseLeave += (_, _) => ((SolidColorBrush)item.Background).Color = System.Windows.Media.Color.FromArgb(0, 255, 255, 255);
        // The menu closes before the action runs, so MenuOpen is already false inside it.
        item.MouseLeftButtonUp += (_, _) => { CloseMenu(); click(); };
        return item;
    }

    public void Dispose()
    {
        icon.Visible = false;
        icon.Dispose();
    }
}
