/*
 * Loads the installer window from the embedded "ui.xaml" resource and resolves named elements from
 * it, then switches between three screens (Main, Progress, Done) by toggling their visibility and
 * running Motion animations. The progress list is built in code as StepRow objects kept in
 * `steps`, so EnterProgress must run before StepStarted or StepDone, which index that list. Each
 * row moves from pending to a spinning arc to a tick, and StepDone widens the fill bar in
 * proportion to finished steps. Links gathered into SiteLinks during construction share tooltip
 * and hover-underline handlers.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ValvaVexSetup;

/// <summary>Лицо мастера установки: экраны окна и строки шагов.</summary>
class Screens
{
    public readonly FrameworkElement Root;
    public readonly Border Chrome;
    public readonly FrameworkElement Body, Main, Progress, Done, Buttons;
    public readonly List<Hyperlink> SiteLinks = new();
    /// <summary>
    /// Rebuilt by every EnterProgress call and indexed by StepStarted and StepDone.
    /// </summary>
    private readonly List<StepRow> steps = new();

    public Screens()
    {
        // The resource name must match exactly; a missing resource throws instead of giving an
        // empty window.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ui.xaml")
            ?? throw new System.InvalidOperationException("Нет разметки окна");
        Root = (FrameworkElement)XamlReader.Load(stream);
        // Set on the root so the font is inherited by every text element that does not override
        // it.
        Root.SetValue(TextElement.FontFamilyProperty, Ui.Font);

        Chrome = El<Border>("Chrome");
        Body = El<FrameworkElement>("Body");
        Main = El<FrameworkElement>("Main");
        Progress = El<FrameworkElement>("Progress");
        Done = El<FrameworkElement>("Done");
        Buttons = El<FrameworkElement>("Buttons");

        El<Border>("Grain").Background = Grain.Brush;
        Ui.Letterspace(El<TextBlock>("FolderLabel"), 0.06);

        // Meta adds its inlines before CssBaselines runs over Root, so that text already exists
        // when baselines are applied.
        Meta(El<TextBlock>("Meta"));
        Ui.CssBaselines(Root);

        var page = El<Hyperlink>("PageLink");
        page.NavigateUri = new System.Uri(Brand.PageUrl);
        SiteLinks.Add(page);
        // SiteLinks holds both the Meta site link and the page link at this point; links added
        // later get no tooltip or hover handlers.
        foreach (var s in SiteLinks)
        {
            s.ToolTip = s.NavigateUri.AbsoluteUri;
            s.MouseEnter += (o, e) => s.TextDecorations = TextDecorations.Underline;
            s.MouseLeave += (o, e) => s.TextDecorations = null;
        }

        foreach (var name in new[] { "DesktopOpt", "LaunchOpt" })
        {
            var cb = El<CheckBox>(name);
            cb.Checked += (o, e) =>
            {
                // Building the template first lets FindName see the "Tick" part on the first
                // check; if it is not found, no pop plays.
                cb.ApplyTemplate();
                if (cb.Template.FindName("Tick", cb) is UIElement tick) Motion.Pop(tick);
            };
        }
    }

    /// <summary>
    /// Replaces all inlines with version and publisher text followed by a hyperlink whose visible
    /// text is only the host part of SiteUrl.
    /// </summary>
    private void Meta(TextBlock tb)
    {
        tb.Inlines.Clear();
        tb.Inlines.Add(new Run("v" + Brand.Version + "  ·  by " + Brand.Publisher + "  ·  "));
        var site = new Hyperlink(new Run(new System.Uri(Brand.SiteUrl).Host)) { NavigateUri = new System.Uri(Brand.SiteUrl) };
        site.Foreground = Ui.Brush("#35B8B4");
        site.TextDecorations = null;
        site.Cursor = Cursors.Hand;
        site.FontWeight = FontWeights.SemiBold;
        tb.Inlines.Add(site);
        SiteLinks.Add(site);
    }

    // ===== элементы =====
    public T El<T>(string name) where T : class
        => Root.FindName(name) as T ?? throw new System.InvalidOperationException("Нет элемента " + name);

    /// <summary>
    /// Each accessor looks the element up again through El, which throws when the name is missing
    /// or has another type.
    /// </summary>
    public Button Primary => El<Button>("PrimaryBtn");
    public Button Secondary => El<Button>("SecondaryBtn");
    public CheckBox DesktopOpt => El<CheckBox>("DesktopOpt");
    public CheckBox LaunchOpt => El<CheckBox>("LaunchOpt");

    // ===== переходы =====
    private void Show(FrameworkElement screen)
    {
        foreach (var s in new[] { Main, Progress, Done })
        {
            // Removing the running opacity animation is needed, because a held animation value
            // would otherwise override the local Opacity of 1.
            s.BeginAnimation(UIElement.OpacityProperty, null);
            s.Opacity = 1;
            s.Visibility = ReferenceEquals(s, screen) ? Visibility.Visible : Visibility.Collapsed;
        }
        // The Done screen hides Body; the action buttons appear only with Main.
        Body.Visibility = ReferenceEquals(screen, Done) ? Visibility.Collapsed : Visibility.Visible;
        Buttons.Visibility = ReferenceEquals(screen, Main) ? Visibility.Visible : Visibility.Collapsed;
        El<TextBlock>("Meta").Margin = new Thickness(0, 0, 0, ReferenceEquals(screen, Main) ? 1 : 0);
        Motion.Appear(screen);
        if (ReferenceEquals(screen, Main)) Motion.Appear(Buttons);
    }

    public void EnterMain() => Show(Main);

    public void SetFolder(string dir, string status, bool canChange)
    {
        var path = El<TextBlock>("FolderPath");
        path.Text = dir;
        path.ToolTip = dir;
        El<TextBlock>("FolderStatus").Text = status;
        El<UIElement>("BrowseBtn").Visibility = canChange ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A null secondary label hides that button, and its content becomes an empty string rather
    /// than null.
    /// </summary>
    public void SetButtons(string primary, bool primaryOn, string secondary)
    {
        Primary.Content = primary;
        Primary.IsEnabled = primaryOn;
        Secondary.Content = secondary ?? "";
        Secondary.Visibility = secondary == null ? Visibility.Collapsed : Visibility.Visible;
    }

    public void ShowMessage(bool error, string title, string text)
    {
        var box = El<Border>("MsgBox");
        // Two palettes: the error tones when error is true, the warm warning tones otherwise.
        box.Background = Ui.Brush(error ? "#1F1714" : "#1E1911");
        box.BorderBrush = Ui.Brush(error ? "#43302A" : "#5A4A2A");
        var tone = Ui.Brush(error ? "#E0928B" : "#D2B383");
        El<Path>("MsgIconCircle").Stroke = tone;
        El<Path>("MsgIconMark").Stroke = tone;
        var tb = El<TextBlock>("MsgText");
        tb.Foreground = Ui.Brush(error ? "#F0B7A6" : "#E9D7B4");
        tb.Inlines.Clear();
        tb.Inlines.Add(new Run(title) { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold });
        // The body text is added after a space only when it is non-empty, so a title can stand
        // alone.
        if (!string.IsNullOrEmpty(text)) tb.Inlines.Add(new Run(" " + text));
        box.Visibility = Visibility.Visible;
        Motion.Appear(box);
    }

    public void HideMessage() => El<UIElement>("MsgBox").Visibility = Visibility.Collapsed;

    public void EnterProgress(string title, string[] labels)
    {
        HideMessage();
        Show(Progress);
        El<TextBlock>("ProgTitle").Text = title;
        var list = El<StackPanel>("StepList");
        list.Children.Clear();
        steps.Clear();

        // Rows are 20 high on a 29.575 pitch; each gap is the rounded position minus the previous
        // bottom. For example i=0 gives gap 0 and prev 20, i=1 gives cur 30 and gap 10, i=2 gives
        // cur 59 and gap 9, i=3 gives cur 89 and gap 10.
        int prev = 0;
        for (int i = 0; i < labels.Length; i++)
        {
            var cur = (int)System.Math.Round(i * 29.575);
            var row = new StepRow(labels[i], cur - prev);
            prev = cur + 20;
            steps.Add(row);
            list.Children.Add(row.Row);
        }
        // The track margin absorbs rounding drift: with four labels total is 108.3, rounded to
        // 108, and prev is 109, so the top margin is 22+108-109 = 21; with three it is 22+79-79 =
        // 22.
        double total = labels.Length * 19.575 + (labels.Length - 1) * 10.0;
        El<FrameworkElement>("ProgTrack").Margin = new Thickness(0, 22 + System.Math.Round(total) - prev, 0, 0);

        var fill = El<FrameworkElement>("ProgFill");
        // Clearing the width animation first lets the reset to zero take effect instead of the
        // last animated width.
        fill.BeginAnimation(FrameworkElement.WidthProperty, null);
        fill.Width = 0;
        Motion.FillShine(El<Shape>("ProgSweep"));
    }

    public double TrackWidth()
    {
        var w = El<FrameworkElement>("ProgTrack").ActualWidth;
        // ActualWidth is 0 before the track has been laid out, so 558 is used then.
        return w > 0 ? w : 558;
    }

    /// <summary>
    /// The index must fall within the labels passed to the last EnterProgress.
    /// </summary>
    public void StepStarted(int i) => steps[i].Start();

    public void StepDone(int i)
    {
        steps[i].Finish();
        // The fill grows to the finished share of the track over 0.4: with 558 width and four
        // steps, finishing step index 1 targets 558*2/4 = 279.
        Motion.Width(El<FrameworkElement>("ProgFill"), TrackWidth() * (i + 1) / steps.Count, 0.4);
    }

    public void EnterDone(string title, string text, string button)
    {
        Show(Done);
        El<TextBlock>("DoneTitle").Text = title;
        El<TextBlock>("DoneText").Text = text;
        El<Button>("DoneBtn").Content = button;
        // Burst and pop play each time the Done screen is entered.
        Motion.Burst(El<UIElement>("DoneBurst"));
        Motion.Pop(El<UIElement>("DoneTickBadge"));
    }

    // ===== строка шага: пусто → крутилка → галочка =====
    private class StepRow
    {
        public readonly Grid Row;
        private readonly Grid icon;
        private readonly TextBlock label;

        public StepRow(string text, double gap)
        {
            // The gap computed in EnterProgress becomes the row's top margin.
            Row = new Grid { Margin = new Thickness(0, gap, 0, 0) };
            Row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // иконка 18
            Row.ColumnDefinitions.Add(new ColumnDefinition());                            // надпись 10
            icon = new Grid { Name = "StepIcon", Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
            label = new TextBlock
            {
                Name = "StepText", Text = text, FontSize = 13.5, LineHeight = 20, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                BaselineOffset = Ui.CssBaseline(20, 13.5)
            };
            Grid.SetColumn(label, 1);
            Row.Children.Add(icon);
            Row.Children.Add(label);
            // Every row starts in the pending state: an outlined circle and a grey, normal-weight
            // label.
            Pending();
        }

        private void Pending()
        {
            icon.Children.Clear();
            icon.Children.Add(new Ellipse { Stroke = Ui.Brush("#3A454B"), StrokeThickness = 1.5 });
            label.Foreground = Ui.Brush("#8A969C");
            label.FontWeight = FontWeights.Normal;
        }

        public void Start()
        {
            // Each state clears the icon first, so only one state's visuals are present at a time.
            icon.Children.Clear();
            var arc = new Path
            {
                Data = Geometry.Parse("M14.83,3.17 A8.25,8.25 0 1 1 3.17,3.17"),
                Stroke = Ui.Brush("#35B8B4"), StrokeThickness = 1.5, Width = 18, Height = 18
            };
            icon.Children.Add(arc);
            Motion.Spin(arc);
            label.Foreground = Brushes.White;
            label.FontWeight = FontWeights.SemiBold;
        }

        /// <summary>
        /// Finish replaces the spinning arc with a filled circle and a popped tick, and dims the
        /// label back to normal weight.
        /// </summary>
        public void Finish()
        {
            icon.Children.Clear();
            icon.Children.Add(new Ellipse { Fill = Ui.Brush("#14807F"), Stroke = Ui.Brush("#14807F"), StrokeThickness = 1.5 });
            var tick = new TextBlock
            {
                Text = "✓", FontSize = 10, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            icon.Children.Add(tick);
            Motion.Pop(tick);
            label.Foreground = Ui.Brush("#C7CFD3");
            label.FontWeight = FontWeights.Normal;
        }
    }
}
