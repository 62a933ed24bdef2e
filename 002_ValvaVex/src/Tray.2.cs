using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using WforM = System.Windows.Forms;

namespace ValvaVex;

/// <summary>Tray icon plus its own small popup menu: 232px wide, 6px inner padding,
/// 34px rows, a 1px separator and a soft drop shadow below the card.</summary>
public sealed class Tray : IDisposable
{
    readonly System.Drawing.Icon plain;
    readonly WforM.NotifyIcon icon = new();
    readonly System.Drawing.Icon withDot;
    Window? menu;
    public Tray()
    {
        // .ico has a 16px frame for SmallIcon
        using var s = typeof(App).Assembly.GetManifestResourceStream("icon.ico")!;
        plain = new System.Drawing.Icon(s, 16, 16);
        withDot = Dot(plain);
        icon.Icon = plain; icon.Text = "ValvaVex";
        icon.MouseUp += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) App.ShowWindow();
            else if (e.Button == System.Windows.Forms.MouseButtons.Right) ShowMenu();
        };
        icon.Visible = true;
    }
    static System.Drawing.Icon Dot(System.Drawing.Icon baseIcon)
    {
        // 16px raster with a small teal dot on the bottom-right
        using var raw = baseIcon.ToBitmap();
        using var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.DrawImage(raw, 0, 0, 16, 16);
        using var knock = new SolidBrush(Color.FromArgb(0x1C, 0x1E, 0x20));
        // A ring in the dark colour is drawn first so the teal dot stays separated from the icon
        // artwork beneath it.
        g.FillEllipse(knock, 7.5f, 7.5f, 9.5f, 9.5f);
        using var dot = new SolidBrush(Color.FromArgb(0x35, 0xB8, 0xB4));
        g.FillEllipse(dot, 8.5f, 8.5f, 7.5f, 7.5f);
        // GetHicon creates a native handle that FromHandle does not take ownership of; withDot
        // lives as long as the tray.
        return System.Drawing.Icon.FromHandle(bmp.GetHicon());
    }

    public void Set(int updates, bool news)
    {
        icon.Icon = news ? withDot : plain;
        // Fmt.Plural picks the Russian plural form for the count, e.g. 1, 3 and 5 use the three
        // forms in order.
        icon.Text = updates > 0 ? $"ValvaVex · {Fmt.Plural(updates, "обновление", "обновления", "обновлений")}" : "ValvaVex";
    }

    public void Balloon(string title, string text) => icon.ShowBalloonTip(8000, title, text, ToolTipIcon.None);

    void ShowMenu()
    {
        // Only one popup exists at a time; a second right-click replaces the first.
        menu?.Close();
        // Falls back to zero when the shell or its model is not ready yet, which hides the
        // update-all row.
        var updates = App.Shell?.M?.AllUpdates ?? 0;
        var rows = new StackPanel { Margin = new Thickness(6) };
        rows.Children.Add(Item("Открыть ValvaVex", true, null, () => App.ShowWindow()));
        // The row only appears with pending updates; the count pill shows their number.
        if (updates > 0) rows.Children.Add(Item("Обновить всё", false, updates.ToString(), () => App.UpdateEverything()));
        rows.Children.Add(Item("Проверить сейчас", false, null, () => App.Refresh()));
        rows.Children.Add(new Border { Height = Ui.HairW, Background = Ui.LineB, Margin = new Thickness(6, 5, 6, 5) });
        rows.Children.Add(Item("Выход", false, null, () => App.Quit()));

        var card = new Border
        {
            Width = 232,
            Background = Ui.B("#1B2226"),
            BorderBrush = Ui.B("#2A3338"), BorderThickness = Ui.Hair,
            CornerRadius = new CornerRadius(8),
            Child = rows
        };
        System.Windows.Media.RenderOptions.SetClearTypeHint(card, System.Windows.Media.ClearTypeHint.Enabled);
        var host = new Grid
        {
            Margin = new Thickness(24, 12, 24, 36),
            UseLayoutRounding = true, SnapsToDevicePixels = true, // crisp 1px border
            Children =
            {
                new Border
                {
                    // This second card sits behind the real one only to cast the shadow, keeping
                    // the blur effect off the text so it stays sharp.
                    Width = 232, Background = Ui.B("#1B2226"),
                    CornerRadius = new CornerRadius(8),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = System.Windows.Media.Colors.Black, Opacity = 0.95, BlurRadius = 45, ShadowDepth = 12, Direction = 270
                    }
                },
                card
            }
        };
        System.Windows.Media.TextOptions.SetTextFormattingMode(host, System.Windows.Media.TextFormattingMode.Ideal);
        menu = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false, Topmost = true, SizeToContent = SizeToContent.WidthAndHeight, Content = host, ResizeMode = ResizeMode.NoResize };
        // Closing on Deactivated makes a click anywhere outside the popup dismiss it, as a native
        // context menu would.
        menu.Deactivated += (_, _) => menu?.Close();
        // Positioning waits for Loaded because ActualWidth and ActualHeight are zero until
        // SizeToContent has measured the window.
        menu.Loaded += (_, _) =>
        {
            var p = WforM.Control.MousePosition;
            // Cursor position is in device px; transform to WPF DIP units
            var scale = PresentationSource.FromVisual(menu)?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
            var wa = SystemParameters.WorkArea;
            // The +40 and +12 offsets absorb the 24px side margin of the host grid, so the visible
            // card lines up with the cursor and screen edge rather than the transparent shadow
            // area.
            menu.Left = Math.Min(p.X * scale - menu.ActualWidth + 40, wa.Right - menu.ActualWidth + 12); // right-align
            // The cursor Y is capped at the work area bottom so the menu never opens over the
            // taskbar; +24 offsets the 36px bottom shadow margin.
            menu.Top = Math.Min(p.Y * scale, wa.Bottom) - menu.ActualHeight + 24;
            menu.Activate();
        };
        menu.Show();
    }

    FrameworkElement Item(string text, bool bold, string? count, Action click)
    {
        var g = new Grid { Height = 34 };
        var label = Ui.T(text, 13, Ui.TextB, bold, false, 1.45);
        label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        label.Margin = new Thickness(12, 0, 12, 0);
        g.Children.Add(label);
        if (count is not null)
        {
            var pill = Ui.T(count, 10.5, Ui.B("#0F1315"), true, false, 1.52);
            pill.FontWeight = FontWeights.Bold;
            g.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(99), Background = Ui.Bright,
                Padding = new Thickness(6, 0, 6, 0),
                Child = pill, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
        }
        var row = new Border
        {
            CornerRadius = new CornerRadius(6), Child = g,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x00, 255, 255, 255)),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        row.MouseEnter += (_, _) => ((System.Windows.Media.SolidColorBrush)row.Background).Color = System.Windows.Media.Color.FromArgb(0x0F, 255, 255, 255);
        row.MouseLeave += (_, _) => ((System.Windows.Media.SolidColorBrush)row.Background).Color = System.Windows.Media.Color.FromArgb(0x00, 255, 255, 255);
        // The menu closes before the action runs, so a window the action opens is not hidden
        // behind the topmost popup.
        row.MouseLeftButtonUp += (_, _) => { menu?.Close(); click(); };
        return row;
    }
    public void Dispose() { icon.Visible = false; icon.Dispose(); }
}
