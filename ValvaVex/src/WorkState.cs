/*
 * Builds the per-work state the app window shows: which catalog games are found on this computer,
 * which works are installed and at what version, and a status for each. Model.Build fills Found,
 * MyGames and States in that order; when the static Fake dictionary is set, it replaces both game
 * search and install detection. The per-game counters read States by work slug, so they rely on
 * Build having run for the same catalog. Order opens a mailto letter for ordering a work, or a
 * page when no mail program is set.
 */
using System.Text.Json;

namespace ValvaVex;

/// Состояние одной работы у ЭТОГО человека.
public sealed class WorkState
{
    public WorkInfo Work = null!;
    public GameInfo? Game;
    public Installed? Installed;
    public Ui.St St;
    public bool Online;

    /// Как её озаглавит карточка. Только факты.
    public string Line => St switch
    {
        Ui.St.Ok    => Installed is { Version.Length: > 0 } ? "Установлена " + Installed.Version : "Установлена",
        Ui.St.Upd   => "Вышла " + Work.Version + " · у вас " + Installed!.Version,
        Ui.St.Check => "Игра обновилась — проверяем " + Work.Version,
        Ui.St.Checked => "Проверена с новой версией · " + Work.Version,
        _           => "Не установлена · " + Work.Version,
    };
}

/// Каталог и игры этого человека — одно и то же, что в окне приложения.
public sealed class Model
{
    public Catalog Catalog = null!;
    public DateTime Fetched;
    public bool Online;

    /// <summary>
    /// Key "games" holds slugs joined by '+', "path:&lt;slug&gt;" gives a game folder, and a work
    /// slug maps to its installed version, where "-" means not installed.
    /// </summary>
    public static Dictionary<string, string>? Fake;

    /// что нашлось на ЭТОМ компьютере
    public Dictionary<string, FoundGame> Found = new();
    public List<GameInfo> MyGames = new();
    public Dictionary<string, WorkState> States = new();

    public static Model Build(Catalog c, DateTime fetched, bool online)
    {
        var m = new Model { Catalog = c, Fetched = fetched, Online = online };
        // Without a catalog the model keeps empty collections.
        if (c == null) return m;

        m.Found = Steam.Find(c.Games);
        if (Fake != null && Fake.TryGetValue("games", out var games))
        {
            // Once "games" is present, only the listed slugs count as found, even if the list is
            // empty.
            m.Found.Clear();
            foreach (var slug in games.Split('+', StringSplitOptions.RemoveEmptyEntries))
                m.Found[slug] = new FoundGame { Folder = Fake.TryGetValue("path:" + slug, out var path) ? path : "" };
        }
        m.MyGames = c.Games.Where(x => m.Found.ContainsKey(x.Slug)).ToList();
        foreach (var w in c.Works)
        {
            var g = c.GameOf(w);
            m.Found.TryGetValue(w.Game, out var fg);
            Installed? inst = null;
            // With Fake set, Detect is never called, so a work without a Fake key counts as not
            // installed.
            if (Fake != null)
            {
                if (Fake.TryGetValue(w.Slug, out var ver))
                    inst = ver == "-" ? null : new Installed { Version = ver };
            }
            else if (fg != null)
                inst = Detect.Of(w, fg);
            // The indexer overwrites, so a repeated work slug keeps the last work.
            m.States[w.Slug] = new WorkState { Work = w, Game = g, Installed = inst,
                St = StateOf(w, inst, fg), Online = online };
        }
        return m;
    }

    public static Ui.St StateFor(WorkInfo w, Installed? inst, FoundGame? fg) =>
        StateOf(w, inst, fg);

    /// <summary>
    /// Build check comes before version comparison. For example, with checked build "100" and local
    /// BuildId "105", the result is Checked if "builds" lists "105", otherwise Check. If the
    /// checked build equals the local one, the version decides.
    /// </summary>
    private static Ui.St StateOf(WorkInfo w, Installed? inst, FoundGame? fg)
    {
        if (inst == null) return Ui.St.None;
        if (fg != null && fg.BuildId.Length > 0
            && w.App.ValueKind == JsonValueKind.Object
            && w.App.TryGetProperty("checked", out var ch) && ch.TryGetProperty("build", out var b))
        {
            var build = b.GetString();
            if (build?.Length > 0 && build != fg.BuildId)
                return ch.TryGetProperty("builds", out var bs) && bs.ValueKind == JsonValueKind.Array
                       && bs.EnumerateArray().Any(x => x.GetString() == fg.BuildId)
                    ? Ui.St.Checked
                    : Ui.St.Check;
        }
        // An empty installed version cannot be compared, so it counts as Ok.
        if (inst.Version.Length > 0 && Detect.Compare(w.Version, inst.Version) > 0)
            return Ui.St.Upd;
        return Ui.St.Ok;
    }

    public IEnumerable<WorkState> WorksOf(GameInfo g) =>
        Catalog.WorksOf(g).Select(w => States[w.Slug]);

    public int Updates(GameInfo g) => WorksOf(g).Count(s => s.St == Ui.St.Upd);
    public bool Checking(GameInfo g) => WorksOf(g).Any(s => s.St == Ui.St.Check);
    /// <summary>
    /// Only games found on this computer are counted.
    /// </summary>
    public int AllUpdates => MyGames.Sum(Updates);

    public string GameTitle(WorkInfo w) => Catalog.GameOf(w)?.Title ?? "";
}

/// Заказ на работу.
public static class Order
{
    /// Письмо с заказом через почтовую программу; `page` — туда, если на этом компьютере
    /// не оформить (нет почты или почтовой программы).
    public static void Write(string email, string page, GameInfo? g)
    {
        if (email.Length > 0 && HasMailProgram())
        {
            var title = g != null ? g.Title : "";
            var subject = "Заказ: " + (title.Length > 0 ? title : "работа для игры");
            var body = "Игра: " + title + "\r\nВерсия (Steam, GOG или другая): \r\nЧто должно получиться: \r\n";
            // EscapeDataString encodes spaces and line breaks so they survive in the URI.
            var uri = "mailto:" + email + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body);
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); return; }
            catch (Exception e) { Log.Write("письмо на заказ", e); }
        }
        Ui.Open(page);
    }

    /// почтовая программа — программа с ОБРАБОТЧИКОМ mailto:
    static bool HasMailProgram()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice");
            // A non-empty ProgId under UserChoice means a mailto handler is chosen.
            return k?.GetValue("ProgId") is string p && p.Length > 0;
        }
        catch { return false; }
    }
}
