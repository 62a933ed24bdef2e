using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ValvaVex;

// a fixed set of renditions fills the card with object-fit: cover + focal point,
// snapping to the pixel edge that will be shown rather than stretching it.

// background loading, short fade-in, spare renditions left with the bytes
public sealed class Picture : FrameworkElement
{
    public event Action? Ready;
    BitmapSource? bmp, zoomed;
    string zoomedFor = "";
    readonly List<ImgCopy> set;
    readonly double fx, fy, zoom, radius;
    readonly ScaleTransform scale = new(1, 1);

    // the usual case: a listing's image plus the card's (or the detail's) configured treatment
    public Picture(ImageRef? img, double radius = 0, double zoom = 0, string fallbackFocus = "50% 50%")
        : this(img?.Set, string.IsNullOrEmpty(img?.Focus) ? fallbackFocus : img!.Focus!, radius, zoom) { }

    public Picture(List<ImgCopy>? set, string focus, double radius = 0, double zoom = 0)
    {
        this.set = set ?? [];
        this.radius = radius; this.zoom = zoom;
        ParseFocus(focus, out fx, out fy);
        ClipToBounds = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        SizeChanged += (_, _) => { UpdateClip(); Load(); };
    }

    string loadedFor = "";

    public void HoverOn(UIElement area)
    {
        if (zoom <= 0) return;                              // catalogue cards don't hover-zoom
        area.MouseEnter += delegate { Zoom(1 + zoom); };
        area.MouseLeave += delegate { Zoom(1); };
    }
    void Zoom(double to)
    {
        if (to > 1) LoadZoomed();                            // render the zoomed frame only on hover
        // With motion disabled the scale jumps straight to its target and repaints once.
        if (!Ui.Motion) { scale.ScaleX = scale.ScaleY = to; InvalidateVisual(); return; }  // Reduce motion: snap
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(350)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        // The scale transform is read in OnRender rather than applied to the element, so each
        // animation tick must trigger a repaint.
        anim.CurrentTimeInvalidated += delegate { InvalidateVisual(); };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Deferred to Loaded priority so ActualWidth and the new dpi are both settled before Frame
        // is measured.
        Dispatcher.BeginInvoke(new Action(Load), System.Windows.Threading.DispatcherPriority.Loaded);               // reload crisp when the window moves dpi
    }

    async void LoadZoomed()
    {
        var (tw, th, _) = Frame();
        string key = tw + "x" + th;
        if (set.Count == 0 || tw < 1 || zoomedFor == key) return;
        zoomedFor = key;
        var b = await Images.Fit(set, tw, th, fx, fy, 1 + zoom);
        // The key check discards a result when the frame changed size during the fit.
        if (b != null && zoomedFor == key) { zoomed = b; InvalidateVisual(); }
    }

    // device pixels of this leaf
    (int tw, int th, double scale) Frame()
    {
        // A positive ShotOpts.Scale overrides the monitor dpi; at 1.5 a 200x120 tile gives a
        // 300x180 frame.
        double s = ShotOpts.Scale > 0 ? ShotOpts.Scale : VisualTreeHelper.GetDpi(this).DpiScaleX;
        return ((int)Math.Round(ActualWidth * s), (int)Math.Round(ActualHeight * s), s);
    }

    // two values in percent: "50% 0%" -> 0.5, 0.0; anything else falls back to the centre
    static void ParseFocus(string? f, out double x, out double y)
    {
        // Centre is the default whenever the string is not exactly two space-separated numbers.
        x = y = 0.5;
        if (string.IsNullOrWhiteSpace(f)) return;
        var p = f.Trim().Split(' ');
        // Invariant culture so "12.5%" parses the same under any locale; values are not clamped.
        if (p.Length == 2 && double.TryParse(p[0].TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double a)
            && double.TryParse(p[1].TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double b)) { x = a / 100; y = b / 100; }
    }

    void UpdateClip() => Clip = radius > 0
        ? new RectangleGeometry(new Rect(RenderSize), radius, radius)   // matches the card's corner radius
        : new RectangleGeometry(new Rect(RenderSize));

    async void Load()
    {
        if (ActualWidth < 1 || ActualHeight < 1) return;                // not laid out yet -> paints the placeholder
        if (set.Count == 0) { Ready?.Invoke(); return; }                // no picture: the placeholder is the finished frame
        var (tw, th, _) = Frame();
        string key = tw + "x" + th;
        if (key == loadedFor) return;                                   // this exact frame is already painted
        // Any zoomed rendition was built for the old frame size and is discarded with it.
        loadedFor = key; zoomed = null; zoomedFor = "";

        if (bmp != null)
        {
            // A resize while a picture is already shown waits briefly so rapid successive sizes
            // collapse into one load; the key check drops superseded ones.
            await Task.Delay(90);                                       // a gallery page flip: drop the settled tile only if the new
            if (loadedFor != key) return;                               // frame still needs work — re-executed layout never stops the paint
        }

        var wait = System.Diagnostics.Stopwatch.StartNew();
        var b = await Images.Fit(set, tw, th, fx, fy);                  // disk read + resize + freeze off the ui thread
        // A newer size or dpi replaced loadedFor while this load ran, so this result is stale.
        if (loadedFor != key) return;
        if (b == null) { Ready?.Invoke(); return; }                     // no source rendition decodes: the placeholder stays, hidden
        // Only a fresh tile whose load took visible time fades in; repaints and fast cache hits
        // appear at once.
        bool intro = bmp == null && Ui.Motion && wait.ElapsedMilliseconds > 30;   // paint warm caches plain — no animation object per repaint
        bmp = b;
        InvalidateVisual();
        if (intro) BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        Ready?.Invoke();
        if (scale.ScaleX > 1) LoadZoomed();                             // a card already hovered: the new frame needs its zoom too
    }

    protected override void OnRender(DrawingContext dc)
    {
        var s = RenderSize;
        // the settled frame, always painted full — the hover-zoom scale is applied above it
        dc.DrawRectangle(Ui.B("#0B0E10"), null, new Rect(s));            // answers immediately; the picture replaces it
        if (bmp == null || s.Width <= 0 || s.Height <= 0) return;
        var r = new Rect(s);
        double sx = scale.ScaleX;
        if (sx == 1) { dc.DrawImage(bmp, r); return; }
        // At full hover scale the pre-cropped zoomed bitmap is drawn unscaled instead of scaling
        // the base frame.
        if (zoomed != null && Math.Abs(sx - (1 + zoom)) < 0.0005) { dc.DrawImage(zoomed, r); return; }   // the pre-cropped zoomed frame, two scaled passes saved
        // Between 1 and the target scale, the base frame is scaled about its centre, and
        // ClipToBounds hides the overflow.
        dc.PushTransform(new ScaleTransform(sx, sx, s.Width / 2, s.Height / 2));  // mid-animation between the two
        dc.DrawImage(bmp, r);
        dc.Pop();
    }
}
