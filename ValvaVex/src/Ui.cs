/*
 * The app's look in code: the dark theme's colours and brushes, text blocks, buttons, icons, cards,
 * banners and grid rows that the window, the tray menu, the viewer and the progress card build on.
 * Static value-type members are properties, so that reading WorkState's Ui.St never lays out a
 * WPF value type.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ValvaVex;

public static class Ui
{
    /// Состояние работы у этого человека (WorkState.St).
    public enum St { None, Ok, Upd, Check, Checked }

    /// Размер кнопки: Sm — в карточках и строках, Md — главное действие страницы.
    public enum Size { Sm, Md }

    /// Анимации по системной настройке «Анимация в окнах»; без неё всё встаёт сразу.
    public static bool Motion = SystemParameters.ClientAreaAnimation;

    public static readonly BezierEase Ease = Frozen(new BezierEase());

    /// Масштаб монитора окна (1 при 96 dpi); окно задаёт его через SetDpi.
    public static double Dpi { get; private set; } = 1;
    public static event Action DpiChanged;

    public static void SetDpi(double dpi)
    {
        if (dpi <= 0 || dpi == Dpi) return;
        Dpi = dpi;
        DpiChanged?.Invoke();
    }

    /// Один физический пиксель в единицах WPF.
    public static double HairW => 1 / Dpi;
    public static Thickness Hair => new(HairW);

    public static readonly SolidColorBrush White = B("#F3F6F7");
    public static readonly SolidColorBrush TextB = B("#C7CFD3");
    public static readonly SolidColorBrush Soft = B("#A9B4BA");
    public static readonly SolidColorBrush Muted = B("#8A969C");
    public static readonly SolidColorBrush LineB = B("#2A3338");
    public static readonly SolidColorBrush Bright = B("#5FD4CF");

    static readonly Dictionary<string, SolidColorBrush> Named = new()
    {
        ["Teal"] = B("#35B8B4"), ["Card"] = B("#1B2226"), ["Edge"] = B("#2A3338"),
        ["Page"] = B("#12171A"), ["Bar"] = B("#161C1F"), ["Text"] = TextB,
    };

    public static SolidColorBrush R(string name) => Named[name];

    public static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    public static SolidColorBrush B(string hex) => Frozen(new SolidColorBrush(C(hex)));

    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    // ---------- текст ----------

    /// Строка текста; height — высота строки в долях кегля.
    public static TextBlock T(string text, double size, Brush brush, bool bold = false, bool wrap = false, double height = 1.45) => new()
    {
        Text = text, FontSize = size, Foreground = brush,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        LineHeight = size * height, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
    };

    /// Абзац с переносами; lines > 0 — не больше стольких строк, дальше многоточие.
    public static TextBlock P(string text, double size, Brush brush, double height, int lines)
    {
        var t = T(text, size, brush, false, true, height);
        if (lines > 0) { t.MaxHeight = lines * size * height + 0.5; t.TextTrimming = TextTrimming.WordEllipsis; }
        return t;
    }

    /// Пробел в один em, кеглем равный зазору: ровно px между двумя кусками строки.
    public static Run GapRun(double px) => new("\u2003") { FontSize = px };

    // ---------- кнопки ----------

    public static Button Btn(string text, bool primary, Size size, Action act)
    {
        bool sm = size == Size.Sm;
        var b = new Button
        {
            Content = text, FontSize = sm ? 12.5 : 13.5, FontWeight = FontWeights.SemiBold,
            Height = sm ? 30 : 38, Padding = new Thickness(sm ? 12 : 20, 0, sm ? 12 : 20, 0),
            BorderBrush = primary ? Brushes.Transparent : LineB, BorderThickness = Hair,
            Template = Rounded(sm ? 6 : 8), Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        if (primary) Hover(b, C("#35B8B4"), C("#4CCBC7"), C("#0F1315"), C("#0F1315"));
        else Hover(b, C("#212A2F"), C("#29343A"), C("#C7CFD3"), C("#F3F6F7"));
        if (act != null) b.Click += (_, _) => act();
        return b;
    }

    public static Button IconBtn(string icon, double size, double iconSize, Action act)
    {
        var b = new Button
        {
            Width = size, Height = size, Content = Icon(icon, iconSize), Template = Rounded(size / 2),
            BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
        };
        Hover(b, Colors.Transparent, Color.FromArgb(0x14, 255, 255, 255), C("#A9B4BA"), C("#F3F6F7"));
        if (act != null) b.Click += (_, _) => act();
        return b;
    }

    /// Кнопка без своего вида: её содержимое (карточка, картинка, строка) и есть кнопка.
    public static readonly ControlTemplate Bare = new(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

    /// Скруглённая подложка из Background/BorderBrush кнопки с содержимым по центру.
    static ControlTemplate Rounded(double radius)
    {
        var brd = new FrameworkElementFactory(typeof(Border));
        brd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        brd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        brd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        brd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        brd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        brd.AppendChild(cp);
        return new ControlTemplate(typeof(Button)) { VisualTree = brd };
    }

    sealed class Tones { public Color Back, BackOver, Fore, ForeOver; }
    static readonly ConditionalWeakTable<Button, Tones> tones = new();

    /// Цвета кнопки и под мышью. Повторный вызов заменяет прежние цвета.
    public static void Hover(Button b, Color back, Color backOver, Color fore, Color foreOver)
    {
        bool first = !tones.TryGetValue(b, out var t);
        if (first) { t = new Tones(); tones.Add(b, t); }
        t.Back = back; t.BackOver = backOver; t.Fore = fore; t.ForeOver = foreOver;
        b.Background = new SolidColorBrush(b.IsMouseOver ? backOver : back);
        b.Foreground = new SolidColorBrush(b.IsMouseOver ? foreOver : fore);
        if (!first) return;
        b.MouseEnter += (_, _) => { To(b.Background, t.BackOver); To(b.Foreground, t.ForeOver); };
        b.MouseLeave += (_, _) => { To(b.Background, t.Back); To(b.Foreground, t.Fore); };
    }

    static void To(Brush brush, Color c)
    {
        if (brush is not SolidColorBrush s || s.IsFrozen) return;
        if (Motion) s.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(c, TimeSpan.FromMilliseconds(120)) { EasingFunction = Ease });
        else { s.BeginAnimation(SolidColorBrush.ColorProperty, null); s.Color = c; }
    }

    // ---------- значки ----------

    static readonly Dictionary<string, string> Icons = new()
    {
        ["x"] = "M0,0 L10,10 M10,0 L0,10",
        ["back"] = "M6,0 L0,6 L6,12",
        ["check"] = "M0,5 L4,9 L12,0",
        // три залитые точки
        ["more"] = "M0,1.5 a1.5,1.5 0 1 0 3,0 a1.5,1.5 0 1 0 -3,0 M4.5,1.5 a1.5,1.5 0 1 0 3,0 a1.5,1.5 0 1 0 -3,0 M9,1.5 a1.5,1.5 0 1 0 3,0 a1.5,1.5 0 1 0 -3,0",
    };

    /// Значок линией (точки «more» — заливкой); без brush — цветом текста кнопки, в которой стоит (и её Hover).
    public static FrameworkElement Icon(string name, double size, Brush brush = null, double thickness = 1.6)
    {
        var p = new Path
        {
            Data = Geometry.Parse(Icons[name]), Width = size, Height = size, Stretch = Stretch.Uniform,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
        };
        var ink = name == "more" ? Shape.FillProperty : Shape.StrokeProperty;
        if (brush != null) p.SetValue(ink, brush);
        else p.SetBinding(ink, new Binding { Path = new PropertyPath("(0)", TextElement.ForegroundProperty), RelativeSource = RelativeSource.Self });
        return p;
    }

    // ---------- карточки ----------

    public static Border Card(UIElement child, double radius, Thickness padding, bool hover)
    {
        var back = new SolidColorBrush(C("#1B2226"));
        var card = new Border
        {
            Background = back, BorderBrush = LineB, BorderThickness = Hair,
            CornerRadius = new CornerRadius(radius), Padding = padding, Child = child,
        };
        if (hover)
        {
            card.MouseEnter += (_, _) => To(back, C("#212A2F"));
            card.MouseLeave += (_, _) => To(back, C("#1B2226"));
        }
        return card;
    }

    /// Бирюзовая кайма вокруг карточки: radius — её внешний угол, alpha — насыщенность.
    public static FrameworkElement WithEdge(FrameworkElement card, double radius, double alpha) => new Border
    {
        CornerRadius = new CornerRadius(radius), Padding = new Thickness(2), Child = card,
        Background = Frozen(new SolidColorBrush(Color.FromArgb((byte)Math.Round(alpha * 255), 0x35, 0xB8, 0xB4))),
    };

    /// Плашка сообщения: danger — ошибка, иначе предупреждение; action справа, может не быть.
    public static FrameworkElement Banner(bool danger, FrameworkElement message, FrameworkElement action)
    {
        if (action != null) action.VerticalAlignment = VerticalAlignment.Center;
        message.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Background = B(danger ? "#1F1714" : "#1E1911"), BorderBrush = B(danger ? "#43302A" : "#5A4A2A"),
            BorderThickness = Hair, CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 14, 0, 0),
            Child = Row((Star, message), (Px(12), null), (Auto, action)),
        };
    }

    // ---------- строки ----------

    public static GridLength Star => new(1, GridUnitType.Star);
    public static GridLength Auto => GridLength.Auto;
    public static GridLength Px(double n) => new(n);

    /// Столбцы слева направо; пустой элемент — просто отступ такой ширины.
    public static Grid Row(params (GridLength Width, FrameworkElement? El)[] cols)
    {
        var g = new Grid();
        for (int i = 0; i < cols.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = cols[i].Width });
            if (cols[i].El is not { } el) continue;
            Grid.SetColumn(el, i);
            g.Children.Add(el);
        }
        return g;
    }

    /// Ссылка или письмо — программой Windows по умолчанию.
    public static void Open(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("ссылка " + url, e); }
    }
}
