/*
 * Runs the app's catalogue loading and work installer against a local StandInSite that serves a
 * temporary copy of the sample site folder. SiteCopy finds stubs/Site/site by climbing up from the
 * test binaries and copies it, so each test can add or delete files without touching the source.
 * DemoFix points Settings.Current at the site and at a fresh downloads folder, then loads the
 * catalogue. Reset, called in each test's finally, restores those two settings.
 */
using System.Diagnostics;
using ValvaVex;
using ValvaVex.Stubs;

namespace ValvaVex.Tests;

/// <summary>The app against the stand-in site (stubs/Site), served from a temporary copy of its sample data.</summary>
public class StandInSiteTests
{
    static string SiteCopy()
    {
        // Starts at the test output folder and climbs parent folders until stubs/Site/site is
        // found.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "Site", "site"))) dir = Path.GetDirectoryName(dir)!;
        var copy = Directory.CreateTempSubdirectory("valvavex-site-").FullName;
        var from = Path.Combine(dir, "stubs", "Site", "site");
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Relative paths keep the sample's subfolders, such as works/demo-fix, in the copy.
            var to = Path.Combine(copy, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        return copy;
    }

    /// <summary>The site's catalogue with the downloads going to a folder of the test's own.</summary>
    static async Task<WorkInfo> DemoFix(StandInSite site)
    {
        Settings.Current.Site = site.Address;
        Settings.Current.DownloadsDir = Directory.CreateTempSubdirectory("valvavex-dl-").FullName;
        // Load returns the catalogue, the time it was fetched and whether the site answered;
        // online must be true for the checks that follow to mean anything.
        var (c, _, online) = await Site.Load();
        Assert.True(online);
        return c!.Works.Single(w => w.Slug == "demo-fix");
    }

    static void Reset()
    {
        // A new Settings supplies the default site address.
        Settings.Current.Site = new Settings().Site;
        Settings.Current.DownloadsDir = "";
    }

    static async Task<Job> Failed(WorkInfo w)
    {
        var j = Installer.Start(new WorkState { Work = w });
        // Polls every 20 ms until the job reports an error or 20 seconds pass, then calls Forget
        // for the work before returning the job.
        for (var sw = Stopwatch.StartNew(); j.Error.Length == 0 && sw.Elapsed.TotalSeconds < 20;) await Task.Delay(20);
        Installer.Forget(w);
        return j;
    }

    [Fact]
    public async Task TheCatalogueIsFetchedSavedAndReadBackOffline()
    {
        var site = new StandInSite(SiteCopy());
        try
        {
            var w = await DemoFix(site);
            Assert.Equal(site.Address + "/works/demo-fix.zip", w.Download);
            Assert.Equal(64, w.Sha256.Length);
            Assert.StartsWith(site.Address + "/shots/", w.Shots[0].Set[0].Url);
            Assert.Equal("Исправление установлено. Запускайте игру как обычно.", w.App.GetProperty("done").GetString());

            // With the site disposed, Load falls back to the saved catalogue, reports offline and
            // gives a recent fetch time.
            site.Dispose();
            var (c, fetched, online) = await Site.Load();
            Assert.False(online);
            Assert.Equal(w.Sha256, c!.Works.Single().Sha256);
            Assert.True(DateTime.Now - fetched < TimeSpan.FromMinutes(1));

            // Once the cache file is gone, an offline Load has no catalogue to return.
            File.Delete(Path.Combine(Paths.Root, "cache", "catalog.json"));
            Assert.Null((await Site.Load()).Catalog);
        }
        finally { site.Dispose(); Reset(); }
    }

    [Fact]
    public async Task PrepareDownloadsChecksUnpacksAndFindsTheSetup()
    {
        var copy = SiteCopy();
        // The test expects this exe, added to the work's sample folder, to turn up among the
        // unpacked files.
        File.WriteAllText(Path.Combine(copy, "works", "demo-fix", "WorkSetup.exe"), "setup");
        using var site = new StandInSite(copy);
        try
        {
            var w = await DemoFix(site);
            var told = await Installer.Prepare(new WorkState { Work = w });
            var version = Path.Combine(Paths.Downloads, "demo-fix", "1.0");
            // The message starts with the setup path, a middle dot and the published size followed
            // by a unit.
            Assert.StartsWith(Path.Combine(version, "files", "WorkSetup.exe") + " · " + w.Size + " Б", told);
            Assert.True(File.Exists(Path.Combine(version, "files", "payload", "DemoFix", "readme.txt")));
            // After unpacking, the archive itself is not kept, the ready check still passes
            // against the sum and 1.0 is the only kept version.
            Assert.False(File.Exists(Path.Combine(version, "archive.zip")));
            Assert.True(Installer.IsReadyValid(version, w.Sha256));
            Assert.Equal(new[] { "1.0" }, Installer.Kept(w));
        }
        finally { Reset(); }
    }

    [Fact]
    public async Task StartStopsAtAWrongSumAndAtAnArchiveWithNoSetup()
    {
        var copy = SiteCopy();
        // a WorkSetup published into the sample by hand must not count here
        foreach (var exe in Directory.GetFiles(Path.Combine(copy, "works", "demo-fix"), "*.exe")) File.Delete(exe);
        using var site = new StandInSite(copy);
        try
        {
            var w = await DemoFix(site);
            var sum = w.Sha256;
            // With a replaced sum the check fails: the job ends with kind sum, no version is kept
            // and the downloaded archive is removed.
            w.Sha256 = new string('0', 64);
            var j = await Failed(w);
            Assert.Equal(("sum", "Файл не совпал с сайтом. Скачаем заново."), (j.ErrorKind, j.Error));
            Assert.Empty(Installer.Kept(w));
            Assert.False(File.Exists(Path.Combine(Paths.Downloads, "demo-fix", "1.0", "archive.zip")));

            // With the real sum restored the archive passes, but deleting the exes above leaves it
            // with no setup.
            w.Sha256 = sum;
            j = await Failed(w);
            Assert.Equal(("other", "В архиве нет установщика."), (j.ErrorKind, j.Error));
        }
        finally { Reset(); }
    }
}
