/*
 * Drives the running main window through a fixed script of interface scenarios and writes a UTF-8
 * text report with one line per check. Run is the only entry point. It changes global switches,
 * settings, installer jobs and model fields for each scenario and puts them back in finally
 * blocks, so later scenarios see the application as it was. Events are raised directly on elements
 * instead of through real input. Wait is used between steps so animations and the dispatcher can
 * catch up. Any exception ends the script early but is still written as a failed line, and the
 * report is always written.
 */
namespace ValvaVex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>Самопроверка интерфейса на живом окне: проходит сценарии без кликов мыши (обход визуального дерева и
/// события, поднятые напрямую) и пишет отчёт по строке на проверку.</summary>
public static class UiTest {
  /// <summary>Прогоняет все проверки, пишет отчёт в <paramref name="report"/> и возвращает, прошли ли все.</summary>
  public static async Task<bool> Run(Shell s, Model m, string report) {
    var lines = new List<string>();
    var all = true;
    // Records a row with an 8-character status column ("ok" or the failure mark) and never stops
    // the run; one failure is enough to make the final result false.
    void Check(bool v, string what) { lines.Add((v ? "ok      " : "НЕ ТАК  ") + what); if (!v) all = false; }
    // Tolerance of 1.5 units for scroll offsets, e.g. 47.9 against an expected 48 passes, while 45
    // does not.
    static bool NearlyEqual(double a, double b) => Math.Abs(a - b) <= 1.5;   // прокрутка встаёт в дробных единицах
    static bool HasKind(JsonElement e, JsonValueKind k) => e.ValueKind == k;
    // Текст TextBlock, размеченного дорожками (Run): фраза может лежать в нескольких Inlines.
    static string InlineText(TextBlock tb) => tb.Inlines.Count > 0
      ? string.Concat(tb.Inlines.OfType<System.Windows.Documents.Run>().Select(r => r.Text))
      : tb.Text;
    // Motion and screenshot mode are global switches; they are saved here and restored in the
    // outermost finally, so the app keeps its own mode even when a check throws.
    var wasMotion = Ui.Motion;
    var wasShot = App.ShotMode;
    // Motion is forced on so the unfold and scroll animations actually run, and shot mode is
    // forced off.
    Ui.Motion = true; App.ShotMode = false;
    // The outer try only restores the two switches; the inner try turns any exception into a
    // failed report line so the report is still written.
    try {
    try {
    // 1) карточка хода установки: раскрывается и сворачивается плавно, повторная перерисовка её не сбрасывает.
    var ws = m.States.Values.FirstOrDefault(x => x.Work.Shots.Count >= 3 && m.Found.ContainsKey(x.Work.Game)) ?? m.States.Values.First(x => m.Found.ContainsKey(x.Work.Game));
    var slug = ws.Work.Slug;
    // Builds a fake installer job for the chosen work: Total is at least 1, a Download job is a
    // third done (integer division, e.g. Size 9 gives Done 3, Size 0 gives Total 1 and Done 0),
    // and any other step is complete.
    Job CreateJob(Step st) => new() { State = ws, Version = ws.Work.Version, Update = ws.Installed != null, Step = st, Total = Math.Max(1, ws.Work.Size), Done = st == Step.Download ? Math.Max(1, ws.Work.Size) / 3 : Math.Max(1, ws.Work.Size), Speed = 4299161.6 };
    // The progress card is identified by content, not by type alone: the first Unfold whose child
    // holds a text starting with the installing or updating wording.
    Unfold? FindBusyUnfold() => Find<Unfold>(s.Root).FirstOrDefault(u => u.Child is FrameworkElement f && Find<TextBlock>(f).Any(t => t.Text.StartsWith("Устанавливаю") || t.Text.StartsWith("Обновляю")));
    // A finished job is present before navigation so the work page is first built with it; the
    // check then shows the window holds exactly two bodies, the column and the page.
    Installer.Jobs[slug] = CreateJob(Step.Done);
    s.Go(Screen.Home);
    await Wait(300);
    s.Go(Screen.Work, jump: slug);
    await Wait(400);
    Check(s.BodyCount == 2, "страница работы с завершённой установкой построена один раз (в окне " + s.BodyCount + " — колонка и страница)");
    // The job is removed and the page redrawn before a Download job is added, so the card starts
    // from a collapsed state and its expansion can be observed.
    Installer.Jobs.Remove(slug);
    s.Render();
    await Wait(300);
    Installer.Jobs[slug] = CreateJob(Step.Download);
    s.Render();
    await Wait(90);
    var exp = FindBusyUnfold();
    // 90 ms after the job appears the card must be partway open, with Share strictly between 0 and
    // 1.
    Check(exp != null && exp.Share > 0 && exp.Share < 1, "карточка хода раскрывается по высоте (доля " + (exp?.Share.ToString("0.00") ?? "—") + " через 90 мс)");
    // Share at the first look; the next check allows it to drop by at most 0.05 after the redraw,
    // which would catch an expansion restarting from zero.
    var mid = exp?.Share ?? 0;
    // UpdateLayout runs right after the redraw so the card is looked up in the tree the redraw
    // produced.
    s.Render(); s.Root.UpdateLayout();                    // вторая перерисовка идёт посреди раскрытия
    exp = FindBusyUnfold();
    Check(exp != null && exp.Share < 1 && exp.Share >= mid - .05, "вторая перерисовка посреди раскрытия: карточка раскрывается дальше с доли " + (exp?.Share.ToString("0.00") ?? "—") + ", а не сразу целиком");
    await Wait(450);
    // After a further 450 ms the expansion must be finished: Share within 0.001 of 1 and the
    // content fully opaque.
    Check(exp != null && Math.Abs(exp.Share - 1) < .001 && ((FrameworkElement)exp.Child!).Opacity > .99, "");
    // Removing the job starts the collapse; while it shrinks, the card must stop taking clicks.
    Installer.Jobs.Remove(slug);
    s.Render();
    await Wait(90);
    var first = Find<Unfold>(s.Root).FirstOrDefault(u => u.Child is FrameworkElement f && Find<TextBlock>(f).Any(t => t.Text.StartsWith("Устанавливаю") || t.Text.StartsWith("Обновляю")));
    Check(first != null && first.Share < 1 && !((FrameworkElement)first.Child!).IsHitTestVisible, "");
    s.Render(); s.Root.UpdateLayout();                    // вторая перерисовка идёт посреди сворачивания, когда карточка ещё на странице
    var svc = FindBusyUnfold();
    // Reference equality with first shows the redraw carried the same Unfold instance across to
    // the new page instead of creating a new card.
    Check(svc != null && svc == first && svc.Share > 0 && svc.Share < 1, "вторая перерисовка посреди сворачивания: карточка сворачивается дальше на новой странице (доля " + (svc?.Share.ToString("0.00") ?? "—") + ")");
    await Wait(450);
    Check(!Find<Unfold>(s.Root).Any(u => u.Child is FrameworkElement f && Find<TextBlock>(f).Any(t => t.Text.StartsWith("Устанавливаю") || t.Text.StartsWith("Обновляю"))), "свёрнутая карточка ушла со страницы");
    // Once the collapsed card is gone, the body count must be back to two.
    Check(s.BodyCount == 2, "после ухода карточки в окне одна страница");

    // 2) просмотр: одно окно, подпись под своим снимком; колесо и тачпад листают по одному снимку,
    //    смена масштаба экрана пересчитывает ширину снимка.
    if (ws.Work.Shots.Count >= 3) {
      // Show is called twice on purpose; the check below counts viewer layers, found as root
      // children with ZIndex 10, and expects one.
      Viewer.Show(s, ws.Work.Shots[0]); Viewer.Show(s, ws.Work.Shots[0]); await Wait(500);
      var layers = s.Root.Children.OfType<Grid>().Where(g => Panel.GetZIndex(g) == 10).ToArray();
      Check(layers.Length == 1 && Viewer.IsOpen, "просмотр открыт одним слоем (слоёв " + layers.Length + ")");
      if (layers.Length > 0) {
        var layer = layers[0];
        Shot? ps = null;
        // Reads the position counter as the first text of the form "digits / digits", or an empty
        // string when none is visible.
        string Counter() => Find<TextBlock>(layer).Select(t => t.Text).FirstOrDefault(t => Regex.IsMatch(t, @"^\d+ / \d+$")) ?? "";
        // Потолок ширины снимка в просмотре под масштаб экрана.
        double Ceiling(double sc) {
          // Uses the aspect ratio W/H, falling back to 16:9 when the height is 0. Example:
          // 1920×1080 in a 1200×800 layer gives min(1920/sc, 1120, 680×16/9≈1208.9), which is 960
          // at scale 2 and 1120 at scale 1.
          var ra = ps!.H > 0 ? (double)ps.W / ps.H : 16.0 / 9.0;
          return Math.Floor(Math.Min(ps.W / sc, Math.Min(Math.Max(100, layer.ActualWidth - 80),
                                                         Math.Max(100, layer.ActualHeight - 120) * ra)));
        }
        var c1 = Counter();
        Check(c1 == "1 / " + ws.Work.Shots.Count, "счётчик «" + Counter() + "»");
        // Right arrow starts a crossfade; while it runs, two picture stacks must exist, each with
        // a caption equal to the Caption of the Shot in its picture's Tag.
        Key(layer, System.Windows.Input.Key.Right);
        var stacks = Find<StackPanel>(layer).Where(sp => sp.Children.OfType<Picture>().Any()).ToList();
        Check(stacks.Count == 2 && stacks.All(sp => sp.Children.OfType<TextBlock>().FirstOrDefault() is { } tx
          && ((Shot)sp.Children.OfType<Picture>().First().Tag).Caption == tx.Text),
          "во время листания у каждого снимка своя подпись под ним (снимков с подписью " + stacks.Count + ", нужно 2)");
        await Wait(600);
        Check(Counter() == "2 / " + ws.Work.Shots.Count, "→ листает вперёд («" + Counter() + "»)");
        // After the 600 ms pause the crossfade must have removed the outgoing picture, leaving
        // one.
        int alive = Find<Picture>(layer).Count();
        Check(alive == 1, "после перекрёстного проявления остался один снимок (" + alive + ")");
        // Two full notches (delta 120 each) sent back to back must advance by only one screenshot.
        Wheel(layer, -120); Wheel(layer, -120); await Wait(600);
        Check(Counter() == "3 / " + ws.Work.Shots.Count, "два щелчка колеса подряд — один снимок («" + Counter() + "»)");
        // Seven small deltas of 12 add up to 84, less than one notch, spread over about 700 ms,
        // and must advance once. With exactly three shots this step wraps from 3 back to 1.
        for (int i = 0; i < 7; i++) { Wheel(layer, -12); await Task.Delay(100); }   // движение тачпада: не больше одного щелчка
        await Wait(600);
        Check(Counter() == (ws.Work.Shots.Count == 3 ? "1 / 3" : "4 / " + ws.Work.Shots.Count), "движение тачпада — один снимок («" + Counter() + "»)");
        // The last picture is the one now shown; its Shot feeds Ceiling.
        var pic = Find<Picture>(layer).LastOrDefault();
        ps = pic?.Tag as Shot;
        if (pic != null && ps is { W: > 0 }) {
          var dpi = Ui.Dpi;
          var dpi2 = dpi * 2;
          // Doubles the display scale while the viewer is open, reads the width, restores the
          // scale, and checks both widths against Ceiling within half a unit.
          Ui.SetDpi(dpi2); await Wait(300);
          var wide = pic.Width;
          Ui.SetDpi(dpi); await Wait(300);
          Check(Math.Abs(wide - Ceiling(dpi2)) < .5 && Math.Abs(pic.Width - Ceiling(dpi)) < .5,
            "смена масштаба экрана при открытом просмотре: ширина снимка " + wide + " при ×" + dpi2.ToString("0.##") + " (нужно " + Ceiling(dpi2) + "), " + pic.Width + " при ×" + dpi.ToString("0.##") + " (нужно " + Ceiling(dpi) + ")");
        } else lines.Add("—       у снимка нет размеров: смена масштаба в просмотре не проверена");
        // Escape must close the viewer and take its layer off the root.
        Key(layer, System.Windows.Input.Key.Escape); await Wait(400);
        Check(!Viewer.IsOpen && !s.Root.Children.Contains(layer), "");
      }
    } else lines.Add("—       у работ меньше трёх снимков: просмотр не проверен");

    // 3) меню: открывается и закрывается, закрытое не числится открытым, новая страница закрывает меню старой.
    var ball = Find<Button>(s.Root).FirstOrDefault(b => b.IsVisible);
    if (ball != null) {
      Menu.Show(ball, ("Проба", () => { })); await Wait(200);
      // CloseOpen reports whether it closed an open menu, so the first call must be true and the
      // second false.
      Check(Menu.CloseOpen(), "");
      Check(!Menu.CloseOpen(), "закрытое меню не числится открытым");
      Menu.Show(ball, ("Проба", () => { }));
      await Wait(200);
      // The redraw alone must close the menu opened on the previous page, leaving nothing for
      // CloseOpen to close.
      s.Render();                                        // страница сменилась: открытое меню закрыто
      Check(!Menu.CloseOpen(), "новая страница закрывает меню старой");
    }

    // 4) меню у часов: повторное открытие и закрытие без необработанных ошибок диспетчера
    var thrown = 0;
    // Marks each unhandled dispatcher exception as handled so it is only counted and does not end
    // the app during the tray check.
    void CountDispatcherError(object o, DispatcherUnhandledExceptionEventArgs e) { thrown++; e.Handled = true; }
    DispatcherUnhandledExceptionEventHandler guard = CountDispatcherError;
    Application.Current!.DispatcherUnhandledException += guard;
    // Uses the app's tray icon if it has one, otherwise a temporary one that the finally disposes;
    // the app's own icon is never disposed.
    var tray = App.TrayIcon ?? new Tray();
    try {
      tray.ShowMenu(); await Wait(300);
      // Whether the first menu got focus is recorded before the second ShowMenu; without focus,
      // closing on focus loss could not be exercised, which is reported as a skipped line.
      var menuActive = tray.MenuActive;
      // Showing again while the menu is already open is the reopen path that must not throw on the
      // dispatcher.
      tray.ShowMenu();
      await Wait(300);
      tray.CloseMenu();
      await Wait(200);
      Check(thrown == 0 && !tray.MenuOpen, "меню у часов открывается заново и закрывается без ошибок (ошибок " + thrown + ")");
      if (!menuActive) lines.Add("—       меню у часов не получило фокус: закрытие по потере фокуса не проверено");
    } finally {
      Application.Current.DispatcherUnhandledException -= guard;
      if (!ReferenceEquals(tray, App.TrayIcon)) tray.Dispose();
    }

    // 5) перерисовка того же экрана не пересоздаёт шапку
    var headerBefore = s.HeaderBuilds;
    s.Render(); s.Render();
    Check(s.HeaderBuilds == headerBefore, "перерисовка того же экрана не строит шапку заново (сборок шапки " + (s.HeaderBuilds - headerBefore) + ")");

    // 6) фокус клавиатуры на кнопке «Изменить» переживает перерисовку и не прокручивает страницу
    s.Go(Screen.Settings);
    await Wait(300);
    // The last matching button is taken; it must be visible, enabled and focusable so that focus
    // can land on it.
    var edit = Find<Button>(s.Root).LastOrDefault(b => b.IsVisible && b.IsEnabled && b.Focusable && Find<TextBlock>(b).Any(t => t.Text == "Изменить"));
    var window = s.Window ?? Window.GetWindow(s.Root);
    if (edit != null && window != null) {
      // Keyboard focus can only be set in an active window; otherwise the window's logical focus
      // is set, and it is read back the same way below.
      if (window.IsActive) Keyboard.Focus(edit);
      else FocusManager.SetFocusedElement(window, edit);
      s.Render();
      await Wait(300);
      object? focused = window.IsActive ? Keyboard.FocusedElement : FocusManager.GetFocusedElement(window);
      // The focused button must be a different instance from edit: the redraw replaces the button,
      // so focus has to move to the new one with the same label.
      Check(focused is Button fb && fb != edit && fb.IsVisible && Find<TextBlock>(fb).Any(t => t.Text == "Изменить"),
        "фокус клавиатуры остаётся на кнопке «Изменить» после перерисовки (" + (focused?.GetType().Name ?? "нет фокуса") + ")");
      var scroll = s.MainScroll;
      double target = -1;
      if (focused is Button fbtn && scroll != null && scroll.IsAncestorOf(fbtn) && window.IsActive) {
        // Converts the button's top to content coordinates by adding the current offset to its
        // position in the viewer.
        var top = fbtn.TransformToAncestor(scroll).Transform(new Point(0, 0)).Y + scroll.VerticalOffset;
        // If the button lies below the first screen, scrolling to the top pushes it off the bottom
        // edge; otherwise, if the content runs past its bottom, scrolling to the end pushes it off
        // the top. target stays at -1 when neither is possible or the window is inactive.
        if (top > scroll.ViewportHeight) target = 0;
        else if (scroll.ScrollableHeight > top + fbtn.ActualHeight) target = scroll.ScrollableHeight;
      }
      if (target < 0) lines.Add("—       кнопку «Изменить» не увести за край страницы (или окно не активно): прокрутка при вернувшемся фокусе не проверена");
      else {
        scroll!.ScrollToVerticalOffset(target);
        s.Root.UpdateLayout();
        // The offset is read after UpdateLayout; the redraw that restores focus must then move it
        // by less than 1 unit.
        var before = scroll.VerticalOffset;
        s.Render();
        await Wait(300);
        var after = s.MainScroll?.VerticalOffset ?? -1;
        Check(Math.Abs(after - before) < 1, "вернувшийся фокус не прокручивает страницу к кнопке за краем (прокрутка " + before.ToString("0") + " → " + after.ToString("0") + ")");
      }
    } else lines.Add("—       нет окна или кнопки «Изменить»: фокус после перерисовки не проверен");

    // 7) плавная прокрутка страницы статей: колесо, два щелчка подряд, щелчок назад, тачпад, End/Home/PageDown
    s.Go(Screen.Articles);
    // The long pause gives the articles page time to load and lay out before its scroll height is
    // measured.
    await Wait(1600);
    var pg = s.MainScroll;
    var notch = SmoothScroll.Notch;
    // Polls up to 30 times at 50 ms (about 1.5 s) until the smooth scroller is idle, then lets the
    // dispatcher settle and returns the final offset.
    async Task<double> WaitForScrollSettle() {
      for (int k = 0; k < 30 && !SmoothScroll.Idle; k++) await Task.Delay(50);
      await Wait(50);
      pg!.UpdateLayout();
      return pg.VerticalOffset;
    }
    // At least six notches of scroll room are required so the forward steps below never reach the
    // end and get clamped.
    if (pg == null || pg.ScrollableHeight < notch * 6) lines.Add("—       страница статей короче шести щелчков колеса: плавная прокрутка не проверена");
    else {
      pg.ScrollToVerticalOffset(0);
      pg.UpdateLayout();
      var steps = SmoothScroll.Steps;
      double passing = 0;
      // Captures the first offset strictly between 0 and one notch, proof that the slide passed
      // through an intermediate frame instead of jumping.
      void OnScrollChanged(object o, ScrollChangedEventArgs ev) {
        if (passing == 0 && ev.VerticalOffset > .5 && ev.VerticalOffset < notch - .5) passing = ev.VerticalOffset;
      }
      pg.ScrollChanged += OnScrollChanged;
      Wheel(pg, -120);
      var afterOne = await WaitForScrollSettle();
      pg.ScrollChanged -= OnScrollChanged;
      // Steps is a running counter on the scroller; at least two new steps show animation frames
      // were taken.
      var took = SmoothScroll.Steps - steps;
      Check(passing > .5 && passing < notch - .5 && took >= 2 && NearlyEqual(afterOne, notch) && SmoothScroll.Idle,
        "щелчок колеса — страница скользит (промежуточный кадр " + passing.ToString("0") + " px, шагов " + took + "), встаёт на " + afterOne.ToString("0") + " px (нужно " + notch.ToString("0") + ") и успокаивается");
      Wheel(pg, -120); Wheel(pg, -120);
      var afterTwo = await WaitForScrollSettle();
      Check(NearlyEqual(afterTwo, afterOne + 2 * notch) && SmoothScroll.Idle,
        "два щелчка подряд — на два щелчка дальше (" + (afterTwo - afterOne).ToString("0") + " px, нужно " + (2 * notch).ToString("0") + ")");
      // A forward notch followed 60 ms later by a backward one must end at the previous resting
      // offset.
      Wheel(pg, -120);
      await Task.Delay(60);
      Wheel(pg, 120);
      var afterBack = await WaitForScrollSettle();
      Check(NearlyEqual(afterBack, afterTwo) && SmoothScroll.Idle,
        "щелчок назад посреди скольжения — страница возвращается на место (сдвиг " + (afterBack - afterTwo).ToString("0") + " px)");
      var from = pg.VerticalOffset;
      // A delta of 12 is a tenth of a notch and must move the page by notch/10 at once; the offset
      // is read synchronously after UpdateLayout, with no animation started.
      Wheel(pg, -12);
      pg.UpdateLayout();
      var moved = pg.VerticalOffset - from;
      Check(NearlyEqual(moved, notch / 10) && SmoothScroll.Idle,
        "тачпад — страница идёт сразу, без скольжения (" + moved.ToString("0.#") + " px, нужно " + (notch / 10).ToString("0.#") + ")");
      var end = pg.ScrollableHeight;
      // Keys are sent as PreviewKeyDown on the scroll viewer itself.
      PreviewKey(pg, System.Windows.Input.Key.End);
      var atEnd = await WaitForScrollSettle();
      Check(NearlyEqual(atEnd, end) && SmoothScroll.Idle, "End — к концу страницы (" + atEnd.ToString("0") + " из " + end.ToString("0") + ")");
      PreviewKey(pg, System.Windows.Input.Key.Home);
      var atHome = await WaitForScrollSettle();
      Check(NearlyEqual(atHome, 0) && SmoothScroll.Idle, "Home — к началу страницы (" + atHome.ToString("0") + ")");
      PreviewKey(pg, System.Windows.Input.Key.PageDown);
      var atPage = await WaitForScrollSettle();
      // Expected PageDown distance is the viewport minus 64, at least 60: a 700-unit viewport
      // gives 636, a 100-unit one gives 60.
      var page = Math.Max(60, pg.ViewportHeight - 64);
      Check(NearlyEqual(atPage, page) && SmoothScroll.Idle, "PageDown — на экран вниз (" + atPage.ToString("0") + " px, нужно " + page.ToString("0") + ")");
    }

    // 8) статистика: открытие страницы считается один раз, поиск — только законченный запрос, отчёт в форме,
    //    которую принимает сайт, включая список установленных игр Steam
    var saved = Settings.Current.SendStats;
    Settings.Current.SendStats = true;
    try {
    // Going Home first makes the next visit to the work a real page change; the second Go to the
    // same work plus a redraw must not add a second count.
    var opened = Stats.Count("open", ws.Work.Slug);
    s.Go(Screen.Home);
    await Wait(150);
    s.Go(Screen.Work, jump: ws.Work.Slug);
    await Wait(250);
    s.Go(Screen.Work, jump: ws.Work.Slug);
    s.Render();
    await Wait(250);
    Check(Stats.Count("open", ws.Work.Slug) == opened + 1,
        "статистика: страница работы открыта — +1, тот же экран снова — не считается (" + (Stats.Count("open", ws.Work.Slug) - opened) + ")");
    s.Go(Screen.Catalog);
    await Wait(300);
    var box = Screens2.PageSearch;
    // The query is the lowercased title cut to 16 characters, with spaces exposed at the cut
    // trimmed.
    var name = ws.Work.Title.Trim().ToLowerInvariant();
    if (name.Length > 16) name = name[..16].TrimEnd();
    var miss = "zzqx нет такого";
    // Without a search box the block records a failure instead of throwing.
    if (box == null) Check(false, "");
    else {
      var hits = Stats.Searched(name, true);
      // Types the query one character at a time, 40 ms apart; nothing may be counted yet, and the
      // two-character prefix must never be counted.
      for (int j = 1; j <= name.Length; j++) { box.Text = name[..j]; await Wait(40); }
      Check(Stats.Searched(name, true) == hits && Stats.Searched(name[..2], true) == 0,
        "статистика: пока набирают — не считается (" + (Stats.Searched(name, true) - hits) + ")");
      // A 2.3 s pause, longer than the 2 s in the check text, must count the finished query once
      // as found.
      await Wait(2300);
      Check(Stats.Searched(name, true) == hits + 1, "статистика: пауза 2 с — «" + name + "» посчитан один раз как «нашлось» (" + (Stats.Searched(name, true) - hits) + ")");
      // CommitTyped commits at once; typing a longer query that extends the previous one must
      // replace it, so only the extended miss is counted.
      box.Text = miss; Stats.CommitTyped(); box.Text = miss + "ы"; Stats.CommitTyped();
      Check(Stats.Searched(miss, false) == 0 && Stats.Searched(miss + "ы", false) == 1 && Stats.Searched(name, true) == hits + 1,
        "статистика: «не нашлось» посчитано; дописанный запрос заменил прежний (" + Stats.Searched(miss, false) + " и " + Stats.Searched(miss + "ы", false) + ")");
      box.Text = "";
    }
    var steam = Steam.All();
    // Every catalog game that has a Steam id and was found automatically rather than added by hand
    // must appear in the Steam list; titles of absent ones are listed in the report.
    var noSteam = m.Catalog.Games.Where(g => !string.IsNullOrEmpty(g.Steam) && m.Found.TryGetValue(g.Slug, out var f) && !f.Manual
      && !steam.Any(x => x.Id.ToString() == g.Steam)).Select(g => g.Title).ToList();
    Check(noSteam.Count == 0 && steam.All(x => x.Id > 0 && x.Name.Length <= 100),
      "статистика: в списке игр Steam (" + steam.Count + ") есть все найденные игры работ" + (noSteam.Count > 0 ? " — нет: " + string.Join(", ", noSteam) : ""));
    // The probe adds one made-up Steam entry to the first two real ones, so the games array is
    // never empty.
    var probe = new List<(long, string)> { (292030, "Проверка «формы»") }.Concat(steam.Take(2)).ToList();
    var body = Stats.PendingBody(probe);
    using (var doc = JsonDocument.Parse(body)) {
      var r = doc.RootElement;
      // True when the property is an array whose every row is itself an array passing the
      // predicate; an empty array passes, which is why the counts are checked separately.
      bool AllRows(string prop, Func<JsonElement, bool> row) {
        return r.TryGetProperty(prop, out var a) && a.ValueKind == JsonValueKind.Array && a.EnumerateArray().All(e => e.ValueKind == JsonValueKind.Array && row(e));
      }
      var v = r.TryGetProperty("v", out var vp) ? vp.GetString() ?? "" : "";
      // The version must be three dot-separated groups of one to three digits.
      bool V = Regex.IsMatch(v, @"^\d{1,3}\.\d{1,3}\.\d{1,3}$");
      // Row shapes: games are [number, string], searches are [string, 0 or 1, number], actions are
      // [string, string, number].
      bool Games = AllRows("games", e => e.GetArrayLength() == 2 && HasKind(e[0], JsonValueKind.Number) && HasKind(e[1], JsonValueKind.String)),
           Searches = AllRows("searches", e => e.GetArrayLength() == 3 && HasKind(e[0], JsonValueKind.String) && HasKind(e[1], JsonValueKind.Number) && (e[1].GetInt32() == 0 || e[1].GetInt32() == 1) && HasKind(e[2], JsonValueKind.Number)),
           Actions = AllRows("actions", e => e.GetArrayLength() == 3 && HasKind(e[0], JsonValueKind.String) && HasKind(e[1], JsonValueKind.String) && HasKind(e[2], JsonValueKind.Number));
      // GetProperty throws when the property is absent, which ends the run as a failed line.
      var acts = r.GetProperty("actions").GetArrayLength();
      var srches = r.GetProperty("searches").GetArrayLength();
      var games = r.TryGetProperty("games", out var gp) && gp.ValueKind == JsonValueKind.Array ? gp.GetArrayLength() : 0;
      // bad is empty only when every shape and every non-empty count holds; otherwise it
      // summarises each part, and the report adds up to 300 characters of the body.
      var bad = V && Games && Searches && Actions && games > 0 && acts > 0 && srches > 0 ? "" : "версия " + V + ", игры " + Games + " (" + games + "), поиск " + Searches + " (" + srches + "), действия " + Actions + " (" + acts + ")";
      Check(bad.Length == 0, "статистика: отчёт в том виде, что принимает сайт" + (bad.Length > 0 ? " — не так: " + bad + " · " + body[..Math.Min(300, body.Length)] : ""));
    }
    // Passing null instead of a game list must leave the games field out of the body entirely.
    Check(!Stats.PendingBody(null).Contains("\"games\""), "статистика: без списка игр поля «games» в отчёте нет (сайт иначе посчитает копию)");
    s.Go(Screen.Settings);
    await Wait(300);
    var sendOn = Find<TextBlock>(s.Root).Any(t => t.Text == "Отправлять анонимную статистику");
    Check(sendOn, "");
    // After switching statistics off, counts must read zero, including an open action recorded
    // while off and the earlier search.
    Settings.Current.SendStats = false; Stats.Off(); Stats.Act("open", slug);
    Check(Stats.Count("open", slug) == 0 && Stats.Searched(miss + "ы", false) == 0, "");
    } finally {
      Settings.Current.SendStats = saved;
    }
    s.Go(Screen.Settings);
    await Wait(300);

    // проверка обновления приложения: ответ виден, без связи — сообщение об отсутствии связи
    Screens2.ShotAppAsked();
    App.SetQuiet(true);
    App.Refresh();
    for (int i = 0; i < 150 && App.Loading; ++i) await Task.Delay(100);
    await Wait(400);
    bool? onl = App.Shell?.M?.Online; var newer = App.NewAppVersion() != null;
    var st = Find<TextBlock>(s.Root).FirstOrDefault(t => t.IsVisible && (t.Text.StartsWith("У вас последняя версия") || t.Text.StartsWith("Вышла версия")));
    // Offline is logged as not checked instead of failed, since the answer text needs the site.
    if (!onl.GetValueOrDefault()) lines.Add("—       нет связи с сайтом: ответ проверки обновления не проверен");
    else Check(st != null, "после проверки обновления виден ответ: «" + (st?.Text ?? "нет") + "»" + (newer ? " (на сайте новее)" : ""));
    var mod = App.Shell?.M;
    // Only when no newer version is shown, Online is set false temporarily to get the
    // no-connection message; the finally restores it and redraws.
    if (mod != null && !newer) {
      var was = mod.Online; mod.Online = false;
      try {
        s.Render();
        await Wait(300);
        var nn = Find<TextBlock>(s.Root).FirstOrDefault(t => t.IsVisible && t.Text == "Нет связи с valvavex.ru — проверить не удалось");
        Check(nn != null, "без связи «Проверить обновление приложения» отвечает «Нет связи с valvavex.ru — проверить не удалось»");
      } finally { mod.Online = was; s.Render(); }
    }
    // Строка внизу стареет по таймеру; окно на переднем плане сразу спрашивает сайт, и неизменный каталог
    // приходит ответом 304 без перестройки модели.
    var mm = App.Shell?.M;
    if (mm is { Online: true } && App.NewAppVersion() == null) {
      // Backdating Fetched by 12 minutes and then ticking must age the status line from "just now"
      // to "12 minutes ago".
      var wasF = mm.Fetched; mm.Fetched = DateTime.Now.AddMinutes(-12);
      try { s.SetStatus("Обновления проверены только что"); App.TickStatus();
            Check(s.FootText == "Обновления проверены 12 минут назад", "строка внизу стареет: через 12 минут — «" + s.FootText + "»");
      } finally { mm.Fetched = wasF; s.SetStatus(App.StatusLine(mm)); }
      while (App.Loading) await Wait(100);
      // Both the last request time and the fetch time are moved 2 minutes back, so activation has
      // a reason to ask the site at once.
      App.asked = DateTime.Now.AddMinutes(-2);
      mm.Fetched = DateTime.Now.AddMinutes(-2);
      var asked = DateTime.Now;
      App.OnActivated();
      // Loading must already be true right after OnActivated. Then the catalog must come back as
      // 304, the model object must be the same, and Fetched must be at or after the moment of
      // asking.
      var spun = App.Loading;
      for (int i = 0; i < 150 && App.Loading; ++i) await Wait(100);
      Check(spun && Site.LastSame && ReferenceEquals(App.Shell.M, mm) && mm.Fetched >= asked,
        "окно на переднем плане — сразу спрашивает сайт; каталог без изменений приходит ответом 304 (проверка началась: " + spun + ", 304: " + Site.LastSame + ", без перестройки: " + ReferenceEquals(App.Shell.M, mm) + ")");
    } else lines.Add("—       нет связи или вышла новая версия приложения: старение строки «проверены» не проверено");

    // 9) уведомления о новых статьях: первая встреча записывает статьи молча, новая статья — одно уведомление
    {
      // Told is copied, not referenced, because the block replaces it and must put the original
      // contents back.
      var sv = Settings.Current; var wasV = sv.NotifyVersions; var wasA = sv.NotifyArticles; var wasT = new Dictionary<string, string>(sv.Told);
      var got = new List<string>();
      // The sink captures each notification as "title|launch target" instead of showing it.
      Toasts.TestSink = (t, txt, lnch) => got.Add(t + "|" + lnch);
      try {
        var mA = new Model { Online = true, Catalog = new Catalog { Articles = new List<ArticleInfo> {
          new ArticleInfo { Slug = "old-art", Title = "Старая статья", Game = "other-game", Url = "https://valvavex.ru/a/old-art" } } } };
        sv.NotifyVersions = false; sv.NotifyArticles = true;                 // только статьи
        // Told lacks the "a:*" marker, so the first Tell counts as the first encounter: the
        // existing article is stored without a notification and the marker is added.
        sv.Told = new Dictionary<string, string> { ["v:some-work"] = "1.0.0" };
        App.Tell(mA);
        Check(got.Count == 0 && sv.Told.ContainsKey("a:*") && sv.Told.ContainsKey("a:old-art"),
            "уведомления о статьях: при обновлении без метки a:* старые статьи запоминаются молча (отправлено: " + got.Count + ")");
        // An article inserted at the front must raise exactly one notification whose launch target
        // is its URL, with version notifications off.
        mA.Catalog.Articles.Insert(0, new ArticleInfo { Slug = "fresh-art", Title = "Новая статья", Game = "not-installed-game", Url = "https://valvavex.ru/a/fresh-art" });
        App.Tell(mA);
        Check(got.Count == 1 && got[0] == "Новая статья|https://valvavex.ru/a/fresh-art",
            "уведомления о статьях: новая статья по любой игре приходит даже при NotifyVersions=false (получено: " + got.Count + ")");
        got.Clear();
        sv.NotifyArticles = false;
        // With article notifications off, a new article must be stored in Told without a
        // notification.
        mA.Catalog.Articles.Insert(0, new ArticleInfo { Slug = "muted-art", Title = "Тихая статья", Game = "not-installed-game", Url = "https://valvavex.ru/a/muted-art" });
        App.Tell(mA);
        Check(got.Count == 0 && sv.Told.ContainsKey("a:muted-art"),
            "уведомления о статьях: при NotifyArticles=false уведомление не приходит и статья запоминается (отправлено: " + got.Count + ")");
      } finally { Toasts.TestSink = null; sv.NotifyVersions = wasV; sv.NotifyArticles = wasA; sv.Told = wasT; sv.Save(); }
    }
    // 10) автообновление: без него — верхняя плашка, кнопка «Обновить», точка на шестерёнке и одно уведомление;
    //     с ним — без плашки и тоста; готовое обновление ставится само только при скрытом окне и без занятых
    //     установок. Файл готового обновления подменён заглушкой.
    {
      var sv = Settings.Current;
      var wasAu = sv.AutoUpdate; var wasV = sv.NotifyVersions; var wasA = sv.NotifyArticles; var wasT = new Dictionary<string, string>(sv.Told);
      mod = App.Shell?.M;
      var wasApp = mod?.Catalog?.App;
      // The placeholder setup file is written next to the report and removed in the finally, with
      // delete errors ignored.
      var fakeSetup = Path.Combine(Path.GetDirectoryName(report) ?? ".", "fake-setup-test.tmp");
      var got = new List<string>();
      Toasts.TestSink = (t, txt, lnch) => got.Add(t + "|" + lnch);
      try {
        File.WriteAllText(fakeSetup, "x");
        s.Go(Screen.Settings); await Wait(250);
        Check(Find<TextBlock>(s.Root).Any(t => t.Text == "Обновлять приложение автоматически"),
            "автообновление: в настройках есть переключатель «Обновлять приложение автоматически»");
        if (mod?.Catalog != null) {
          mod.Catalog.App = new AppInfo { Version = "9.9.9", Notes = new List<string> { "- Автообновление и заметная плашка." } };
          // Told already holds the "a:*" marker, and article and version notifications are off, so
          // only the app-version logic can raise a notification.
          sv.NotifyVersions = false; sv.NotifyArticles = false; sv.Told = new Dictionary<string, string> { ["v:some"] = "1.0.0", ["a:*"] = "1" };
          sv.AutoUpdate = false;
          // Clearing the prepared update first gives the plain new-version state: banner, Update
          // button and gear dot.
          App.SetReadyForTest(null, null); s.Go(Screen.Home); await Wait(250);
          var banner = Find<TextBlock>(s.Root).Any(t => InlineText(t).Contains("Вышла новая версия ValvaVex 9.9.9"));
          var updBtn = Find<Button>(s.Root).Any(b => b.IsVisible && Find<TextBlock>(b).Any(t => t.Text == "Обновить"));
          Check(banner && updBtn && s.BodyCount == 2 && s.GearDotVisible,
              "явное подталкивание (AutoUpdate=false): верхняя плашка, кнопка «Обновить», точка на шестерёнке (BodyCount " + s.BodyCount + ", точка " + s.GearDotVisible + ")");
          got.Clear();
          // Two Tell calls must raise one notification, pointing to the settings screen.
          App.Tell(mod); App.Tell(mod);                  // второй заход без новых тостов
          Check(got.Count == 1 && got[0] == "Вышла новая версия ValvaVex 9.9.9|valvavex://settings",
              "явное подталкивание: одноразовое уведомление Windows о новой версии ValvaVex (отправлено: " + got.Count + ")");
          got.Clear();
          // The app-version marker is removed so a notification would be allowed again; none
          // arriving then comes from AutoUpdate and not from the marker.
          sv.AutoUpdate = true; sv.Told.Remove("app:9.9.9");
          App.SetReadyForTest(null, null); s.Render(); await Wait(200);
          App.Tell(mod);
          Check(App.ShouldAutoUpdate(mod) && !s.GearDotVisible && got.Count == 0 && !App.ShouldShowUpdateBanner(),
              "автообновление (AutoUpdate=true): без точки и тоста, фоновое обновление разрешено (ShouldAutoUpdate=" + App.ShouldAutoUpdate(mod) + ", тостов " + got.Count + ")");
          // Marks version 9.9.9 as prepared with the placeholder file so the ready banner and its
          // Update now button appear.
          App.SetReadyForTest("9.9.9", fakeSetup);
          s.Render(); await Wait(250);
          var done = Find<TextBlock>(s.Root).Any(t => InlineText(t).Contains("Обновление ValvaVex 9.9.9 готово"));
          var btn = Find<Button>(s.Root).Any(b => b.IsVisible && Find<TextBlock>(b).Any(t => t.Text == "Обновить сейчас"));
          // A prepared update may install silently only with the window hidden and no job running:
          // hidden must be true, visible false, and hidden with a busy job false.
          var qk = App.CanInstallPreparedNow(true); var qb = App.CanInstallPreparedNow(false);
          Installer.Jobs[slug] = CreateJob(Step.Download);     // занятая установка не даёт запустить обновление само
          var qb2 = App.CanInstallPreparedNow(true);
          Installer.Jobs.Remove(slug);
          Check(done && btn && s.BodyCount == 2 && qk && !qb && !qb2,
            "автообновление готово: плашка «готово» в открытом окне, тихий запуск только при скрытом окне и без активных установок (hidden=" + qk + ", visible=" + qb + ", busy=" + qb2 + ")");
        }
      } finally {
        Toasts.TestSink = null; App.SetReadyForTest(null, null);
        if (mod?.Catalog != null) mod.Catalog.App = wasApp;
        sv.AutoUpdate = wasAu; sv.NotifyVersions = wasV; sv.NotifyArticles = wasA; sv.Told = wasT; sv.Save();
        try { if (File.Exists(fakeSetup)) File.Delete(fakeSetup); } catch { }
        s.Render();
      }
    }
    // 11) обязательное обновление: Install и UpdateAll уводят к обновлению приложения, на свежей версии не мешает;
    //     кэш готового обновления принимается только с верным SHA-256 и без установщика в папке
    {
      // The catalog's app entry is saved and restored, and the hook and override are cleared, in
      // the finally.
      var mr = App.Shell?.M;
      var wasApp2 = mr?.Catalog?.App;
      var readyDir = Path.Combine(Path.GetDirectoryName(report) ?? ".", "ready-check-tmp");
      var caught = new List<string>();
      try {
        if (mr?.Catalog != null && mr.States.TryGetValue(slug, out var wsr)) {
          mr.Catalog.App = new AppInfo { Version = "9.9.9", Notes = new List<string> { "Обязательное обновление." } };
          // InstalledOverride and the hook send self-update requests into caught instead of acting
          // on them.
          App.InstalledOverride = true;
          App.SelfUpdateTestHook = u => caught.Add(u);
          Installer.Jobs.Remove(slug);
          // With a newer app version required, Install must be turned into one install request for
          // this slug and must create no installer job.
          App.Install(wsr);
          await Wait(100);
          var one = caught.Count == 1 && caught[0] == "valvavex://install/" + slug && !Installer.Jobs.ContainsKey(slug);
          var wasSt = wsr.St;
          // The work's state is switched to Upd only for the UpdateAll call and put back right
          // after.
          wsr.St = Ui.St.Upd; App.UpdateAll(wsr.Game); wsr.St = wasSt;
          await Wait(100);
          var two = caught.Count == 2 && caught[1] == "valvavex://updateall/" + wsr.Game.Slug && !Installer.Jobs.ContainsKey(slug);
          // Per the comment here, the catalog version now matches the app, so the gate must no
          // longer demand an update.
          mr.Catalog.App = new AppInfo { Version = "1.0.12" };   // версия каталога = версия приложения: дверь не мешает
          var fine = !App.MustUpdateAppBeforeWork();
          Check(one && two && fine, "обязательное обновление перед работой: Install и UpdateAll перехвачены (after: " + string.Join(", ", caught) + "), на свежей версии не мешает");
        }
        // Starts from an empty temporary folder holding a files subfolder and a "ready" marker
        // whose text is the SHA-256 being compared.
        if (Directory.Exists(readyDir)) Directory.Delete(readyDir, true);
        Directory.CreateDirectory(Path.Combine(readyDir, "files"));
        File.WriteAllText(Path.Combine(readyDir, "ready"), "wrong_sha_from_app");
        // A marker with a different hash must be rejected and one with the expected hash accepted.
        var wrongSha = !Installer.IsReadyValid(readyDir, "expected_work_sha", false);
        File.WriteAllText(Path.Combine(readyDir, "ready"), "expected_work_sha");
        var rightSha = Installer.IsReadyValid(readyDir, "expected_work_sha", false);
        File.WriteAllText(Path.Combine(readyDir, "files", "ValvaVex_Setup_v1.0.12_by_brivelor.exe"), "stub");
        // Once a setup executable sits in files, the folder must be rejected even with the right
        // hash, and also with a null hash and the flag set.
        var withSetup = !Installer.IsReadyValid(readyDir, "expected_work_sha", false) && !Installer.IsReadyValid(readyDir, null, true);
        Check(wrongSha && rightSha && withSetup, "кэш ready: чужой SHA-256 и папка с ValvaVex_Setup отклоняются, верный SHA-256 принимается");
      } finally {
        App.SelfUpdateTestHook = null; App.InstalledOverride = null;
        if (mr?.Catalog != null) mr.Catalog.App = wasApp2;
        try { if (Directory.Exists(readyDir)) Directory.Delete(readyDir, true); } catch { }
      }
    }
    } catch (Exception ex) {
      // The exception's full text goes into the report and marks the whole run failed.
      lines.Add("НЕ ТАК  сбой самопроверки: " + ex);
      all = false;
    }
    } finally { Ui.Motion = wasMotion; App.ShotMode = wasShot; }
    // The summary line goes first, after every check has run.
    lines.Insert(0, all ? "OK · самопроверка интерфейса пройдена" : "ЕСТЬ ОШИБКИ · самопроверка интерфейса");
    File.WriteAllLines(report, lines, Encoding.UTF8);
    return all;
  }

  /// <summary>
  /// Walks the visual tree depth-first and lazily, yielding each descendant of type T, including
  /// ones nested inside other matches; the root itself is never yielded, and a null root yields
  /// nothing.
  /// </summary>
  static IEnumerable<T> Find<T>(DependencyObject? root) where T : DependencyObject {
    if (root == null) yield break;
    var n = VisualTreeHelper.GetChildrenCount(root);
    for (var i = 0; i < n; i++) {
      var c = VisualTreeHelper.GetChild(root, i);
      if (c is T t) yield return t;
      foreach (var x in Find<T>(c)) yield return x;
    }
  }

  /// <summary>Даёт дорисоваться: пауза и проход диспетчера до простоя приложения.</summary>
  static async Task Wait(int ms) {
    await Task.Delay(ms);
    // An empty call queued at ApplicationIdle only completes once layout, rendering and input work
    // queued before it have run.
    await Application.Current!.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
  }

  static void Key(UIElement target, Key key) {
    // Builds a KeyDown for the primary keyboard and raises it on the target, so only the target
    // and its ancestors see it and no real keystroke is involved.
    var e = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(target), Environment.TickCount, key) { RoutedEvent = Keyboard.KeyDownEvent };
    target.RaiseEvent(e);
  }

  static void PreviewKey(UIElement target, Key key) {
    // Same as Key but as PreviewKeyDown, raised on the target.
    var e = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(target), Environment.TickCount, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
    target.RaiseEvent(e);
  }

  static void Wheel(UIElement target, int delta) {
    // Raised as PreviewMouseWheel on the target; a delta of 120 is one standard wheel notch, and
    // negative values scroll down or forward.
    var e = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, delta) { RoutedEvent = UIElement.PreviewMouseWheelEvent };
    target.RaiseEvent(e);
  }
}
