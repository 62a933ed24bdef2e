/*
 * Checks the app's data side: version order, work states, Steam discovery, kept downloads and
 * stats. Several tests change static state (Model.Fake, Settings.Current fields) and put it back
 * in finally blocks, so a new test that touches the same statics must undo its changes too. Work
 * builds a catalog entry whose App element is parsed from JSON text, and Temp gives each caller
 * its own empty folder.
 */
using System.Text.Json;
using ValvaVex;

namespace ValvaVex.Tests;

/// <summary>The app's data side: version order, states, Steam, the Installer's download rules, Stats.</summary>
public class AppDataTests
{
    /// <summary>
    /// App defaults to the JSON literal null, so a work without app data still has a RootElement to
    /// read.
    /// </summary>
    static WorkInfo Work(string slug, string game, string version, string app = "null") => new()
    {
        Slug = slug, Title = slug, Game = game, Version = version, App = JsonDocument.Parse(app).RootElement,
    };

    /// <summary>
    /// Each call creates a new uniquely named folder under the system temp path, and the tests do
    /// not delete it.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory("valvavex-").FullName;

    /// <summary>
    /// Numbers compare as numbers, so "1.10" beats "1.9" because 10 &gt; 9, and "2.0" equals "2";
    /// "1.0b" beats "1.0a" on text, and "" sorts below "0.1".
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.9", "1.10", -1)]
    [InlineData("2.0", "2", 0)]
    [InlineData("1.0b", "1.0a", 1)]
    [InlineData("", "0.1", -1)]
    [InlineData("", "", 0)]
    public void VersionsCompareByNumberThenText(string a, string b, int order) =>
        Assert.Equal(order, Detect.Compare(a, b));

    [Fact]
    public void BuildGivesEachWorkOfAFoundGameItsStateAndLine()
    {
        // Four works belong to g1 and one belongs to g2, so only "far" sits under a game that is
        // not found.
        var c = new Catalog
        {
            Games = { new GameInfo { Slug = "g1", Title = "Игра" }, new GameInfo { Slug = "g2", Title = "Другая" } },
            Works = { Work("none", "g1", "2.0"), Work("ok", "g1", "2.0"), Work("bare", "g1", "2.0"), Work("upd", "g1", "2.0"), Work("far", "g2", "1.0") },
        };
        // "games" lists the found games, and each other key gives a work's installed version: "-"
        // for none, "" for an install without a version, and "1.5" against the catalog's 2.0 for
        // an update.
        Model.Fake = new() { ["games"] = "g1", ["ok"] = "2.0", ["bare"] = "", ["upd"] = "1.5", ["none"] = "-" };
        try
        {
            var m = Model.Build(c, DateTime.Now, true);
            Assert.Equal(new[] { "g1" }, m.MyGames.Select(g => g.Slug));
            Assert.Equal("Не установлена · 2.0", m.States["none"].Line);
            Assert.Equal("Установлена 2.0", m.States["ok"].Line);
            Assert.Equal("Установлена", m.States["bare"].Line);
            Assert.Equal("Вышла 2.0 · у вас 1.5", m.States["upd"].Line);
            Assert.Equal(Ui.St.None, m.States["far"].St);
            // Only "upd", at 1.5 against 2.0, counts as an update.
            Assert.Equal(1, m.AllUpdates);
            Assert.Equal("Игра", m.GameTitle(c.Works[0]));
        }
        finally { Model.Fake = null; }
    }

