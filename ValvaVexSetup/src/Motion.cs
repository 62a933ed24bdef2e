using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ValvaVexSetup;

/// <summary>
/// CSS-style transitions and loops on WPF properties. When client-area
/// animation is off, everything snaps to its end.
/// </summary>
internal static class Motion
{
    public static bool Enabled = SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// From <paramref name="from"/> to <paramref name="to"/> over
    /// <paramref name="seconds"/> on a CSS ease-out curve, holding the end value.
    /// </summary>
    public static void Run(IAnimatable target, DependencyProperty dp, double from, double to, double seconds)
    {
        if (!Enabled)
        {
            // Drops any running animation first; otherwise it would keep overriding the value set
            // next.
            target.BeginAnimation(dp, null);
            ((DependencyObject)target).SetValue(dp, to);
            return;
        }
        ((DependencyObject)target).SetValue(dp, from);
        var a = new DoubleAnimationUsingKeyFrames();
        a.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        a.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds)),
            EaseOut));
        // HoldEnd keeps the animated value on top; the base value stays at from.
        a.FillBehavior = FillBehavior.HoldEnd;
        target.BeginAnimation(dp, a);
    }

    /// <summary>Fades in over 0.15s.</summary>
    public static void Appear(UIElement el) => Run(el, UIElement.OpacityProperty, 0, 1, 0.15);

    /// <summary>Scales up from 0.6 into place over 0.15s.</summary>
    public static void Pop(UIElement el)
    {
        var s = el.RenderTransform as ScaleTransform;
        // A frozen transform from a style or resource cannot be animated, so a fresh one replaces
        // it.
        if (s is null || s.IsFrozen)
        {
            s = new ScaleTransform();
            el.RenderTransformOrigin = new Point(0.5, 0.5);
            el.RenderTransform = s;
        }
        Run(s, ScaleTransform.ScaleXProperty, 0.6, 1, 0.15);
        Run(s, ScaleTransform.ScaleYProperty, 0.6, 1, 0.15);
    }

    public static void Width(FrameworkElement el, double to, double seconds)
    {
        // NaN means automatic width, which is animated from 0.
        double cur = double.IsNaN(el.Width) ? 0 : el.Width;
        // Read before the clear; the value captured is the animated width of a running animation,
        // so a new run starts where the old one was.
        el.BeginAnimation(FrameworkElement.WidthProperty, null);
        Run(el, FrameworkElement.WidthProperty, cur, to, seconds);
    }

    /// <summary>
    /// Endless rotation, one turn a second.
    /// </summary>
    public static void Spin(UIElement el)
    {
        var r = new RotateTransform();
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        el.RenderTransform = r;
        // The transform is still set, so the element carries a rotation even with animation off.
        if (!Enabled) return;
        r.BeginAnimation(RotateTransform.AngleProperty, Loop(0, 360, 1.0));
    }

    /// <summary>
    /// An endless light band across the progress fill, every 1.6s: a moving gradient in a relative
    /// transform. At -0.3 the band, 0 to 0.30 of the brush, sits just left of the fill, so with
    /// animation off nothing shows.
    /// </summary>
    public static void FillShine(Shape sweep)
    {
        var run = new TranslateTransform(-0.3, 0);
        sweep.Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
            new GradientStop(Color.FromArgb(102, 255, 255, 255), 0.15),
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.30),
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 1),
        }, 0) { RelativeTransform = run };
        if (!Enabled) return;
        run.BeginAnimation(TranslateTransform.XProperty, Loop(-0.3, 1, 1.6));
    }

    /// <summary>A ring's repeating expand-and-fade: out over 1.56s, held until
    /// 2.6s. The ring must carry a ScaleTransform.</summary>
    public static void Burst(UIElement ring)
    {
        // Throws when the ring has no ScaleTransform, whether or not animation is enabled.
        var s = (ScaleTransform)ring.RenderTransform;
        if (!Enabled) { ring.BeginAnimation(UIElement.OpacityProperty, null); ring.Opacity = 0; return; }
        ring.BeginAnimation(UIElement.OpacityProperty, Cycle(0.9, 0, 1.56, 2.6));
        s.BeginAnimation(ScaleTransform.ScaleXProperty, Cycle(0.7, 1.5, 1.56, 2.6));
        s.BeginAnimation(ScaleTransform.ScaleYProperty, Cycle(0.7, 1.5, 1.56, 2.6));
    }

    /// <remarks>
    /// Linear, repeating forever.
    /// </remarks>
    private static AnimationTimeline Loop(double from, double to, double seconds)
    {
        var a = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds));
        a.RepeatBehavior = RepeatBehavior.Forever;
        return a;
    }

    /// <summary>
    /// Starts at from, eases to to over active seconds, holds it until round
    /// seconds, and repeats forever.
    /// </summary>
    private static AnimationTimeline Cycle(double from, double to, double active, double round)
    {
        var a = new DoubleAnimationUsingKeyFrames();
        a.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        a.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(active)),
            EaseOut));
        // Holding until round sets the loop period; e.g. 1.56s of motion then 1.04s at rest.
        a.KeyFrames.Add(new DiscreteDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(round))));
        a.RepeatBehavior = RepeatBehavior.Forever;
        return a;
    }

    /// <summary>
    /// Cubic-bezier(0, 0, 0.58, 1), the CSS ease-out curve.
    /// </summary>
    private static readonly KeySpline EaseOut = new(0, 0, 0.58, 1);

    /// <summary>Runs the action once after the given seconds.</summary>
    public static void After(double seconds, Action action)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // Stopped first, so the action runs once even if it takes longer than the interval.
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }
}
