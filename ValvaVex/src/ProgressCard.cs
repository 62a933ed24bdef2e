/*
 * Shows one install job as a card: a header with title and figures, a thin track whose fill widens
 * with the download share, four step rows and a footer with a message and buttons. The constructor
 * builds the fixed parts once. Each job change is queued to the UI thread and runs Update, which
 * redraws the texts and the fill every time but rebuilds the step rows and footer only when the
 * step or the error text differs from what was last shown. Resizing the track also reruns Update
 * so the fill keeps its proportion, and unloading the card unhooks it from the job and stops its
 * animations.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace ValvaVex;

public sealed class ProgressCard
{
    /// <summary>
    /// The element the caller places in its layout; its Unloaded event ends the card's work.
    /// </summary>
    public readonly FrameworkElement Root;

    readonly Job job;
    readonly Shell shell;
    readonly TextBlock title, figures;
    readonly Border fill;
    readonly Rectangle sweep;
    readonly Grid fillBox;
    /// <summary>
    /// Moves the sweep brush in brush-relative units. The bright band spans 0 to 0.30 of the
    /// gradient, so an offset of -0.3 puts it just off the left edge and 1 puts it past the right.
    /// </summary>
    readonly TranslateTransform run;
    readonly Grid track;
    readonly StackPanel steps;
    readonly Grid foot;
    /// <summary>The current step's spinning ring, stopped when the step list is rebuilt or the card leaves.</summary>
    RotateTransform spin;
    /// <summary>
    /// Together with shownError starting as null, this makes the first Update see a change and
    /// build the step rows and footer.
    /// </summary>
    Step shownStep = (Step)(-1);
    string shownError;

    public ProgressCard(Shell s, Job j)
    {
        shell = s;
        job = j;

        title = Ui.T("", 14, Ui.White, bold: true, height: 1.45);
        figures = Ui.T("", 12, Ui.Muted, height: 1.45);
        fill = new Border { CornerRadius = new CornerRadius(2), ClipToBounds = true };
        sweep = new Rectangle();
        // Starts at zero width. Update sets it to a share of the track width, and ClipToBounds
        // cuts both the fill and the sweep to that width.
        fillBox = new Grid { HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true, Width = 0 };
        run = new TranslateTransform(-0.3, 0);

        track = new Grid { Height = 3, Margin = new Thickness(0, 12, 0, 0) };
        steps = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        foot = new Grid { Margin = new Thickness(0, 14, 0, 0) };

        var left = new StackPanel();
        var head = new Grid();
        head.Children.Add(title);
        figures.HorizontalAlignment = HorizontalAlignment.Right;
        figures.VerticalAlignment = VerticalAlignment.Bottom;
        head.Children.Add(figures);
        left.Children.Add(head);

        track.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = Ui.B("#1D2326") });
        fill.Background = new LinearGradientBrush(Ui.C("#0E6664"), Ui.C("#35B8B4"), 0);
        fill.Effect = new DropShadowEffect { Color = Ui.C("#35B8B4"), BlurRadius = 15, ShadowDepth = 0, Opacity = 1 };
        fillBox.Children.Add(fill);
        sweep.Fill = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
                new GradientStop(Color.FromArgb(102, 255, 255, 255), 0.15),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.30),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 1),
            }, 0)
        { RelativeTransform = run };
        fillBox.Children.Add(sweep);
        // When motion is off or ShotMode is on, run stays at -0.3 and the band sits outside the
        // fill, so no highlight is drawn.
        if (Ui.Motion && !App.ShotMode)
        {
            var anim = new DoubleAnimation(-0.3, 1, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever };
            Timeline.SetDesiredFrameRate(anim, 120);
            run.BeginAnimation(TranslateTransform.XProperty, anim);
        }
        track.Children.Add(fillBox);
        // ActualWidth is zero before the first layout, so Update runs again once the track has a
        // real width.
        track.SizeChanged += (_, _) => Update();

        left.Children.Add(track);
        left.Children.Add(steps);
        left.Children.Add(foot);

        Root = Ui.WithEdge(Ui.Card(left, 12, new Thickness(16, 14, 16, 14), false), 14, 0.18);
        Root.Margin = new Thickness(0, 14, 0, 0);

        job.Changed += OnChanged;
        // Unsubscribes from the job and stops the endless sweep and spinner once the card leaves the
        // tree, so the job does not keep a dead card alive.
        Root.Unloaded += (_, _) =>
        {
            job.Changed -= OnChanged;
            run.BeginAnimation(TranslateTransform.XProperty, null);
            spin?.BeginAnimation(RotateTransform.AngleProperty, null);
        };
        // Draws the job's current state right away instead of waiting for its first change.
        Update();
    }

    /// <summary>
    /// Queues Update on the card's dispatcher, so it runs on the UI thread whichever thread raised
    /// Changed.
    /// </summary>
    void OnChanged() => Root.Dispatcher.BeginInvoke((Action)Update);

    /// <summary>
    /// Formats bytes as mebibytes with precision that shrinks as the value grows. Examples:
    /// 5,242,880 bytes gives "5.00", trimmed to "5"; 13,107,200 gives "12.5", shown as "12,5";
    /// 157,286,400 gives "150".
    /// </summary>
    static string Mb(long b)
    {
        double v = b / 1048576.0;
        string s = v.ToString(v >= 100 ? "F0" : v >= 10 ? "F1" : "F2", System.Globalization.CultureInfo.InvariantCulture);
        // Trims only when there is a decimal point, because otherwise an integer such as "150"
        // would lose its real zero and become "15".
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        return s.Replace('.', ',') + " МБ";
    }

    void Update()
    {
        // If the job is no longer registered under its slug, or another job has replaced it, the
        // card only tells the shell and leaves its visuals alone.
        if (!Installer.Jobs.TryGetValue(job.State.Work.Slug, out var now) || now != job)
        {
            shell.StepChanged(job);
            return;
        }
        bool done = job.Step == Step.Done;

        title.Text = done ? "Готово — установлена версия " + job.Version
                   : (job.Update ? "Обновляю до " : "Устанавливаю ") + job.Version;
        // Math.Max keeps the total at least as large as the bytes already received. With a Total
        // of 0, the text reads as Done out of Done.
        figures.Text = job.Step switch
        {
            Step.Download => Mb(job.Done) + " из " + Mb(Math.Max(job.Total, job.Done))
                           + " · " + (job.Speed / 1048576.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " МБ/с",
            Step.Verify => Mb(Math.Max(job.Total, job.Done)) + " загружено",
            Step.Installer => "файл сверен",
            _ => "установлена " + job.Version,
        };

        // Only a download with a known total shows a partial bar. Done is capped at Total, and
        // every other case fills the whole track. Example: 30 MB of 120 MB on a 400 px track gives
        // a target of 100 px.
        double share = job.Step == Step.Download && job.Total > 0
            ? Math.Min(1, (double)job.Done / job.Total) : 1;
        double target = track.ActualWidth * share;
        double prev = double.IsNaN(fillBox.Width) ? 0 : fillBox.ActualWidth;
        // Animates only when growing from a visible width. Shrinking, the first draw and motion
        // off all snap instead. The held animation must be cleared first, or its value would
        // override the local Width.
        if (Ui.Motion && !App.ShotMode && prev > 0 && target > prev)
            fillBox.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(target, TimeSpan.FromMilliseconds(300)) { EasingFunction = Ui.Ease });
        else
        {
            fillBox.BeginAnimation(FrameworkElement.WidthProperty, null);
            fillBox.Width = target;
        }
        // A finished job loses its glow and its moving sweep.
        if (done)
        {
            fill.Effect = null;
            sweep.Visibility = Visibility.Collapsed;
            run.BeginAnimation(TranslateTransform.XProperty, null);
        }

        // Progress ticks arrive often. Rebuilding only on a change of step or error keeps the
        // rows, their fade-in and the spinner from restarting on every tick.
        if (job.Step != shownStep || job.Error != shownError)
        {
            shownStep = job.Step;
            shownError = job.Error;
            BuildSteps();
            BuildFoot();
            shell.StepChanged(job);
        }
    }

    void BuildSteps()
    {
        // Stops the old spinner before its row is thrown away.
        spin?.BeginAnimation(RotateTransform.AngleProperty, null);
        steps.Children.Clear();
        // Row i matches the step whose integer value is i.
        var names = new[] { "Загрузка архива", "Сверка файла", "Установщик открыт — завершите установку в его окне", "Готово" };
        for (int i = 0; i < names.Length; i++)
        {
            // Rows before the current step, or every row once Done, are ready. The current row
            // either spins or shows the error mark, and later rows are grey outlines. Example:
            // with (int)job.Step equal to 1 and a non-empty Error, row 0 is checked, row 1 shows
            // "!", and rows 2 and 3 stay empty.
            bool ready = job.Step == Step.Done || (int)job.Step > i;
            bool now = !ready && i == (int)job.Step && job.Error.Length == 0;
            bool error = !ready && i == (int)job.Step && job.Error.Length > 0;

            var mark = new Grid { Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };

            if (error)
            {
                mark.Children.Add(new Ellipse { Fill = Ui.B("#43302A"), Stroke = Ui.B("#E0928B"), StrokeThickness = 1.5 });
                var e = Ui.T("!", 11, Ui.B("#E0928B"), bold: true, height: 1);
                e.HorizontalAlignment = HorizontalAlignment.Center; e.VerticalAlignment = VerticalAlignment.Center;
                mark.Children.Add(e);
            }
            else if (ready)
            {
                mark.Children.Add(new Ellipse { Fill = Ui.R("Teal") });
                var c = Ui.Icon("check", 10, Ui.White, 2);
                c.HorizontalAlignment = HorizontalAlignment.Center; c.VerticalAlignment = VerticalAlignment.Center;
                mark.Children.Add(c);
            }
            else if (now)
            {
                var arc = new Ellipse { StrokeThickness = 1.5, RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform() };
                // The first 22% of the vertical gradient is transparent, so the ring is drawn as
                // an arc with a gap that shows the rotation.
                arc.Stroke = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0, 53, 184, 180), 0),
                    new GradientStop(Color.FromArgb(0, 53, 184, 180), 0.22),
                    new GradientStop(Ui.C("#35B8B4"), 0.23),
                    new GradientStop(Ui.C("#35B8B4"), 1),
                }, 90);
                mark.Children.Add(arc);
                // Kept in spin so the next rebuild or Unloaded can stop it.
                if (Ui.Motion)
                    (spin = (RotateTransform)arc.RenderTransform).BeginAnimation(RotateTransform.AngleProperty,
                        new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            }
            else
            {
                mark.Children.Add(new Ellipse { Stroke = Ui.B("#3A454B"), StrokeThickness = 1.5 });
            }

            var t = Ui.T("", 13, error ? Ui.B("#F0B7A6") : ready ? Ui.Soft : now ? Ui.White : Ui.Muted,
                         bold: now || error, height: 1.45);
            t.Inlines.Add(new Run(names[i]));

            // An error kind outside the three listed gives no detail. Without an error, only the
            // current first or second row, or the last row once Done, gets a detail.
            string detail =
                error ? job.ErrorKind == "sum" ? "SHA-256 не совпал с сайтом"
                        : job.ErrorKind == "net" ? "связь прервалась"
                        : job.ErrorKind == "installer" ? "установщик закрыт без установки"
                        : null
                : i == 0 && now ? "с valvavex.ru"
                : i == 1 && now ? "SHA-256 совпадает с сайтом"
                : i == 3 && job.Step == Step.Done ? "версия " + job.Version
                : null;
            if (detail is not null)
            {
                t.Inlines.Add(Ui.GapRun(14));
                t.Inlines.Add(new Run(detail) { FontSize = 12, FontWeight = FontWeights.Normal, Foreground = Ui.Muted });
            }

            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, i == 0 ? 0 : 9, 0, 0),
            };
            row.Children.Add(mark);
            row.Children.Add(t);
            steps.Children.Add(row);

            // Each rebuilt row fades in over 150 ms.
            if (Ui.Motion && !App.ShotMode)
            {
                row.Opacity = 0;
                row.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
            }
        }
    }

    /// <summary>
    /// Rebuilt together with the step rows whenever the step or error changes.
    /// </summary>
    void BuildFoot()
    {
        foot.Children.Clear();
        var w = job.State.Work;

        if (job.Error.Length > 0)
        {
            FrameworkElement action;
            // An installer error offers reopening the installer, plus a cancel that forgets the
            // work and re-renders the shell. Other errors offer a single retry.
            if (job.ErrorKind == "installer")
            {
                var pair = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children = { Ui.Btn("Открыть установщик", false, Ui.Size.Sm, act: () => Installer.Retry(job)) } };
                var cancel = Ui.Btn("Отменить", false, Ui.Size.Sm, act: () => { Installer.Forget(w); shell.Render(); });
                cancel.Margin = new Thickness(8, 0, 0, 0);
                pair.Children.Add(cancel);
                action = pair;
            }
            else action = Ui.Btn("Повторить", false, Ui.Size.Sm, act: () => Installer.Retry(job));

            var msg = Ui.P("", 12.5, Ui.B("#F0B7A6"), 1.45, 0);
            // Splits at the first ". " so the first sentence is bold white. Example: "A failed.
            // Try again" gives a bold "A failed." followed by " Try again". The check for a value
            // above zero needs text before the dot.
            int dot = job.Error.IndexOf(". ");
            if (dot > 0)
            {
                msg.Inlines.Add(new Run(job.Error.Substring(0, dot + 1)) { Foreground = Ui.White, FontWeight = FontWeights.SemiBold });
                msg.Inlines.Add(new Run(job.Error.Substring(dot + 1)));
            }
            else msg.Text = job.Error;

            var banner = Ui.Banner(danger: true, msg, action);
            banner.Margin = new Thickness(0);
            foot.Children.Add(banner);
            return;
        }

        var body = Ui.P("", 12, Ui.Muted, 1.45, 0);
        FrameworkElement actionRight;

        // Download and Verify can be cancelled, the installer step can bring its window forward,
        // and any other step is treated as finished.
        switch (job.Step)
        {
            case Step.Download:
                body.Text = "Загружаем архив работы с valvavex.ru — потом сверим его и откроем знакомый установщик.";
                actionRight = Ui.Btn("Отменить", false, Ui.Size.Sm, act: () => Installer.CancelJob(job));
                break;
            case Step.Verify:
                body.Text = "Сверяем контрольную сумму архива с той, что на сайте.";
                actionRight = Ui.Btn("Отменить", false, Ui.Size.Sm, act: () => Installer.CancelJob(job));
                break;
            case Step.Installer:
                body.Inlines.Add(new Run("Окно установщика открыто поверх.") { Foreground = Ui.White, FontWeight = FontWeights.SemiBold });
                body.Inlines.Add(new Run(" Выберите галочки и нажмите «" + (job.Update ? "Обновить" : "Установить") + "» в нём — дальше всё само."));
                actionRight = Ui.Btn("Показать окно установщика", false, Ui.Size.Sm, act: () => Installer.ShowSetup(job));
                break;
            default: // Готово
                // Adds a plural ending when the title starts with either of the two listed words.
                body.Inlines.Add(new Run("«" + w.Title + "» " + job.Version + " установлен" + (w.Title.StartsWith("Умные") || w.Title.StartsWith("Дополнительные") ? "ы" : "") + ".")
                    { Foreground = Ui.White, FontWeight = FontWeights.SemiBold });
                body.Inlines.Add(new Run(" " + DoneText(w)));
                actionRight = Ui.Btn("Готово", true, Ui.Size.Sm, act: () => { Installer.Forget(w); shell.Render(); });
                break;
        }

        actionRight.VerticalAlignment = VerticalAlignment.Center;
        body.VerticalAlignment = VerticalAlignment.Center;

        // The text takes the remaining width, followed by an 8 px gap and the button at its
        // natural width.
        var row = Ui.Row((Ui.Star, body), (Ui.Px(8), null), (Ui.Auto, actionRight));
        foot.Children.Add(row);
    }

    /// <summary>
    /// Uses the "done" string from the App JSON object when it is present and not empty. A JSON
    /// null yields null from GetString and falls back to the default text.
    /// </summary>
    static string DoneText(WorkInfo w)
    {
        if (w.App.ValueKind == JsonValueKind.Object && w.App.TryGetProperty("done", out var d))
        {
            var s = d.GetString();
            if (!string.IsNullOrEmpty(s)) return s;
        }
        return "Запускайте игру через Steam как обычно.";
    }
}