    [Fact]
    public void AGameBuildNotCheckedOutranksTheVersion()
    {
        // The work names build 100 as the one checked and lists 200 among its builds, and the
        // asserts trace each game build: 200 gives Checked, 300 gives Check, 100 falls back to Upd
        // because 1.0 < 2.0, and no install gives None.
        var w = Work("w", "g", "2.0", """{"checked":{"build":"100","builds":["200"]}}""");
        var old = new Installed { Version = "1.0" };
        Assert.Equal(Ui.St.Checked, Model.StateFor(w, old, new FoundGame { BuildId = "200" }));
        Assert.Equal(Ui.St.Check, Model.StateFor(w, old, new FoundGame { BuildId = "300" }));
        Assert.Equal(Ui.St.Upd, Model.StateFor(w, old, new FoundGame { BuildId = "100" }));
        Assert.Equal(Ui.St.None, Model.StateFor(w, null, new FoundGame { BuildId = "300" }));
        Assert.Equal("Игра обновилась — проверяем 2.0", new WorkState { Work = w, St = Ui.St.Check }.Line);
        Assert.Equal("Проверена с новой версией · 2.0", new WorkState { Work = w, St = Ui.St.Checked }.Line);
    }

    [Fact]
    public void SteamFindsGamesInEveryLibraryAndHandPickedFolders()
    {
        var steam = Temp();
        var lib = Temp();
        var hand = Temp();
        // Writes an appmanifest in Steam's quoted key-value text, and present decides whether
        // common/<dir> exists.
        void App(string library, long id, string dir, string build, bool present)
        {
            Directory.CreateDirectory(Path.Combine(library, "steamapps"));
            File.WriteAllText(Path.Combine(library, "steamapps", $"appmanifest_{id}.acf"),
                $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"Game {id}\"\n\t\"installdir\"\t\t\"{dir}\"\n\t\"buildid\"\t\t\"{build}\"\n}}\n");
            if (present) Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", dir));
        }
        App(steam, 10, "Ten", "501", true);
        App(lib, 20, "Twenty", "777", true);
        // Thirty's game folder is never made, so Find leaves it out while All still lists id 30.
        App(lib, 30, "Thirty", "1", false);
        // Find reaches the second library only through this libraryfolders.vdf in the main Steam
        // folder.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{lib}\"\n\t}}\n}}\n");
        var games = new[]
        {
            new GameInfo { Slug = "ten", Steam = 10 }, new GameInfo { Slug = "twenty", Steam = 20 },
            new GameInfo { Slug = "thirty", Steam = 30 }, new GameInfo { Slug = "mine" },
        };
        // "mine" has no Steam id and is found only through this hand-picked folder, marked Manual,
        // and with a null Steam root it is the only game found.
        Settings.Current.ManualGames["mine"] = hand;
        try
        {
            var found = Steam.Find(games, steam);
            Assert.Equal(new[] { "mine", "ten", "twenty" }, found.Keys.Order());
            Assert.Equal(Path.Combine(lib, "steamapps", "common", "Twenty"), found["twenty"].Folder);
            Assert.Equal("777", found["twenty"].BuildId);
            Assert.True(found["mine"].Manual);
            Assert.Equal(new[] { 10L, 20L, 30L }, Steam.All(steam).Select(a => a.Id).Order());
            Assert.Equal(new[] { "mine" }, Steam.Find(games, null).Keys);
        }
        finally { Settings.Current.ManualGames.Clear(); }
    }

    [Fact]
    public void AWorkIsInstalledOnlyWithAllItsFiles()
    {
        var game = Temp();
        var w = Work("w", "g", "1.0");
        var fg = new FoundGame { Folder = game };
        // Of gives null with no listed files and with one of two present, and an empty version
        // once both exist.
        Assert.Null(Detect.Of(w, fg));
        w.Files.AddRange(new[] { "Mod/a.txt", "b.txt" });
        Directory.CreateDirectory(Path.Combine(game, "Mod"));
        File.WriteAllText(Path.Combine(game, "Mod", "a.txt"), "");
        Assert.Null(Detect.Of(w, fg));
        File.WriteAllText(Path.Combine(game, "b.txt"), "");
        Assert.Equal("", Detect.Of(w, fg)!.Version);
    }

