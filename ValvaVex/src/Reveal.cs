/*
 * Animates keyed children between two successive renders. A render calls Begin, then Slot for each
 * keyed place, then End, which makes this render's map the baseline for the next one. A key that
 * is new unfolds and then fades in. A key that is now null but had a slot before is moved into the
 * new panel and folds away.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;

namespace ValvaVex;

public static class Reveal
{
    /// <summary>
    /// Animations run only when Begin reports a re-render of the same screen.
    /// </summary>
    static bool same;
    static Dictionary<string, Unfold> last = new();
    static Dictionary<string, Unfold> now = new();

    public static void Begin(bool sameScreen) { same = sameScreen; now = new(); }

    public static void End() => last = now;

    static bool Moving => same && Ui.Motion && !App.ShotMode;

    static readonly IEasingFunction Out = new BezierEase { X1 = 0, Y1 = 0, X2 = 0.58, Y2 = 1, EasingMode = EasingMode.EaseIn };

    public static void Slot(Panel into, string key, FrameworkElement? el)
    {
        last.TryGetValue(key, out var was);

        if (el is not null)
        {
            var slot = new Unfold { Child = el };
            now[key] = slot;
            // Height opens over 250 ms, then the content fades in over 150 ms.
            if (was is null && Moving)
            {
                slot.Share = 0;
                el.Opacity = 0;
                slot.BeginAnimation(Unfold.ShareProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)) { EasingFunction = Out });
                el.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
                        { BeginTime = TimeSpan.FromMilliseconds(250), EasingFunction = Ui.Ease });
            }
            into.Children.Add(slot);
            return;
        }

        // Folds only a previous slot that was visibly laid out.
        if (was is null || !Moving || was.ActualHeight <= 0 || was.Child is null) return;

        // A visual can have only one parent, so it is detached from the previous render's panel
        // first.
        if (was.Parent is Panel old) old.Children.Remove(was);

        if (was.Child is not FrameworkElement content) return;
        // Captures the current values so an interrupted unfold, say at Share 0.6, folds from 0.6
        // rather than jumping.
        double share = was.Share;
        double op = content.Opacity;

        was.BeginAnimation(Unfold.ShareProperty, null);
        was.Share = share;
        content.BeginAnimation(UIElement.OpacityProperty, null);
        content.Opacity = op;

        // The folding slot can no longer be clicked or hold keyboard focus.
        was.ClipToBounds = true;
        content.IsHitTestVisible = false;
        if (content.IsKeyboardFocusWithin) System.Windows.Input.Keyboard.ClearFocus();

        var anim = new DoubleAnimation(share, 0, TimeSpan.FromMilliseconds(250)) { EasingFunction = Out };
        anim.Completed += (_, _) => { if (was.Parent is Panel p) p.Children.Remove(was); };
        was.BeginAnimation(Unfold.ShareProperty, anim);
        content.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(100)) { EasingFunction = Ui.Ease });

        // Added where this key's Slot call falls, so it folds away in its old place.
        into.Children.Add(was);
    }
}

/// <summary>The child is laid out at its full size and the height shown follows Share: nothing is stretched or squeezed.</summary>
public sealed class Unfold : Decorator
{
    public double Share
    {
        get => (double)GetValue(ShareProperty);
        set => SetValue(ShareProperty, value);
    }

    /// <summary>
    /// Defaults to fully open. Changes re-measure, and clipping turns on below 1.
    /// </summary>
    public static readonly DependencyProperty ShareProperty =
        DependencyProperty.Register(nameof(Share), typeof(double), typeof(Unfold),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsMeasure,
            (d, e) => ((UIElement)d).ClipToBounds = (double)e.NewValue < 1));

    /// <summary>
    /// Measures with unlimited height to get the natural size, then reports a scaled height.
    /// Example: a child 80 px tall at Share 0.25 reports 20.
    /// </summary>
    protected override Size MeasureOverride(Size c)
    {
        if (Child is null) return default;
        Child.Measure(new Size(c.Width, double.PositiveInfinity));
        return new Size(Child.DesiredSize.Width,
            Child.DesiredSize.Height * Math.Clamp(Share, 0, 1));
    }

    protected override Size ArrangeOverride(Size s)
    {
        // Arranges the child at full height from the top, so the part below the reported height is
        // clipped.
        Child?.Arrange(new Rect(0, 0, s.Width, Child.DesiredSize.Height));
        return s;
    }
}
