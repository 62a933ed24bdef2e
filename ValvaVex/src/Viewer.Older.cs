/*
 * Opens a viewer for shots as an overlay on the shell's root grid, letting the user page through
 * all shots of the work that contains the clicked one. Show builds the layer, frame, caption,
 * counter, close button and arrows. The local functions then share the index i, the current
 * Picture and the closing flag through closures. The static closeOpen delegate is the only state
 * kept between calls: while set, it blocks a second Show and lets CloseOpen shut the viewer from
 * outside. Frame size follows the layer size, and the neighbouring shots are fitted ahead of time.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using FontFamily = System.Windows.Media.FontFamily;
using FontStyles = System.Windows.FontStyles;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ImageSource = System.Windows.Media.ImageSource;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ValvaVex;

/// <summary>Просмотр снимков поверх окна: анимированное открытие, закрытие, листание, Esc.</summary>
public static class Viewer
{
    /// <summary>
    /// Set near the end of Show and cleared as Close's first step, so IsOpen turns false at once,
    /// even while the fade-out is still running.
    /// </summary>
    static Action? closeOpen;
    public static bool IsOpen => closeOpen != null;
    /// <summary>Закрыть открытый просмотр (если есть): для кнопки «Назад» мыши.</summary>
    public static bool CloseOpen() { if (closeOpen == null) return false; closeOpen(); return true; }

    public static void Show(Shell s, Shot first)
    {
        if (IsOpen) return; // не открываем второй просмотр поверх
        var before = Keyboard.FocusedElement;         // куда вернуть фокус при закрытии
        // Falls back to a one-item list when there is no catalog or no work holds first, so shots
        // is never empty and the modulo in Show and Under never divides by zero.
        var shots = s.M?.Catalog?.Works.FirstOrDefault(x => x.Shots.Contains(first))?.Shots
                    ?? new List<Shot> { first };
        int i = Math.Max(0, shots.IndexOf(first));

        var layer = new Grid { Background = Ui.B("#E00F1315"), Focusable = true, Margin = new Thickness(0, 48, 0, 30) }; // шапка и строка статуса остаются видны
        // Draws the layer above Root children that have a lower Z index.
        Panel.SetZIndex(layer, 10);
        KeyboardNavigation.SetTabNavigation(layer, KeyboardNavigationMode.Cycle); // в слое только свои кнопки
        KeyboardNavigation.SetControlTabNavigation(layer, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(layer, KeyboardNavigationMode.Contained);

        var frame = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        var cap = Ui.P("", 12.5, Ui.Soft, 1.45);
        cap.TextAlignment = System.Windows.TextAlignment.Center;
        cap.MaxWidth = 760;                             // длинную подпись в две строки, не в голый край
        cap.Margin = new Thickness(0, 12, 0, 0);
        cap.HorizontalAlignment = HorizontalAlignment.Center;
        var count = Ui.T("", 12, Ui.Muted);
        count.HorizontalAlignment = HorizontalAlignment.Center;
        count.Margin = new Thickness(0, 4, 0, 0);
        // Вертикальная стопка: кадр, под ним подпись и счётчик
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, RenderTransformOrigin = new Point(.5, .5) };
        // One shared transform, scaled about the stack's centre, is used by both the opening grow
        // and the closing shrink.
        var grow = new ScaleTransform(1, 1); stack.RenderTransform = grow;
        stack.Children.Add(frame); stack.Children.Add(cap);
        if (shots.Count > 1) stack.Children.Add(count);  // у одного снимка счётчика нет, не лепим «1 / 1»
        layer.Children.Add(stack);
        // Only resizes pictures already in the frame, using the layer's new ActualWidth and
        // ActualHeight through Sizes.
        layer.SizeChanged += (a, _) => { foreach (var p in frame.Children.OfType<Picture>()) Apply(p); }; // пересчёт размера кадра на ресайз
        Picture? current = null;

        var close = Ui.IconBtn("x", 36, 14);
        Ui.Hover(close, Colors.Transparent, Color.FromArgb(20, 255, 255, 255), Ui.C("#C7CFD3"), Ui.C("#C7CFD3"));
        close.HorizontalAlignment = HorizontalAlignment.Right; close.VerticalAlignment = VerticalAlignment.Top;
        close.Margin = new Thickness(0, 16, 16, 0);
        layer.Children.Add(close);

        Button Arrow(bool right, Action go)
        {
            var b = Ui.IconBtn("back", 40, 18, go);
            Ui.Hover(b, Ui.C("#CC141A1D"), Ui.C("#1B2226"), Ui.C("#C7CFD3"), Ui.C("#C7CFD3"));
            b.Template = null;
            b.Template = ArrowTemplate();
            b.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            b.VerticalAlignment = VerticalAlignment.Center;
            b.Margin = right ? new Thickness(0, 0, 24, 0) : new Thickness(24, 0, 0, 0);
            if (right)
            {
                // Only the right arrow swaps its content for a fresh "back" icon and mirrors it
                // horizontally; the left arrow keeps the icon IconBtn gave it.
                b.Content = Ui.Icon("back", 18, null, 2);
                ((System.Windows.FrameworkElement)b.Content).RenderTransformOrigin = new Point(.5, .5);
                ((System.Windows.FrameworkElement)b.Content).RenderTransform = new ScaleTransform(-1, 1); // зеркально назад
            }
            return b;
        }

        if (shots.Count > 1)
        {
            layer.Children.Add(Arrow(false, Prev));
            layer.Children.Add(Arrow(true, Next));
        }

        // Aspect ratio as width over height, e.g. 1920×1080 gives about 1.78.
        static double fl(Shot sh) => sh.H > 0 ? (double)sh.W / sh.H : 16.0 / 9; // без высоты — 16:9
        // не больше 100% (логический размер, без увеличения),
        // вписано в слой с полями под стрелки и подпись
        (double w, double h) Sizes(Shot sh)
        {
            double a = fl(sh);
            // Example: layer 1280×800, Ui.Dpi 1.25, shot 3000×1500: a=2, ideal=2400, bw=1200,
            // bh=680, bh*a=1360, so w=min(2400, 1200)=1200 and h=600.
            double ideal = sh.W > 0 ? sh.W / Ui.Dpi : 1600; // исходный 1:1 → по ширине
            // The floor of 100 keeps the size positive when the layer has not been laid out yet
            // and its Actual sizes are 0.
            double bw = Math.Max(100, layer.ActualWidth - 80), bh = Math.Max(100, layer.ActualHeight - 120);
            double w = Math.Floor(Math.Min(ideal, Math.Min(bw, bh * a)));
            return (w, Math.Floor(w / a));
        }
        void Apply(Picture p) { var (w, h) = Sizes((Shot)p.Tag!); p.Width = w; p.Height = h; }
        // заранее готовим соседние кадры в точном размере
        void Under(int k)
        {
            // Wraps the index, so -1 maps to the last shot and Count maps to 0.
            var sh = shots[(k + shots.Count) % shots.Count];
            var (w, h) = Sizes(sh); double d = Ui.Dpi;
            // Multiplies by Ui.Dpi to turn the layout size back into the pixel size passed to
            // Images.Fit.
            Images.Fit(sh.Set, (int)Math.Round(w * d), (int)Math.Round(h * d), .5, .5, 1.0);
        }
        void Show(int k)
        {
            // Same wrap as in Under, so Next past the last shot returns to the first.
            i = (k + shots.Count) % shots.Count;
            var sh = shots[i];
            var p = new Picture(sh.Set, "50% 50%", 8, 0) { Tag = sh, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var old = frame.Children.OfType<Picture>().ToList(); // прежние кадры
            current = p;
            // новый кадр проявляется после загрузки, прежние убираются по окончании, чтобы не мигала пустота
            if (old.Count > 0)
            {
                p.Opacity = 0;
                Action? ready = null;
                ready = () =>
                {
                    // A newer frame was requested before this one became ready, so this one
                    // neither fades in nor removes the old frames.
                    if (p != current) return;
                    p.Ready -= ready!;
                    var appear = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Ui.Motion ? 150 : 0)) { EasingFunction = Ui.Ease };
                    // Old frames leave only when the fade finishes; with Motion off the duration
                    // is 0, but Completed still fires and removes them.
                    appear.Completed += (_, _) => { foreach (var o in old) frame.Children.Remove(o); };
                    p.BeginAnimation(UIElement.OpacityProperty, appear);
                };
                p.Ready += ready;
            }
            Apply(p);
            frame.Children.Add(p);
            cap.Text = sh.Caption;
            cap.Visibility = sh.Caption.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            count.Text = $"{i + 1} / {shots.Count}";
            // Fits both neighbours so that paging either way finds a prepared image.
            if (shots.Count > 1) { Under(i + 1); Under(i - 1); }
        }
        void Next() => Show(i + 1);
        void Prev() => Show(i - 1);

        bool closing = false;
        void Close()
        {
            // Guards against a second Close, e.g. Esc pressed while the fade started by a click is
            // still running.
            if (closing) return;
            closing = true;
            closeOpen = null;
            // Removes the layer from Root and gives focus back to the element focused before
            // opening, if it is still visible.
            void Done() { s.Root.Children.Remove(layer);
                if (before is UIElement u && u.IsVisible) u.Focus(); } // вернуть фокус, чтоб не терялся в закрытом слое
            if (!Ui.Motion) { Done(); return; }
            // Animates from the current opacity down to 0; Done runs when it completes, together
            // with a shrink to 0.98.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120)) { EasingFunction = Ui.Ease };
            fade.Completed += (_, _) => Done();
            var shrink = new DoubleAnimation(0.98, TimeSpan.FromMilliseconds(120)) { EasingFunction = Ui.Ease };
            grow.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            grow.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);
            layer.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        closeOpen = () => Close();                       // «Назад» закроет просмотр, а не уйдёт по истории
        close.Click += (_, _) => Close();
        // OriginalSource equals the layer only when the click lands on its bare background, not on
        // the frame, caption or buttons.
        layer.MouseLeftButtonUp += (o, e) => { if (e.OriginalSource == layer) Close(); }; // мимо кадра и стрелок
        layer.KeyDown += (o, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.Left) { Prev(); e.Handled = true; }
            else if (e.Key == Key.Right) { Next(); e.Handled = true; }
        };
        // Both stamps start at MinValue, so the first wheel event always counts as coming after a
        // pause.
        DateTime lastEvt = DateTime.MinValue, lastPage = DateTime.MinValue;
        layer.PreviewMouseWheel += (o, e) =>
        {
            e.Handled = true; // страницу не прокручиваем
            var now = DateTime.Now;
            // колесо шлёт серию событий: листаем на первое после паузы
            // или на полный щелчок (120) не чаще раза в 180 мс, иначе накапливались кадры
            bool inGap = (now - lastEvt).TotalMilliseconds > 250;
            lastEvt = now;
            // Example with full 120 notches at 0, 50, 100 and 200 ms: 0 pages because of the gap,
            // 50 and 100 do not, since under 180 ms have passed since the last page, and 200
            // pages. Smaller touchpad deltas page only after a pause of more than 250 ms.
            bool snap = Math.Abs(e.Delta) >= 120 && (now - lastPage).TotalMilliseconds >= 180;
            if (shots.Count < 2 || !(inGap || snap)) return;
            lastPage = now;
            if (e.Delta < 0) Next(); else Prev(); // вниз → вперёд, как в ленте
        };

        s.Root.Children.Add(layer);
        // Deferred to Loaded priority so the layer has real Actual sizes when Sizes runs;
        // otherwise the first frame would be fitted to the 100 floor.
        layer.Dispatcher.BeginInvoke(() => Show(i), System.Windows.Threading.DispatcherPriority.Loaded);

        // появляется мягко, как карточки ленты
        if (Ui.Motion)
        {
            // Opening fade from 0 to 1 and grow from 0.98 to 1, both over 150 ms; skipped entirely
            // when Ui.Motion is off.
            layer.Opacity = 0;
            layer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)) { EasingFunction = Ui.Ease });
            grow.ScaleX = grow.ScaleY = 0.98;
            var grown = new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)) { EasingFunction = new QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            grow.BeginAnimation(ScaleTransform.ScaleXProperty, grown);
            grow.BeginAnimation(ScaleTransform.ScaleYProperty, grown);
        }

        // The layer is focusable and takes focus here, so its KeyDown handler receives Esc and the
        // arrow keys.
        layer.Focus();
    }

    // Кнопка-«стрелка»: круглая рамка со своим шаблоном, фон берётся у кнопки
    static ControlTemplate ArrowTemplate()
    {
        // The corner radius of 20 is half of the 40-wide arrow button, which makes the border
        // round; the background is template-bound, so colour changes set on the button by Ui.Hover
        // show through.
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));
        root.SetValue(Border.BorderBrushProperty, Ui.B("#2A3338"));
        root.SetValue(Border.BorderThicknessProperty, Ui.Hair);
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = root };
    }
}
