/*
 * Runs a scripted self-check of the live WPF interface: it drives the shell between screens,
 * plants fake installer jobs, raises synthetic key and wheel events, and records each check as a
 * passed or failed line. Run saves the global motion and shot flags, overrides them, and restores
 * them in finally even after an exception. Find walks the visual tree to locate controls, and Wait
 * pauses and then drains the dispatcher so animations and layout settle before each assertion.
 * Checks run in a fixed order because later steps reuse the chosen work and the page left by
 * earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValvaVex;

/// <summary>
/// Самопроверка связок интерфейса: она нажимает клавиши и крутит колесо так
/// же, как человек, и проверяет результат. Проверяется живой визуальный
/// слой: раскрытие и сворачивание карточки установки, просмотр снимков,
/// меню и ответ проверки обновления.
/// 
/// Между шагами есть паузы, чтобы анимации успели отыграть.
/// </summary>
public static class UiTest
{
    /// <summary>
    /// Returns true only if every check passed and nothing threw; the report file at the given path
    /// is written in every case.
    /// </summary>
    public static async Task<bool> Run(Shell s, Model m, string report)
    {
        var lines = new List<string>();
        bool all = true;
        // Appends a labelled line; a single false result makes the whole run fail.
        void ok(bool ok, string what)
        {
            lines.Add((ok ? "ok      " : "НЕ ТАК  ") + what);
            if (!ok) all = false;
        }
        bool motion = Ui.Motion;
        bool shotMode = App.ShotMode;
        try
        {
            // Animation is forced on so the unfold share can be caught mid-transition, not only at
            // its end values.
            Ui.Motion = true;
            App.ShotMode = false;
            // Prefers a work with at least three shots whose game is in Found, otherwise any work
            // with a found game; if there is none, First throws and the catch records the failure.
            var ws = m.States.Values
                        .FirstOrDefault(x => x.Work.Shots.Count >= 3 && m.Found.ContainsKey(x.Work.Game))
                  ?? m.States.Values.First(x => m.Found.ContainsKey(x.Work.Game));
            var slug = ws.Work.Slug;

            // главная, затем страница работы с завершённой установкой
            Installer.Jobs[slug] = new Job
            {
                State = ws, Version = ws.Work.Version, Update = ws.Installed != null,
                Step = Step.Done,
                Total = Math.Max(1, ws.Work.Size),
                Done = Math.Max(1, ws.Work.Size),
                Speed = 4.2991616e6,
            };
            s.Go(Screen.Home, -1, null);
            await Wait(300);
            s.Go(Screen.Work, -1, slug);
            await Wait(400);
            // Two bodies are expected, the column and the page; more would mean the page was built
            // twice.
            ok(s.BodyCount == 2, "страница работы с завершённой установкой построена один раз (в окне "
                + s.BodyCount + " — колонка и страница)");

            // во время загрузки карточка хода раскрывается по высоте
            Installer.Jobs.Remove(slug);
            // Rendering without the job first gives a page with no progress card, so the card
            // added next has to unfold from nothing.
            s.Render();
            await Wait(300);
            Installer.Jobs[slug] = new Job
            {
                State = ws, Version = ws.Work.Version, Update = ws.Installed != null,
                Step = Step.Download,
                Total = Math.Max(1, ws.Work.Size),
                Done = Math.Max(1, ws.Work.Size) / 3,
                Speed = 4.2991616e6,
            };
            s.Render();
            await Wait(90);
            // The progress card is recognised as an Unfold whose child holds text starting with
            // «Устанавливаю» or «Обновляю».
            var und = Find<Unfold>(s.Root).FirstOrDefault(u => u.Child is FrameworkElement f
                && Find<TextBlock>(f).Any(t => t.Text.StartsWith("Устанавливаю") || t.Text.StartsWith("Обновляю")));
            // A share strictly between 0 and 1 after 90 ms shows the height is animating rather
            // than jumping.
            ok(und != null && und.Share > 0 && und.Share < 1,
               "карточка хода раскрывается по высоте (доля " + (und?.Share.ToString("0.00") ?? "—") + " через 90 мс)");
            await Wait(450);
            // After 90 + 450 ms the share must be within 0.001 of 1 and the child almost fully
            // opaque.
            ok(und != null && Math.Abs(und.Share - 1) < .001
               && ((FrameworkElement)und.Child!).Opacity > .99, "карточка раскрылась целиком и проявилась");
            // после завершения карточка сворачивается по высоте, не принимает
            // щелчки и уходит со страницы
            Installer.Jobs.Remove(slug);
            s.Render();
            await Wait(90);
            // The card is searched again, because the render may have replaced the visual tree.
            und = Find<Unfold>(s.Root).FirstOrDefault(u => u.Child is FrameworkElement f
                && Find<TextBlock>(f).Any(t => t.Text.StartsWith("Устанавливаю") || t.Text.StartsWith("Обновляю")));
            // While collapsing, the card must already ignore hit testing, so clicks cannot reach a
            // finished job.
            ok(und != null && und.Share < 1 && ((FrameworkElement)und.Child!).IsHitTestVisible == false,
               "после «Готово» карточка сворачивается по высоте и не нажимается");
            await Wait(450);
            // Once the collapse has finished, no matching Unfold may remain anywhere in the tree.
            ok(!Find<Unfold>(s.Root).Any(u => u.Child is FrameworkElement f
                && Find<TextBlock>(f).Any(t => t.Text.StartsWith("Устанавливаю") || t.Text.StartsWith("Обновляю"))),
               "свёрнутая карточка ушла со страницы");
            ok(s.BodyCount == 2, "после ухода карточки в окне одна страница");

            // просмотр снимков: первый снимок открывается дважды — слой
            // должен быть один
            if (ws.Work.Shots.Count >= 3)
            {
                // The same shot is opened twice on purpose; the check below expects exactly one
                // layer.
                Viewer.Show(s, ws.Work.Shots[0]);
                Viewer.Show(s, ws.Work.Shots[0]);
                await Wait(500);
                // Viewer layers are taken to be Grid children of the root with z-index 10; the
                // cast requires the root to be a Panel.
                var layers = ((Panel)s.Root).Children.OfType<Grid>().Where(g => Panel.GetZIndex(g) == 10).ToArray();
                ok(layers.Length == 1 && Viewer.IsOpen, "просмотр открыт одним слоем (слоёв " + layers.Length + ")");
                if (layers.Length > 0)
                {
                    var layer = layers[0];
                    // Reads the first text shaped like "N / M" and returns an empty string if
                    // there is none, so a missing counter fails the comparison.
                    string counter() => Find<TextBlock>(layer).Select(t => t.Text).FirstOrDefault(t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+ / \d+$")) ?? "";
                    ok(counter() == "1 / " + ws.Work.Shots.Count, "счётчик «" + counter() + "»");
                    Key(layer, System.Windows.Input.Key.Right);   // клавиша листает вперёд
                    await Wait(600);
                    ok(counter() == "2 / " + ws.Work.Shots.Count, "→ листает вперёд («" + counter() + "»)");
                    int imgs = Find<Picture>(layer).Count();
                    ok(imgs == 1, "после перекрёстного проявления остался один снимок (" + imgs + ")");

                    // A delta of -120 is one standard wheel notch, and negative deltas move
                    // forward here.
                    Wheel(layer, -120);      // колесо листает только первый щелчок
                    Wheel(layer, -120);      // второй сразу за ним не листает
                    await Wait(600);
                    ok(counter() == "3 / " + ws.Work.Shots.Count, "два щелчка колеса подряд — один снимок («" + counter() + "»)");

                    // движение тачпада: семь малых сдвигов подряд должны дать
                    // не больше одного перехода
                    for (int wi = 0; wi < 7; wi++) { Wheel(layer, -12); await Task.Delay(100); }
                    // Seven small deltas must give exactly one step: from 3 to 4, or a wrap back
                    // to 1 when the work has exactly three shots.
                    await Wait(600);
                    ok(counter() == (ws.Work.Shots.Count == 3 ? "1 / 3" : "4 / " + ws.Work.Shots.Count),
                       "движение тачпада — один снимок («" + counter() + "»)");

                    Key(layer, System.Windows.Input.Key.Escape);   // Esc закрывает
                    await Wait(400);
                    // The layer must also be gone from the root's children, not just marked
                    // closed.
                    ok(!Viewer.IsOpen && !((Panel)s.Root).Children.Contains(layer), "Esc закрывает просмотр, слой убран");
                }
            }
            else lines.Add("—       у работ меньше трёх снимков: просмотр не проверен");

            // меню: закрывается, и новая страница закрывает меню старой
            var btn = Find<Button>(s.Root).FirstOrDefault(b => b.IsVisible);
            // The first visible button serves as the menu anchor; if there is none, the menu
            // checks are skipped without a line.
            if (btn != null)
            {
                Menu.Show(btn, ("Проба", () => { }));
                await Wait(200);
                // CloseOpen reports whether it closed an open menu, so the second call must return
                // false.
                ok(Menu.CloseOpen(), "");
                ok(!Menu.CloseOpen(), "закрытое меню не числится открытым");
                Menu.Show(btn, ("Проба", () => { }));
                await Wait(200);
                s.Render();                          // новая страница меню сносит
                ok(!Menu.CloseOpen(), "новая страница закрывает меню старой");
            }

            // проверка обновления на странице настроек: после неё виден
            // ответ сайта
            s.Go(Screen.Settings, -1, null);
            await Wait(300);
            Screens2.ShotAppAsked();
            App.SetQuiet(true);
            App.Refresh();
            // Polls at most 150 times at 100 ms, about 15 seconds, and stops early once loading
            // ends.
            for (int t = 0; t < 150 && App.Loading; t++) await Task.Delay(100);
            await Wait(400);
            {
                // Without a connection there is no site answer to expect, so the status is noted
                // as not checked rather than failed.
                var net = App.Shell?.M?.Online == true;
                var news = App.NewAppVersion() != null;
                var status = Find<TextBlock>(s.Root).FirstOrDefault(t => t.IsVisible
                    && (t.Text.StartsWith("У вас последняя версия") || t.Text.StartsWith("Вышла версия")));
                if (net) ok(status != null, "после проверки обновления виден ответ: «" + (status?.Text ?? "нет") + "»" + (news ? " (на сайте новее)" : ""));
                // без связи проверять ответ сайта не из чего
                else lines.Add("—       нет связи с сайтом: ответ проверки обновления не проверен");
            }
        }
        catch (Exception e) { lines.Add("НЕ ТАК  сбой самопроверки: " + e); all = false; }
        finally { Ui.Motion = motion; App.ShotMode = shotMode; }

        // The summary goes first and is decided only after every check, including a caught
        // exception, has had its say.
        lines.Insert(0, all ? "OK · самопроверка интерфейса пройдена" : "ЕСТЬ ОШИБКИ · самопроверка интерфейса");
        File.WriteAllLines(report, lines, System.Text.Encoding.UTF8);
        return all;
    }

    /// <summary>
    /// Depth-first, pre-order and lazy, so each enumeration walks the tree as it is at that moment;
    /// counter() relies on this to see fresh text. A null root yields nothing.
    /// </summary>
    static IEnumerable<T> Find<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root == null) yield break;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is T t) yield return t;
            foreach (var f in Find<T>(c)) yield return f;
        }
    }

    /// <summary>
    /// Пауза на анимацию, затем ожидание, пока диспетчер не разберёт
    /// очередь до простоя приложения.
    /// </summary>
    static async Task Wait(int ms)
    {
        await Task.Delay(ms);
        // An empty call at ApplicationIdle priority completes only after the higher-priority work
        // queued ahead of it, such as layout and rendering.
        await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Raises KeyDown directly on the target; the null-forgiving source requires the target to be
    /// shown in a window.
    /// </summary>
    static void Key(UIElement target, Key key)
    {
        var arg = new KeyEventArgs(Keyboard.PrimaryDevice,
                                   PresentationSource.FromVisual(target)!,
                                   Environment.TickCount, key)
        { RoutedEvent = Keyboard.KeyDownEvent };
        target.RaiseEvent(arg);
    }

    // Прокрутка колеса над элементом: предварительное событие, как от мыши
    static void Wheel(UIElement target, int delta)
    {
        // Only the preview event is raised, so only PreviewMouseWheel handlers see it, and this
        // call does not raise the bubbling MouseWheel.
        var arg = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, delta)
        { RoutedEvent = UIElement.PreviewMouseWheelEvent };
        target.RaiseEvent(arg);
    }
}
