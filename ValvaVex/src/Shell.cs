/*
 * The app's window. Root is a grid without rows: the 48-unit header, the page in a ScrollViewer
 * between them and the 30-unit status line lie in it by margins and alignment, so the Viewer's
 * layer (margin 48 top, 30 bottom) covers exactly the page. Render rebuilds the current screen
 * section by section through Reveal, keeping the keyboard focus with FocusMark; Go moves between
 * screens and Back returns along the way taken.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValvaVex;

/// <summary>
/// The page StackPanel is rebuilt by every screen method, which fills it only through Put. The
/// screen/jump pair records where the person is. The shown/shownJump pair records what the page
/// held at the last Render, so Reveal can tell a repaint of the same screen from a move to another
/// one.
/// </summary>
public sealed class Shell
{
    public readonly Window Window;
    public readonly Grid Root = new();
    /// Каталог и игры этого человека; null до первого обновления.
    public Model M;

    readonly StackPanel page = new();
    readonly ScrollViewer scroll;
    readonly TextBlock status;
    /// <summary>
    /// Each header button is paired with its screen so that every Render can recolour the tab of
    /// the current screen.
    /// </summary>
    readonly List<(Screen To, Button Tab)> tabs = new();
    /// <summary>
    /// Go pushes (screen, jump) pairs here and Back pops them; Move itself pushes nothing, so
    /// stepping back never adds entries.
    /// </summary>
    readonly Stack<(Screen, string)> history = new();
    Screen screen = Screen.Home;
    /// <summary>
    /// The slug that WorkPage looks up in M.States; Go passes null for the header tabs.
    /// </summary>
    string jump;
    /// что было на странице при прошлой перерисовке: для Reveal это «тот же экран»
    Screen shown = (Screen)(-1);
    string shownJump;
    /// <summary>
    /// Kept across renders so the catalogue box is refilled with the last text typed and the
    /// results match it.
    /// </summary>
    string query = "";
    /// <summary>
    /// True while a Render is queued on the dispatcher, so a burst of StepChanged calls queues only
    /// one.
    /// </summary>
    bool later;

    public Shell()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (to, text) in new[] { (Screen.Home, "Мои игры"), (Screen.Catalog, "Каталог"), (Screen.Settings, "Настройки") })
        {
            // A foreach deconstruction gives a fresh `to` each pass, so each tab's lambda goes to
            // its own screen.
            var tab = Ui.Btn(text, false, Ui.Size.Sm, () => Go(to));
            tab.BorderThickness = new Thickness(0);
            tab.Margin = new Thickness(0, 0, 4, 0);
            tabs.Add((to, tab));
            bar.Children.Add(tab);
        }
        var brand = Ui.T("ValvaVex", 15, Ui.White, bold: true);
        brand.VerticalAlignment = VerticalAlignment.Center;
        brand.Margin = new Thickness(20, 0, 24, 0);
        Root.Children.Add(new Border
        {
            Height = 48, VerticalAlignment = VerticalAlignment.Top, Background = Ui.R("Bar"),
            BorderBrush = Ui.LineB, BorderThickness = new Thickness(0, 0, 0, 1), Child = Ui.Row((Ui.Auto, brand), (Ui.Star, bar)),
        });

        // The 48 and 30 margins equal the header and status heights, so the page sits between
        // them.
        scroll = new ScrollViewer
        {
            Margin = new Thickness(0, 48, 0, 30), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false,
            Content = new Border { MaxWidth = 880, Padding = new Thickness(28, 22, 28, 36), Child = page },
        };
        Root.Children.Add(scroll);

        status = Ui.T("", 12, Ui.Muted);
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(20, 0, 20, 0);
        Root.Children.Add(new Border
        {
            Height = 30, VerticalAlignment = VerticalAlignment.Bottom, Background = Ui.R("Bar"),
            BorderBrush = Ui.LineB, BorderThickness = new Thickness(0, 1, 0, 0), Child = status,
        });

        Window = new Window
        {
            Title = "ValvaVex", Width = 980, Height = 720, MinWidth = 640, MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Background = Ui.R("Page"),
            FontFamily = new FontFamily("Segoe UI"), UseLayoutRounding = true, Content = Root,
        };
        TextOptions.SetTextFormattingMode(Window, TextFormattingMode.Ideal);
        // Масштаб монитора: волоски в один пиксель и кадры просмотра (Viewer ждёт Ui.DpiChanged).
        Window.SourceInitialized += (_, _) => { Ui.SetDpi(VisualTreeHelper.GetDpi(Window).DpiScaleX); Render(); };
        Window.DpiChanged += (_, e) => { Ui.SetDpi(e.NewDpi.DpiScaleX); Render(); };
        // Кнопка мыши «назад» сначала закрывает просмотр кадров или меню, потом ведёт назад.
        Window.PreviewMouseUp += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.XButton1) return;
            // The click is marked handled even when nothing closes and history is empty, so the
            // back button does nothing more on this window.
            e.Handled = true;
            if (!Viewer.CloseOpen() && !Menu.CloseOpen()) Back();
        };
        // At this point M is null, so the Home screen shows only its title and the loading note
        // from Missing.
        Render();
    }

    public void SetStatus(string text) => status.Text = text;

    public void Go(Screen to, string jump = null)
    {
        // Asking for the screen already shown only repaints: no history entry and no scroll to the
        // top, so clicking the current tab again leaves the way back and the scroll position as
        // they were.
        if (to == screen && jump == this.jump) { Render(); return; }
        history.Push((screen, this.jump));
        Move(to, jump);
    }

    void Back()
    {
        // With history empty, Back leads Home from any other screen; on Home it does nothing.
        if (history.Count > 0) { var (to, j) = history.Pop(); Move(to, j); }
        else if (screen != Screen.Home) Move(Screen.Home, null);
    }

    void Move(Screen to, string j)
    {
        // Closed so a shot viewer opened on the old page does not stay over the new one.
        Viewer.CloseOpen();
        // Открытие страницы работы считается при переходе на неё, не при перерисовке.
        if (to == Screen.Work) Stats.Act("open", j);
        screen = to; jump = j;
        Render();
        // Scrolled after Render so the top of the new content is what shows.
        scroll.ScrollToTop();
    }

    /// ProgressCard зовёт это на каждом шаге: страницу перестраиваем, только когда задача
    /// уже не та, что записана за работой (отменена, убрана, заменена), — один раз и потом.
    public void StepChanged(Job job)
    {
        // While the job is still the one registered for its work, only the ProgressCard changes
        // and the page is left alone.
        if (Installer.Jobs.TryGetValue(job.State.Work.Slug, out var now) && now == job) return;
        if (later) return;
        later = true;
        // BeginInvoke defers the rebuild, so a ProgressCard calling from inside its own step is
        // not torn down mid-call; `later` is cleared before Render so a later change can queue
        // again.
        Window.Dispatcher.BeginInvoke((Action)(() => { later = false; Render(); }));
    }

    public void Render()
    {
        // Any open menu is closed because its anchor is about to be removed with the old page.
        Menu.CloseOpen();
        // The focus mark is taken before Clear and restored after UpdateLayout, which gives the
        // new elements their positions first.
        var mark = FocusMark.Take(page, Window);
        // The current tab gets a faint white background (alpha 0x14) and bright text; the others
        // are transparent and grey. All tabs share the same hover look.
        foreach (var (to, tab) in tabs)
            Ui.Hover(tab, to == screen ? Color.FromArgb(0x14, 255, 255, 255) : Colors.Transparent, Color.FromArgb(0x14, 255, 255, 255),
                Ui.C(to == screen ? "#F3F6F7" : "#8A969C"), Ui.C("#F3F6F7"));
        page.Children.Clear();
        // True only when the screen and jump are those of the last render, i.e. a repaint of the
        // same screen.
        Reveal.Begin(shown == screen && shownJump == jump);
        switch (screen)
        {
            case Screen.Catalog: CatalogPage(); break;
            case Screen.Work: WorkPage(); break;
            case Screen.Settings: SettingsPage(); break;
            default: HomePage(); break;
        }
        Reveal.End();
        // Recorded after End so the next Render compares against this one.
        shown = screen; shownJump = jump;
        if (mark != null) { page.UpdateLayout(); mark.Restore(page, Window); }
    }

    // ---------- экраны ----------

    void HomePage()
    {
        Put("title", Title("Мои игры"));
        if (Missing()) return;
        var c = M.Catalog;
        if (M.MyGames.Count == 0)
        {
            Put("note", Note("Мы не нашли у вас игр, для которых есть работы. Если игра стоит не в Steam, укажите её папку.",
                Ui.Btn("Указать папку игры", true, Ui.Size.Md, () => Folders.Add(this))));
            return;
        }
        foreach (var g in M.MyGames)
        {
            // When n is zero the count text is empty, so the game heading stands alone.
            int n = M.Updates(g);
            var count = Ui.T(n > 0 ? Fmt.Plural(n, "обновление", "обновления", "обновлений") : "", 12.5, Ui.Bright, bold: true);
            count.VerticalAlignment = VerticalAlignment.Center;
            var list = new StackPanel { Children = { Ui.Row((Ui.Star, Ui.T(g.Title, 16, Ui.White, bold: true)), (Ui.Auto, count)) } };
            var works = M.WorksOf(g).ToList();
            foreach (var s in works) list.Children.Add(WorkRow(s, false));
            if (works.Count == 0)
                list.Children.Add(Note("Для этой игры работ пока нет — её можно заказать.",
                    Ui.Btn("Заказать работу", false, Ui.Size.Sm, () => Order.Write(c.OrderEmail, c.OrderPage, g))));
            // The slot key carries the game's slug so each game's card keeps its own identity
            // across renders.
            Put("g:" + g.Slug, Gap(Ui.Card(list, 12, new Thickness(18, 14, 18, 16), false), 16));
        }
    }

    void CatalogPage()
    {
        Put("title", Title("Каталог"));
        if (Missing()) return;
        var box = new TextBox
        {
            Text = query, FontSize = 14, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 14, 0, 4),
            Background = Ui.R("Card"), Foreground = Ui.White, CaretBrush = Ui.White, SelectionBrush = Ui.R("Teal"),
            BorderBrush = Ui.LineB, BorderThickness = Ui.Hair,
        };
        var results = new StackPanel();
        // Filled once now. TextChanged then refills only this panel, so the box is not rebuilt
        // while the person types.
        Results(results);
        // Stats.Typed gets the query and whether any work matched it.
        box.TextChanged += (_, _) => { query = box.Text; Stats.Typed(query, Results(results) > 0); };
        Put("search", box);
        Put("results", results);
    }

    /// Работы, у которых название или игра содержат запрос; ничего — предложение заказать.
    int Results(StackPanel into)
    {
        into.Children.Clear();
        var c = M.Catalog;
        var q = query.Trim();
        // An empty or blank query matches every work. Otherwise the trimmed text is sought
        // case-insensitively, in the current culture, in the work's title or its game's title; a
        // work without a game counts as "".
        var hits = c.Works.Where(w => q.Length == 0 || w.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (c.GameOf(w)?.Title ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        foreach (var w in hits)
            if (M.States.TryGetValue(w.Slug, out var s)) into.Children.Add(WorkRow(s, true));
        if (hits.Count == 0)
            into.Children.Add(Note("Ничего не нашлось. Нужной работы нет — её можно заказать.",
                Ui.Btn("Заказать работу", false, Ui.Size.Sm, () => Order.Write(c.OrderEmail, c.OrderPage, null))));
        return hits.Count;
    }

    void WorkPage()
    {
        // No catalogue, no slug, or a slug absent from M.States all lead to the same short page.
        if (M?.Catalog == null || jump == null || !M.States.TryGetValue(jump, out var s))
        {
            Put("title", Title("Работа"));
            // When the catalogue is missing, Missing puts its own note, so "not in the catalogue"
            // shows only when a catalogue exists.
            if (!Missing()) Put("note", Note("Этой работы нет в каталоге.", null));
            return;
        }
        var w = s.Work;
        var game = M.GameTitle(w);
        // The game counts as present when its slug is a key in M.Found.
        bool found = M.Found.ContainsKey(w.Game);
        Installer.Jobs.TryGetValue(w.Slug, out var job);

        var back = Ui.IconBtn("back", 32, 14, Back);
        back.VerticalAlignment = VerticalAlignment.Top;
        var text = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            Children = { Ui.T(w.Title, 22, Ui.White, bold: true, height: 1.3), Ui.T(game, 13, Ui.Soft),
                         Ui.T(s.Line, 13, s.St == Ui.St.Upd ? Ui.Bright : Ui.Muted) },
        };
        Button more = null;
        // The menu needs an installed version and no busy job; `!= true` treats a missing job as
        // not busy.
        if (s.Installed != null && job?.Busy != true)
        {
            more = Ui.IconBtn("more", 32, 16, null);
            more.VerticalAlignment = VerticalAlignment.Top;
            more.Click += (_, _) => MoreMenu(more, s);
        }
        Put("head", Ui.Row((Ui.Auto, back), (Ui.Star, text), (Ui.Auto, more)));

        if (!found)
            Put("nogame", Ui.Banner(false,
                Ui.P("Игра" + (game.Length > 0 ? " «" + game + "»" : "") + " не найдена на этом компьютере. Если она стоит не в Steam, укажите её папку.", 13, Ui.B("#E9D7B4"), 1.45, 0),
                Ui.Btn("Указать папку игры", false, Ui.Size.Sm, () => Folders.Add(this))));
        // Задача показана карточкой, пока она есть; кнопки нет, пока задача в работе. Reveal раскрывает и сворачивает карточку.
        Put("job", job != null ? new ProgressCard(this, job).Root : null);
        // The label is "install" for a work with no state and "update" otherwise. The page is
        // rendered again right after Start so it reads Installer.Jobs anew.
        Put("act", App.Installable(M, s)
            ? Gap(Ui.Btn(s.St == Ui.St.None ? "Установить" : "Обновить", true, Ui.Size.Md, () => { Installer.Start(s); Render(); }), 18)
            : null);

        // Works without shots get no shots slot at all.
        if (w.Shots.Count == 0) return;
        var shots = new WrapPanel { Margin = new Thickness(0, 24, 0, 0) };
        foreach (var sh in w.Shots) shots.Children.Add(ShotTile(sh));
        Put("shots", shots);
    }

    void SettingsPage()
    {
        // The toggles below write straight into this shared object before saving it.
        var st = Settings.Current;
        Put("title", Title("Настройки"));
        Put("downloads", Gap(Ui.Card(new StackPanel
        {
            Children =
            {
                Line(Ui.T("Папка загрузок", 14, Ui.White, bold: true), Ui.P(Paths.Downloads, 12.5, Ui.Muted, 1.45, 2),
                     Ui.Btn("Изменить", false, Ui.Size.Sm, () => Folders.ChooseDownloads(this))),
                Gap(Line(Ui.T("Загрузки занимают " + Mb(Installer.DownloadsSize()), 14, Ui.White, bold: true),
                     Ui.P("Прошлая версия каждой работы остаётся для отката, остальное можно убрать.", 12.5, Ui.Muted, 1.45, 0),
                     Ui.Btn("Очистить", false, Ui.Size.Sm, () => { if (M?.Catalog != null) Installer.Clean(M); Render(); })), 16),
                Gap(Line(Ui.T("Игра не из Steam", 14, Ui.White, bold: true),
                     Ui.P("Укажите папку игры — ValvaVex узнает игру по её файлам.", 12.5, Ui.Muted, 1.45, 0),
                     Ui.Btn("Указать папку игры", false, Ui.Size.Sm, () => Folders.Add(this))), 16),
            },
        }, 12, new Thickness(18, 14, 18, 16), false), 16));
        // Each toggle both shows and changes one Settings flag; KeepPrevious is the one the "clear
        // downloads" text above relies on.
        Put("switches", Gap(Ui.Card(new StackPanel
        {
            Children =
            {
                Toggle("Хранить прошлую версию для отката", st.KeepPrevious, v => st.KeepPrevious = v),
                Toggle("Сообщать о новых версиях работ", st.NotifyVersions, v => st.NotifyVersions = v),
                Toggle("Отправлять анонимную статистику", st.SendStats, v => { st.SendStats = v; if (!v) Stats.Off(); }),
            },
        }, 12, new Thickness(18, 4, 18, 14), false), 16));
        // The version line closes the page, 18 units below the switches.
        Put("version", Gap(Ui.T("ValvaVex " + App.Version, 12.5, Ui.Muted), 18));
    }

    // ---------- части страниц ----------

    void Put(string key, FrameworkElement el) => Reveal.Slot(page, key, el);

    /// Нет каталога: строка загрузки до первого обновления или нет связи и копии.
    bool Missing()
    {
        // M null means the first refresh has not finished. M set with a null Catalog means no
        // connection and no saved copy, which offers a retry.
        if (M?.Catalog != null) return false;
        Put("note", M == null
            ? Note("Загружаем каталог работ с valvavex.ru…", null)
            : Note("Нет связи с valvavex.ru, а сохранённого каталога ещё нет.", Ui.Btn("Проверить снова", false, Ui.Size.Sm, App.Refresh)));
        return true;
    }

    static TextBlock Title(string text) => Ui.T(text, 22, Ui.White, bold: true, height: 1.3);

    /// <summary>
    /// Only the top margin is replaced and the others are kept; the same element is returned so the
    /// call can sit inline.
    /// </summary>
    static T Gap<T>(T el, double top) where T : FrameworkElement
    {
        el.Margin = new Thickness(el.Margin.Left, top, el.Margin.Right, el.Margin.Bottom);
        return el;
    }

    static FrameworkElement Note(string text, FrameworkElement action)
    {
        // The text sits 12 units below what precedes it, and any action button sits 12 units below
        // the text.
        var s = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Children = { Ui.P(text, 13.5, Ui.Soft, 1.5, 0) } };
        if (action != null) s.Children.Add(Gap(action, 12));
        return s;
    }

    /// Заголовок и пояснение слева, кнопка справа.
    static FrameworkElement Line(TextBlock head, TextBlock note, Button action)
    {
        action.VerticalAlignment = VerticalAlignment.Center;
        // Text takes the star column, a fixed 16-pixel gap follows, then the button in an auto
        // column.
        return Ui.Row((Ui.Star, new StackPanel { Children = { head, note } }), (Ui.Px(16), null), (Ui.Auto, action));
    }

    FrameworkElement WorkRow(WorkState s, bool withGame)
    {
        var w = s.Work;
        var text = new StackPanel
        {
            Children = { Ui.T(w.Title, 14, Ui.TextB, bold: true),
                         Ui.T((withGame ? M.GameTitle(w) + " · " : "") + s.Line, 12.5, s.St == Ui.St.Upd ? Ui.Bright : Ui.Muted) },
        };
        // The whole card is a button with a bare template, so a click anywhere on it opens the
        // work's page.
        var row = new Button
        {
            Template = Ui.Bare, Cursor = Cursors.Hand, Margin = new Thickness(0, 8, 0, 0),
            Content = Ui.Card(text, 8, new Thickness(14, 9, 14, 10), true),
        };
        row.Click += (_, _) => Go(Screen.Work, w.Slug);
        return row;
    }

    FrameworkElement ShotTile(Shot sh)
    {
        var tile = new Button
        {
            Template = Ui.Bare, Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 12, 12),
            Content = new Picture(sh.Set, "50% 50%", 8) { Height = 135, Width = Math.Round(135 * Viewer.AspectRatio(sh)) },
            ToolTip = sh.Caption.Length > 0 ? sh.Caption : null,
        };
        tile.Click += (_, _) => Viewer.Show(this, sh);
        return tile;
    }

    void MoreMenu(FrameworkElement anchor, WorkState s)
    {
        var items = new List<(string?, Action?)>();
        var prev = Installer.Previous(s);
        // The "return version" item appears only when Installer.Previous gives a version; "Delete"
        // is always offered.
        if (prev != null) items.Add(("Вернуть версию " + prev, () => { Installer.Start(s, prev); Render(); }));
        items.Add(("Удалить", () => { Installer.Remove(s); Render(); }));
        Menu.Show(anchor, items.ToArray());
    }

    /// Переключатель настройки: сохраняется сразу.
    FrameworkElement Toggle(string text, bool on, Action<bool> set)
    {
        // When on, the knob is dark and at the right; when off, it is muted and at the left.
        var knob = new Border
        {
            Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Margin = new Thickness(2),
            Background = on ? Ui.B("#0F1315") : Ui.Muted, HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        var pill = new Border { Width = 34, Height = 18, CornerRadius = new CornerRadius(9), Background = on ? Ui.R("Teal") : Ui.LineB, Child = knob };
        var label = Ui.T(text, 13.5, Ui.TextB);
        label.VerticalAlignment = VerticalAlignment.Center;
        var b = new Button
        {
            Template = Ui.Bare, Cursor = Cursors.Hand, Margin = new Thickness(0, 10, 0, 0), Background = Brushes.Transparent,
            Content = new Border { Background = Brushes.Transparent, Child = Ui.Row((Ui.Star, label), (Ui.Auto, pill)) },
        };
        // `on` is fixed when the toggle is built, so each click sets its opposite and saves.
        // Render then builds a new toggle from the new value; without it, a second click would set
        // the same value again.
        b.Click += (_, _) => { set(!on); Settings.Current.Save(); Render(); };
        return b;
    }

    static string Mb(long bytes)
    {
        // The ru-RU culture writes the decimal comma that matches the unit words.
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        // Below 1 GiB (1 << 30 = 1073741824 bytes) the size shows as whole MB, e.g. 524288000
        // bytes gives "500 МБ". From 1 GiB up it shows GB with one decimal, e.g. 1610612736 bytes
        // gives "1,5 ГБ".
        return bytes < 1L << 30 ? (bytes / 1048576.0).ToString("0", ru) + " МБ" : (bytes / 1073741824.0).ToString("0.0", ru) + " ГБ";
    }
}
