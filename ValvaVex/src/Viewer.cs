/*
 * Overlays a full-window slide viewer on the shell's root grid. It shows the shots of the work
 * that contains the chosen shot, or only that shot if no work holds it. Show builds the layer and
 * a set of local functions that share the index i, the current picture and the closing flag. Keys,
 * the wheel, the arrow buttons and backdrop clicks all go through ShowSlide or CloseViewer. The
 * static close delegate marks a viewer as open, so only one can exist, and lets other code close
 * it through CloseOpen. Pictures are refitted on resize and DPI change, and the two neighbouring
 * shots are prefetched after every slide change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValvaVex;

/* Просмотр кадров в окне: стрелки влево-вправо и Escape, колёсико мыши
   листает кадры, кадр рисуется по размеру окна, соседние кадры подгружаются заранее. */
public static class Viewer
{
    /// <summary>
    /// Non-null exactly while a viewer is open. CloseViewer clears it first, so IsOpen turns false
    /// before the fade-out ends.
    /// </summary>
    static Action closeOpen;
    public static bool IsOpen { get { return closeOpen != null; } }
    /// <summary>
    /// Tells the caller whether there was a viewer to close, so it knows the request was used.
    /// </summary>
    public static bool CloseOpen()
    {
        if (closeOpen == null) return false;
        closeOpen();
        return true;
    }
    public static void Show(Shell s, Shot first)
    {
        if (IsOpen) return;
        // окно работает Escape и стрелками, выходя — возвращает фокус туда, где он был
        var before = System.Windows.Input.Keyboard.FocusedElement;
        var work = s.M?.Catalog?.Works.FirstOrDefault(x => x.Shots.Contains(first));
        var shots = work?.Shots ?? new List<Shot> { first };
        int i = Math.Max(0, shots.IndexOf(first));
        var layer = new Grid { Background = Ui.B("#E00F1315"), Margin = new Thickness(0, 48, 0, 30), Focusable = true };
        Panel.SetZIndex(layer, 10);
        // Keeps Tab, Ctrl+Tab and arrow-key focus moves inside the layer while it is open.
        KeyboardNavigation.SetTabNavigation(layer, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(layer, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(layer, KeyboardNavigationMode.Contained);
        // кадры на одной сетке: плиты друг на друге, при переходе выравниваются по центру, не лестницей
        var slides = new Grid { RenderTransformOrigin = new Point(0.5, 0.5) };
        // Scales only the slides, for the small zoom when the viewer opens and closes.
        var grow = new ScaleTransform(1, 1);
        slides.RenderTransform = grow;
        layer.Children.Add(slides);
        layer.SizeChanged += (_, _) => FitAllPictures();
        (double, double) ComputeSlideSize(Shot sh)
        {
            double ar = AspectRatio(sh);
            double natural = sh.W > 0 ? sh.W / Ui.Dpi : 1600;
            var mw = Math.Max(100, layer.ActualWidth - 80); var mh = Math.Max(100, layer.ActualHeight - 120);
            double vw = Math.Floor(Math.Min(natural, Math.Min(mw, mh * ar)));
            return (vw, Math.Floor(vw / ar));
        }
        void FitPicture(Picture p)
        {
            var (vw, vh) = ComputeSlideSize((Shot)p.Tag);
            p.Width = vw; p.Height = vh;
        }
        // Refits pictures in every slide panel, both the incoming one and any still fading out.
        void FitAllPictures() { foreach (var sd in slides.Children.OfType<StackPanel>()) foreach (var p in sd.Children.OfType<Picture>()) FitPicture(p); }
        void PreloadSlide(int k)
        {
            // The double modulo wraps negative indices: with 5 shots, k = -1 gives ((-1 % 5) + 5)
            // % 5 = 4.
            var ss = shots[((k % shots.Count) + shots.Count) % shots.Count];
            var (vw, vh) = ComputeSlideSize(ss);
            // Asks Images.Fit for the neighbour's set at the device-pixel size it would be shown
            // at, centred.
            Images.Fit(ss.Set, (int)Math.Round(vw * Ui.Dpi), (int)Math.Round(vh * Ui.Dpi), 0.5, 0.5);
        }
        // Runs at Loaded priority, after layout, and does nothing once the viewer has closed.
        // CloseViewer unsubscribes it so the static event no longer holds this layer.
        Action onDpi = () => layer.Dispatcher.BeginInvoke((Action)(() =>
        {
            if (!IsOpen) return;
            FitAllPictures();
            if (shots.Count > 1) { PreloadSlide(i + 1); PreloadSlide(i - 1); }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
        Ui.DpiChanged += onDpi;
        // Always the newest picture. Ready handlers of pictures that have since been replaced
        // return at once, so fast paging animates only the last slide.
        Picture current = null;
        bool closing = false;
        void ShowSlide(int k)
        {
            // k is always i or i±1, so adding Count once is enough to wrap: with 4 shots at i = 0,
            // Left gives 3.
            i = (k + shots.Count) % shots.Count;
            var sh = shots[i];
            var p = new Picture(sh.Set, "50% 50%") { Tag = sh, HorizontalAlignment = HorizontalAlignment.Center };
            var cap = Ui.P(sh.Caption, 12.5, Ui.Soft, 1.45, 2); cap.TextAlignment = TextAlignment.Center;
            cap.MaxWidth = 760; cap.Margin = new Thickness(0, 12, 0, 0); cap.HorizontalAlignment = HorizontalAlignment.Center;
            // An empty caption is collapsed, so it leaves no 12 px gap under the picture.
            cap.Visibility = sh.Caption.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            var slide = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            slide.Children.Add(p);
            slide.Children.Add(cap);
            if (shots.Count > 1)
            {
                var counter = Ui.T((i + 1) + " / " + shots.Count, 12, Ui.Muted, false, false, 1.45);
                counter.HorizontalAlignment = HorizontalAlignment.Center;
                counter.Margin = new Thickness(0, 4, 0, 0);
                slide.Children.Add(counter);
            }
            // Snapshot of the slides already present, taken before the new slide is added.
            var old = slides.Children.OfType<StackPanel>().ToList();
            current = p;
            // The first slide appears at once. Later slides start invisible and unclickable, and
            // fade in only when their picture raises Ready, so the old slide stays visible until
            // the new image can be drawn.
            if (old.Count > 0)
            {
                slide.Opacity = 0;
                slide.IsHitTestVisible = false;
                Action ready = null; ready = () =>
                {
                    if (p != current) return;
                    p.Ready -= ready;
                    // With Ui.Motion off, every duration is zero and the same Completed chain runs
                    // instantly.
                    double ms = Ui.Motion ? 1 : 0;
                    // The old captions and counters fade first while the old pictures stay under
                    // the incoming slide. After the new slide is fully shown, the old panels fade
                    // out and are removed.
                    foreach (var ol in old) foreach (UIElement ch in ol.Children)
                        if (!(ch is Picture)) ch.BeginAnimation(UIElement.OpacityProperty,
                            new DoubleAnimation(0, TimeSpan.FromMilliseconds(100 * ms)) { EasingFunction = Ui.Ease });
                    var nw = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150 * ms)) { EasingFunction = Ui.Ease };
                    nw.Completed += (_, _) =>
                    {
                        slide.IsHitTestVisible = true;
                        var yield = new DoubleAnimation(0, TimeSpan.FromMilliseconds(100 * ms)) { EasingFunction = Ui.Ease };
                        yield.Completed += (__, ___) => { foreach (var ol in old) slides.Children.Remove(ol); };
                        foreach (var ol in old) ol.BeginAnimation(UIElement.OpacityProperty, yield);
                    };
                    slide.BeginAnimation(UIElement.OpacityProperty, nw);
                };
                p.Ready += ready;
            }
            FitPicture(p);
            slides.Children.Add(slide);
            if (shots.Count > 1) { PreloadSlide(i + 1); PreloadSlide(i - 1); }
        }
        void CloseViewer()
        {
            // Guards against a second close, such as Escape or a click during the fade-out, while
            // the layer still takes input.
            if (closing) return;
            closing = true;
            closeOpen = null;
            Ui.DpiChanged -= onDpi;
            // Without motion the layer is removed at once. Otherwise the slides shrink to 0.98 and
            // the layer fades out over 120 ms before removal.
            if (!Ui.Motion) { RemoveLayer(); return; }
            var f = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120)) { EasingFunction = Ui.Ease };
            f.Completed += (_, _) => RemoveLayer();
            var sh = new DoubleAnimation(0.98, TimeSpan.FromMilliseconds(120)) { EasingFunction = Ui.Ease };
            grow.BeginAnimation(ScaleTransform.ScaleXProperty, sh);
            grow.BeginAnimation(ScaleTransform.ScaleYProperty, sh);
            layer.BeginAnimation(UIElement.OpacityProperty, f);
        }
        void RemoveLayer()
        {
            s.Root.Children.Remove(layer);
            // Focus returns to the element that had it when Show ran, but only if that element is
            // still a visible UIElement.
            if (before is UIElement bf && bf.IsVisible) bf.Focus();
        }
        var closeBtn = Ui.IconBtn("x", 36, 14, null);
        Ui.Hover(closeBtn, Color.FromArgb(0x00, 255, 255, 255), Color.FromArgb(0x14, 255, 255, 255), Ui.C("#C7CFD3"), Ui.C("#C7CFD3"));
        closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
        closeBtn.VerticalAlignment = VerticalAlignment.Top;
        closeBtn.Margin = new Thickness(0, 16, 16, 0);
        layer.Children.Add(closeBtn);
        // The arrow buttons are added only when there is more than one shot.
        if (shots.Count > 1)
        {
            layer.Children.Add(Arrow(false, () => ShowSlide(i - 1)));
            layer.Children.Add(Arrow(true, () => ShowSlide(i + 1)));
        }
        closeOpen = CloseViewer;
        closeBtn.Click += (_, _) => CloseViewer();
        // The OriginalSource check closes the viewer only on clicks on the bare backdrop, not on
        // the picture, caption or buttons.
        layer.MouseLeftButtonUp += (o, e) => { if (e.OriginalSource == layer) CloseViewer(); };
        layer.KeyDown += (o, e) =>
        {
            if (e.Key == Key.Escape) { CloseViewer(); e.Handled = true; }
            else if (e.Key == Key.Left) { ShowSlide(i - 1); e.Handled = true; }
            else if (e.Key == Key.Right) { ShowSlide(i + 1); e.Handled = true; }
        };
        // у тачпада e.Delta мелкие и идут потоком, у колеса — по 120 за щелчок
        DateTime lastEvt = DateTime.MinValue, lastPage = DateTime.MinValue;
        // An event turns the page if it comes more than 250 ms after the previous event (the start
        // of a gesture), or if it is a full notch of 120 or more at least 180 ms after the last
        // page turn. lastEvt updates on every event, so a steady touchpad stream turns the page
        // once. Example: notches 100 ms apart turn the page at 0 and at 200 ms, not at 100. The
        // event is always handled, so content behind the layer never scrolls.
        layer.PreviewMouseWheel += (o, e) =>
        {
            e.Handled = true;
            var now = DateTime.Now;
            bool smooth = (now - lastEvt).TotalMilliseconds > 250; lastEvt = now;
            bool row = Math.Abs(e.Delta) >= 120 && (now - lastPage).TotalMilliseconds >= 180;
            if (shots.Count < 2 || !(smooth || row)) return;
            lastPage = now;
            ShowSlide(e.Delta < 0 ? i + 1 : i - 1);
        };
        s.Root.Children.Add(layer);
        // Deferred to Loaded priority so the layer has real ActualWidth and ActualHeight. Before
        // layout they are 0, and sizes would fall to the 100 minimum.
        layer.Dispatcher.BeginInvoke((Action)(() => ShowSlide(i)), System.Windows.Threading.DispatcherPriority.Loaded);
        if (Ui.Motion)
        {
            layer.Opacity = 0;
            layer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)) { EasingFunction = Ui.Ease });
            // Mirrors the close animation: the slides grow from 0.98 to 1 while the layer fades in
            // over 150 ms.
            grow.ScaleX = grow.ScaleY = 0.98;
            var grown = new DoubleAnimation(1, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            grow.BeginAnimation(ScaleTransform.ScaleXProperty, grown);
            grow.BeginAnimation(ScaleTransform.ScaleYProperty, grown);
        }
        // The layer takes focus so its KeyDown handler receives Escape and the arrow keys.
        layer.Focus();
    }
    /// <summary>
    /// Both buttons use the "back" icon. The right one is mirrored by ScaleX -1 around the icon's
    /// centre.
    /// </summary>
    static Button Arrow(bool right, Action go)
    {
        var b = Ui.IconBtn("back", 40, 18, go);
        Ui.Hover(b, Ui.C("#CC141A1D"), Ui.C("#1B2226"), Ui.C("#C7CFD3"), Ui.C("#C7CFD3"));
        b.Template = ArrowTemplate();
        b.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        b.VerticalAlignment = VerticalAlignment.Center;
        b.Margin = right ? new Thickness(0, 0, 24, 0) : new Thickness(24, 0, 0, 0);
        if (right)
        {
            var icon = Ui.Icon("back", 18);
            b.Content = icon;
            icon.RenderTransformOrigin = new Point(0.5, 0.5);
            icon.RenderTransform = new ScaleTransform(-1, 1);
        }
        return b;
    }
    /// <summary>
    /// A border with CornerRadius 20 and a hairline edge, whose background is template-bound to the
    /// button's Background, with the icon centred.
    /// </summary>
    static ControlTemplate ArrowTemplate()
    {
        var brd = new FrameworkElementFactory(typeof(Border));
        brd.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));
        brd.SetValue(Border.BorderBrushProperty, Ui.LineB);
        brd.SetValue(Border.BorderThicknessProperty, Ui.Hair);
        brd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        brd.AppendChild(cp);
        return new ControlTemplate(typeof(Button)) { VisualTree = brd };
    }
    /// <summary>
    /// Width over height, or 16:9 when the height is unknown.
    /// </summary>
    internal static double AspectRatio(Shot sh) { return sh.H > 0 ? (double)sh.W / sh.H : 16.0 / 9; }
}
