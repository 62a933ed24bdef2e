using ValvaVex;
using Xunit;

namespace ValvaVex.Tests;

/// The app's decisions that run without its window: what a pipe line or a link asks for, and which
/// works get a new-version toast.
public class AppTests
{
    [Theory]
    [InlineData("quit", "quit", "", "show")]
    [InlineData("show", "show", "", "show")]
    [InlineData("valvavex://open/skyrim-fix", "open", "skyrim-fix", "valvavex://open/skyrim-fix")]
    [InlineData(" VALVAVEX://Install/skyrim-fix/\r", "install", "skyrim-fix", "VALVAVEX://Install/skyrim-fix/")]
    [InlineData("valvavex://delete/skyrim-fix", "", "", "show")]
    [InlineData("valvavex://open/", "", "", "show")]
    [InlineData("valvavex://open/a/b", "", "", "show")]
    [InlineData("https://product-site.example/open/a", "", "", "show")]
    [InlineData("--tray", "", "", "show")]
    [InlineData("", "", "", "show")]
    public void PipeLinesAndLinksAreRead(string line, string kind, string slug, string handed)
    {
        Assert.Equal((kind, slug), App.Read(line));
        // a second start hands over its link, anything else becomes "show"
        Assert.Equal(handed, App.HandOver(line));
    }

    [Fact]
    public void EachNewVersionOfAnInstalledWorkIsToldOnce()
    {
        var st = Settings.Current;
        var notify = st.NotifyVersions;
        var told = new Dictionary<string, string>(st.Told);
        var shown = new List<(string Title, string Text, string Launch)>();
        var game = new GameInfo { Slug = "g", Title = "Игра" };
        var upd = new WorkInfo { Slug = "w-upd", Title = "Фикс", Game = "g", Version = "1.1" };
        var c = new Catalog
        {
            Games = { game },
            Works =
            {
                upd,
                new WorkInfo { Slug = "w-same", Title = "Перевод", Game = "g", Version = "2.0" },
                new WorkInfo { Slug = "w-none", Title = "Трейнер", Game = "g", Version = "3.0" },
            },
        };
        try
        {
            Model.Fake = new() { ["games"] = "g", ["w-upd"] = "1.0", ["w-same"] = "2.0" };
            Toasts.TestSink = (title, text, launch) => shown.Add((title, text, launch));
            st.NotifyVersions = true;
            st.Told.Clear();

            Assert.Equal(1, App.Announce(Model.Build(c, DateTime.Now, true)));
            var (t, x, l) = Assert.Single(shown);
            Assert.Contains("Фикс", t);
            Assert.Contains("1.1", t);
            Assert.Contains("Игра", x);
            Assert.Equal("valvavex://open/w-upd", l);
            Assert.Equal("1.1", st.Told["v:w-upd"]);

            // the same version is not told again, on the next refresh either
            Assert.Equal(0, App.Announce(Model.Build(c, DateTime.Now, true)));
            // a newer one is
            upd.Version = "1.2";
            Assert.Equal(1, App.Announce(Model.Build(c, DateTime.Now, true)));
            Assert.Equal("1.2", st.Told["v:w-upd"]);

            // with announcements switched off nothing is shown or marked
            upd.Version = "1.3";
            st.NotifyVersions = false;
            Assert.Equal(0, App.Announce(Model.Build(c, DateTime.Now, true)));
            Assert.Equal(2, shown.Count);
            Assert.Equal("1.2", st.Told["v:w-upd"]);
        }
        finally
        {
            Model.Fake = null;
            Toasts.TestSink = null;
            st.NotifyVersions = notify;
            st.Told = told;
            st.Save();
        }
    }

    [Fact]
    public void OnlyAJobInProgressHidesTheInstallButton()
    {
        var w = new WorkInfo { Slug = "w-job", Game = "g", Version = "1.0" };
        var s = new WorkState { Work = w };
        var m = new Model { Found = { ["g"] = new FoundGame() } };
        try
        {
            Installer.Jobs[w.Slug] = new Job { State = s, Step = Step.Verify };
            Assert.False(App.Installable(m, s));
            // a failed job stays on the page with its card, and the work can be started again
            Installer.Jobs[w.Slug].Error = "В архиве нет установщика.";
            Assert.True(App.Installable(m, s));
        }
        finally { Installer.Forget(w); }
    }
}
