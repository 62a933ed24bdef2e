/*
 * The app's start. One copy runs per Windows user: it holds a named mutex and reads lines from a
 * named pipe (the names the setup's Places uses), and a second start writes its link or "show" to
 * that pipe and exits. The running copy keeps the tray icon, the window (Shell) and the catalogue:
 * Refresh loads it, builds the model off the UI thread, renders it and announces new versions.
 * What needs no window (reading a pipe line or a link, choosing the works to announce) is in plain
 * static methods, and no static field here holds a WPF object.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ValvaVex;

public static class App
{
    public const string Version = "1.0.12";

    // Те же имена, что у установщика (Places.MutexName и PipeName): по трубе он шлёт «quit».
    const string MutexName = @"Local\ValvaVex.App";
    static string PipeName => "ValvaVex.App." + Environment.UserName;
    const string Scheme = "valvavex://";

    public static Shell Shell;
    public static Tray TrayIcon;
    /// Снимки экрана без анимаций; в обычной работе выключено.
    public static bool ShotMode;

    static bool quitting, refreshing;
    /// Точка на значке в трее: о новой версии сказали, а окно с тех пор не открывали.
    static bool news;
    /// Ссылка, пришедшая раньше каталога: открывается, когда он появится.
    static string pending;

    [STAThread]
    public static void Main(string[] args)
    {
        var arg = args.Length > 0 ? args[0].Trim() : "";
        using var one = new Mutex(true, MutexName, out bool first);
        if (!first) { Hand(HandOver(arg)); return; }

        Directory.CreateDirectory(Paths.Root);
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) => { Log.Write("окно", e.Exception); e.Handled = true; };
        app.Startup += (_, _) =>
        {
            Toasts.Register();
            TrayIcon = new Tray();
            Shell = new Shell();
            // Крестик прячет окно в трей; программу закрывает только Quit.
            Shell.Window.Closing += (_, e) => { if (quitting) return; e.Cancel = true; Shell.Window.Hide(); };
            Shell.Window.Activated += (_, _) => { if (!news) return; news = false; TrayIcon?.Set(Shell.M?.AllUpdates ?? 0, false); };
            var ui = Shell.Window.Dispatcher;
            new Thread(() => Listen(ui)) { IsBackground = true, Name = "ValvaVex pipe" }.Start();
            var hourly = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            hourly.Tick += (_, _) => Refresh();
            hourly.Start();
            if (Read(arg).Kind is "open" or "install") pending = arg;
            // Автозапуск и установщик (/tray) запускают программу без окна.
            if (arg != "--tray") ShowWindow();
            Refresh();
        };
        app.Run();
    }

    // ---------- второй запуск ----------

    /// Что делать по строке из трубы или по ссылке: ("quit" | "show" | "open" | "install", слаг);
    /// всё остальное — ("", "").
    internal static (string Kind, string Slug) Read(string line)
    {
        var t = (line ?? "").Trim();
        if (t is "quit" or "show") return (t, "");
        if (!t.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) return ("", "");
        // valvavex://open/<slug>, Windows может добавить «/» в конце
        var parts = t[Scheme.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return ("", "");
        var kind = parts[0].ToLowerInvariant();
        return kind is "open" or "install" ? (kind, parts[1]) : ("", "");
    }

    /// Строка, которую второй запуск отдаёт первому: его ссылка, иначе «show».
    internal static string HandOver(string arg) => Read(arg).Kind is "open" or "install" ? arg.Trim() : "show";

    static void Hand(string line)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Первая копия может ещё запускаться: ждём, пока она откроет трубу.
            pipe.Connect(5000);
            using var w = new StreamWriter(pipe) { AutoFlush = true };
            w.WriteLine(line);
        }
        catch (Exception e) { Log.Write("второй запуск", e); }
    }

    static void Listen(Dispatcher ui)
    {
        while (true)
            try
            {
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In);
                pipe.WaitForConnection();
                using var r = new StreamReader(pipe);
                for (string line; (line = r.ReadLine()) != null;)
                {
                    var l = line;
                    ui.InvokeAsync(() => Handle(l));
                }
            }
            catch (Exception e) { Log.Write("труба", e); Thread.Sleep(1000); }
    }

    static void Handle(string line)
    {
        var (kind, slug) = Read(line);
        if (kind == "quit") Quit();
        else if (kind == "show") ShowWindow();
        else if (kind is "open" or "install") OpenLink(kind == "install", slug, line);
    }

    /// valvavex://open/<slug> — страница работы; install — она же и установка или обновление,
    /// как её кнопкой.
    static void OpenLink(bool install, string slug, string link)
    {
        ShowWindow();
        var m = Shell.M;
        if (m?.Catalog == null) { pending = link; return; }
        if (!m.States.TryGetValue(slug, out var s))
        {
            Shell.Go(Screen.Catalog);
            Shell.SetStatus("Этой работы нет в каталоге");
            return;
        }
        Shell.Go(Screen.Work, slug);
        if (install && Installable(m, s)) { Installer.Start(s); Shell.Render(); }
    }

    /// Есть ли у страницы работы кнопка «Установить» или «Обновить»: игра найдена, задачи в работе нет.
    internal static bool Installable(Model m, WorkState s) =>
        !(Installer.Jobs.TryGetValue(s.Work.Slug, out var j) && j.Busy) && m.Found.ContainsKey(s.Work.Game) && s.St is Ui.St.None or Ui.St.Upd;

    // ---------- каталог ----------

    public static async void Refresh()
    {
        if (refreshing || Shell == null) return;
        refreshing = true;
        try
        {
            Shell.SetStatus("Проверяем каталог на valvavex.ru…");
            var (c, fetched, online) = await Site.Load();
            var m = await Task.Run(() => Model.Build(c, fetched, online));
            Shell.M = m;
            Shell.Render();
            Shell.SetStatus(StatusOf(m));
            if (Announce(m) > 0) news = !Shell.Window.IsActive;
            TrayIcon?.Set(m.AllUpdates, news);
            if (pending != null && m.Catalog != null) { var p = pending; pending = null; Handle(p); }
            // Stats само решает, уходит ли что-нибудь.
            _ = Stats.Send();
        }
        catch (Exception e)
        {
            Log.Write("каталог", e);
            Shell.SetStatus("Не удалось обновить каталог");
        }
        finally { refreshing = false; }
    }

    static string StatusOf(Model m) => m.Catalog == null
        ? "Нет связи с valvavex.ru, сохранённого каталога нет"
        : (m.Online ? "Каталог обновлён в " + m.Fetched.ToString("HH:mm") : "Нет связи с valvavex.ru · каталог от " + m.Fetched.ToString("dd.MM HH:mm"))
          + " · " + Fmt.Plural(m.MyGames.Count, "игра", "игры", "игр") + " с работами";

    /// Тост о каждой установленной работе, у которой вышла версия, о которой ещё не говорили
    /// (Settings.Told); каждая версия — один раз. Возвращает, о скольких сказано.
    internal static int Announce(Model m)
    {
        var st = Settings.Current;
        if (!st.NotifyVersions) return 0;
        int n = 0;
        foreach (var s in m.States.Values)
        {
            var w = s.Work;
            if (s.St != Ui.St.Upd || st.Told.TryGetValue("v:" + w.Slug, out var told) && told == w.Version) continue;
            var game = m.GameTitle(w);
            Toasts.Show("«" + w.Title + "» " + w.Version + " — новая версия",
                (game.Length > 0 ? "Для игры «" + game + "» · " : "") + "у вас " + s.Installed!.Version,
                "valvavex://open/" + w.Slug, ("Обновить", "valvavex://install/" + w.Slug));
            st.Told["v:" + w.Slug] = w.Version;
            n++;
        }
        if (n > 0) st.Save();
        return n;
    }

    /// Installer зовёт это из фона, когда установщик работы закрылся.
    public static void Redetect(WorkInfo w, Installed? installed) => Shell.Window.Dispatcher.InvokeAsync(() =>
    {
        var m = Shell.M;
        if (m == null || !m.States.TryGetValue(w.Slug, out var s)) return;
        m.Found.TryGetValue(w.Game, out var fg);
        s.Installed = installed;
        s.St = Model.StateFor(s.Work, installed, fg);
        Shell.Render();
        TrayIcon?.Set(m.AllUpdates, news);
    });

    // ---------- трей ----------

    /// «Обновить всё»: каждая работа с обновлением в играх человека.
    public static void UpdateEverything()
    {
        var m = Shell.M;
        if (m?.Catalog != null)
            foreach (var g in m.MyGames)
                foreach (var s in m.WorksOf(g))
                    if (s.St == Ui.St.Upd) Installer.Start(s);
        ShowWindow();
        Shell.Go(Screen.Home);
    }

    public static void ShowWindow()
    {
        var w = Shell.Window;
        w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        // из трея или второго запуска окно встаёт поверх остальных
        w.Topmost = true;
        w.Topmost = false;
    }

    public static void Quit()
    {
        quitting = true;
        TrayIcon?.CloseMenu();
        TrayIcon?.Dispose();
        TrayIcon = null;
        Application.Current.Shutdown();
    }
}