    [Fact]
    public void KeptBuildsAreReadyOnesNewestFirstAndCleanLeavesTheStepBack()
    {
        var downloads = Temp();
        Settings.Current.DownloadsDir = downloads;
        try
        {
            var w = Work("w", "g", "3.0");
            w.Sha256 = "ABC";
            void Build(string v, string? ready)
            {
                Directory.CreateDirectory(Path.Combine(downloads, "w", v, "files"));
                File.WriteAllText(Path.Combine(downloads, "w", v, "files", "setup.exe"), "12345");
                if (ready != null) File.WriteAllText(Path.Combine(downloads, "w", v, "ready"), ready);
            }
            // 2.9, 3.0 and 2.10 carry ready markers holding "x", "abc" and "y", and 1.0 has none.
            Build("2.9", "x"); Build("3.0", "abc"); Build("2.10", "y"); Build("1.0", null);
            var v30 = Path.Combine(downloads, "w", "3.0");
            // The ready text must match the given hash unless allowAnySha is set, and a build
            // without a marker fails either way.
            Assert.True(Installer.IsReadyValid(v30, "abc"));
            Assert.False(Installer.IsReadyValid(Path.Combine(downloads, "w", "2.9"), "abc"));
            Assert.True(Installer.IsReadyValid(Path.Combine(downloads, "w", "2.9"), "abc", allowAnySha: true));
            Assert.False(Installer.IsReadyValid(Path.Combine(downloads, "w", "1.0"), ""));
            // An extra installer-named exe in files makes 3.0 invalid, so it is deleted before the
            // next asserts.
            File.WriteAllText(Path.Combine(v30, "files", "ValvaVex_Setup_v1.0.12_by_brivelor.exe"), "");
            Assert.False(Installer.IsReadyValid(v30, "abc"));
            File.Delete(Path.Combine(v30, "files", "ValvaVex_Setup_v1.0.12_by_brivelor.exe"));

            // Only ready builds are kept, newest first by version order, so 2.10 precedes 2.9 and
            // 1.0 is left out.
            Assert.Equal(new[] { "3.0", "2.10", "2.9" }, Installer.Kept(w));
            // Four 5-byte setup files make 20, and the ready markers add 1 + 3 + 1, giving 25.
            Assert.Equal(25, Installer.DownloadsSize());
            var state = new WorkState { Work = w, Installed = new Installed { Version = "3.0" } };
            Assert.Equal("2.10", Installer.Previous(state));
            Settings.Current.KeepPrevious = false;
            Assert.Null(Installer.Previous(state));
            Settings.Current.KeepPrevious = true;

            var m = new Model { Catalog = new Catalog { Works = { w } }, States = { ["w"] = state } };
            // With 3.0 installed, Clean leaves only 2.10, the build Previous named.
            Installer.Clean(m);
            Assert.Equal(new[] { "2.10" }, Installer.Kept(w));
        }
        finally { Settings.Current.DownloadsDir = ""; Settings.Current.KeepPrevious = true; }
    }

    // Stats.Off and Typed hold a DispatcherTimer, a WPF type that does not exist here.
    [Fact]
    public void StatsCountOnlyKnownActionsWhenAllowed()
    {
        // SendStats is off here, so Act records nothing.
        Stats.Act("open", "w");
        Assert.Equal(0, Stats.Count("open", "w"));
        Settings.Current.SendStats = true;
        try
        {
            // 25 opens are counted, the unknown "hack" is ignored, and the install with an empty
            // slug is not checked.
            for (int i = 0; i < 25; i++) Stats.Act("open", "w");
            Stats.Act("hack", "w");
            Stats.Act("install", "");
            Assert.Equal(25, Stats.Count("open", "w"));
            Assert.Equal(0, Stats.Count("hack", "w"));
            // The body reports 20 for the 25 counted opens.
            var body = JsonDocument.Parse(Stats.PendingBody([(10L, "Game")])).RootElement;
            Assert.Equal("1.0.12", body.GetProperty("v").GetString());
            Assert.Equal("""[[10,"Game"]]""", body.GetProperty("games").GetRawText());
            Assert.Equal("""[["open","w",20]]""", body.GetProperty("actions").GetRawText());
            // Without a games list the body has no games property at all.
            Assert.False(JsonDocument.Parse(Stats.PendingBody(null)).RootElement.TryGetProperty("games", out _));
        }
        finally { Settings.Current.SendStats = false; }
    }
}
