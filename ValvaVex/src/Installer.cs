/*
 * Drives one build of a mod through download, hash check, unpacking and its bundled setup program,
 * with one job per mod slug held in the shared Jobs table. Start registers a job and fires Run
 * without awaiting it. Run skips the download when the version folder already carries a valid
 * ready stamp, then finds the setup executable and passes it to RunSetup. RunSetup waits for that
 * process, detects the install again, records or clears the registry mark and prunes old builds.
 * Each version lives in Downloads/slug/version: archive.zip while downloading, a files folder
 * after unpacking, and a ready file holding the hash. Failures become the job's Error and
 * ErrorKind rather than thrown exceptions.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ValvaVex;

public static class Installer
{
    /// <summary>
    /// Keyed by slug. Entries are removed on cancel, on removal, or when an update leaves nothing
    /// detected; they stay after success or failure so the final state can still be shown.
    /// </summary>
    public static readonly Dictionary<string, Job> Jobs = new();

    /// <summary>
    /// These Win32 calls are used only by ShowSetup to raise the setup window.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);

    private static string WorkDir(WorkInfo w) => Path.Combine(Paths.Downloads, w.Slug);
    private static string VersionDir(WorkInfo w, string v) => Path.Combine(WorkDir(w), v);
    /// <summary>
    /// A folder counts as ready only when its ready stamp exists, no file matching the setup-name
    /// pattern sits directly in its files folder, and the stamp's trimmed text matches expectedSha
    /// ignoring case. The hash comparison is skipped when allowAnySha is set or expectedSha is
    /// empty, so kept older builds still pass. Any IO error reads as not ready, which makes Run
    /// download again.
    /// </summary>
    internal static bool IsReadyValid(string dir, string expectedSha, bool allowAnySha = false)
    {
        var mark = Path.Combine(dir, "ready");
        if (!File.Exists(mark)) return false;

        var setupDir = Path.Combine(dir, "files");
        try
        {
            if (Directory.Exists(setupDir) && Directory.GetFiles(setupDir, "ValvaVex_Setup_*.exe", SearchOption.TopDirectoryOnly).Length != 0) return false;
            return allowAnySha || string.IsNullOrEmpty(expectedSha)
                || string.Equals(File.ReadAllText(mark).Trim(), expectedSha, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    /// <summary>
    /// Lists the names of stamped version folders, ignoring their hash, ordered newest first by
    /// Detect.Compare; the list is empty when the mod has no download folder yet.
    /// </summary>
    public static List<string> Kept(WorkInfo w)
    {
        var d = WorkDir(w);
        if (!Directory.Exists(d)) return new();
        return Directory.GetDirectories(d).Select(Path.GetFileName!)
            .Where(v => IsReadyValid(Path.Combine(d, v!), null, allowAnySha: true))
            .OrderByDescending(v => v, Comparer<string>.Create(Detect.Compare)).ToList()!;
    }

    /// The kept build older than the installed one — the target of a step back.
    public static string? Previous(WorkState s)
    {
        // When Model.Fake is set, the answer comes only from its "prev:" entry for the slug and
        // the disk is never read.
        if (Model.Fake != null) return Model.Fake.TryGetValue("prev:" + s.Work.Slug, out var f) ? f : null;
        // There is no step-back target without the KeepPrevious setting or a known installed
        // version.
        if (!Settings.Current.KeepPrevious || s.Installed == null || s.Installed.Version.Length == 0) return null;
        // Kept is sorted newest first, so the first build ranking below the installed one is the
        // nearest older one; with 3.0, 2.1 and 2.0 kept and 3.0 installed, this gives 2.1.
        return Kept(s.Work).FirstOrDefault(v => Detect.Compare(v, s.Installed.Version) < 0);
    }

    public static Job Start(WorkState s, string? version = null, bool removing = false)
    {
        // A job still in progress for the same slug is returned as is, so repeated clicks never
        // start a second download; a finished or failed job is replaced.
        if (Jobs.TryGetValue(s.Work.Slug, out var old) && old.Busy) return old;
        // Update is true whenever something is installed. Back marks an explicitly chosen version:
        // that relaxes the hash check in Run and stops a newer detected version from counting as
        // success.
        var j = new Job { State = s, Version = version ?? s.Work.Version, Update = s.Installed != null, Back = version != null, Removing = removing };
        Jobs[s.Work.Slug] = j;
        // Run is not awaited; progress and outcome reach the UI only through the job's fields and
        // Tell.
        _ = Run(j);
        return j;
    }
    public static void Forget(WorkInfo w) => Jobs.Remove(w.Slug);

    private static async Task Run(Job j)
    {
        // The folder follows the job's version, which on a step back differs from the catalogue
        // version.
        var w = j.State.Work; var dir = VersionDir(w, j.Version);
        try
        {
            // Clearing the previous error first lets Retry reuse the same job object.
            j.Error = ""; j.ErrorKind = "";
            // On a step back any stamped hash passes, because w.Sha256 describes only the
            // catalogue's current build.
            if (!IsReadyValid(dir, w.Sha256, j.Back))
            {
                // Only the current catalogue version can be fetched, since w.Download and w.Sha256
                // describe it; an older build must already be kept.
                if (j.Version != w.Version) throw new InvalidOperationException("Прошлой версии больше нет на этом компьютере.");
                // ready deleted FIRST — if we die mid-way, no stale "valid" stamp survives
                var staleReady = Path.Combine(dir, "ready");
                if (File.Exists(staleReady)) File.Delete(staleReady);
                j.Step = Step.Download; j.Tell();
                var zip = await Download(j, w, dir);
                j.Step = Step.Verify; j.Tell();
                await Task.Run(() => Unpack(zip, dir));
                File.Delete(zip);
                // The stamp is written last, carrying the hash it was checked against, so a folder
                // is marked ready only after download, check and unpack have all finished.
                File.WriteAllText(staleReady, w.Sha256);
            }
            else { j.Step = Step.Verify; j.Done = j.Total = w.Size; j.Tell(); }

            // A cancel requested while unpacking is caught here, before the setup starts.
            j.Cancel.Token.ThrowIfCancellationRequested();
            var setup = FindSetup(dir);
            if (setup == null) throw new InvalidOperationException("В архиве нет установщика.");

            j.Step = Step.Installer; j.Tell();
            await RunSetup(j, setup);
        }
        catch (OperationCanceledException)
        {
            // A cancel drops the job entirely instead of leaving an error, so the mod shows no job
            // at all.
            Jobs.Remove(w.Slug);
            j.Tell();
        }
        catch (IOException) when (j.Cancel.IsCancellationRequested)
        {
            // killed mid-stream — same as cancelling, not a failure
            Jobs.Remove(w.Slug);
            j.Tell();
        }
        catch (InvalidDataException)
        {
            // Download throws this after deleting the archive, so a retry fetches a fresh copy.
            j.Error = "Файл не совпал с сайтом. Скачаем заново."; j.ErrorKind = "sum";
            Stats.Act("fail_sum", w.Slug); j.Tell();
        }
        catch (HttpRequestException)
        {
            j.Error = "Загрузка прервалась. Проверьте связь и нажмите «Повторить»."; j.ErrorKind = "net";
            Stats.Act("fail_net", w.Slug); j.Tell();
        }
        catch (IOException) when (j.Step == Step.Download)
        {
            // Only IO failures during the download step count as network failures; an IO error
            // while unpacking or later falls through to the general handler.
            j.Error = "Загрузка прервалась. Проверьте связь и нажмите «Повторить»."; j.ErrorKind = "net";
            Stats.Act("fail_net", w.Slug); j.Tell();
        }
        catch (Exception ex)
        {
            // Any other failure shows the exception's own message.
            j.Error = ex.Message; j.ErrorKind = "other"; j.Tell();
        }
    }

    /// <summary>
    /// A new token source is needed because the old one may already be cancelled; the same job,
    /// with its flags, runs again.
    /// </summary>
    public static void Retry(Job j) { j.Cancel = new(); _ = Run(j); }

    // ---------- self-test ----------

    /// Download and unpack the current build only — never opens the setup.
    public static async Task<string> Prepare(WorkState s)
    {
        // This job is never put in Jobs, so nothing shows it; it only carries progress and a
        // cancel token into Download.
        var job = new Job { State = s, Version = s.Work.Version };
        var dir = VersionDir(s.Work, job.Version);
        // The whole version folder is wiped, so the build is always fetched again even when a
        // valid copy exists.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var zip = await Download(job, s.Work, dir);
        Unpack(zip, dir);
        File.Delete(zip);
        File.WriteAllText(Path.Combine(dir, "ready"), s.Work.Sha256);
        return FindSetup(dir)! + " · " + job.Done + " Б · сумма совпала";
    }

    // ---------- download ----------

    private static async Task<string> Download(Job j, WorkInfo w, string dir)
    {
        // Resetting lets a retry's progress start from zero.
        j.Done = 0; j.Speed = 0;
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "archive.zip");
        // A leftover archive from an interrupted run is removed first, because FileMode.CreateNew
        // below fails when the file exists.
        if (File.Exists(file)) File.Delete(file);
        // ResponseHeadersRead lets the body be streamed in chunks instead of buffered whole, so
        // progress can be reported as it arrives.
        using var r = await Site.Http.GetAsync(w.Download, HttpCompletionOption.ResponseHeadersRead, j.Cancel.Token).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
        // The server's Content-Length wins; the catalogue size is used only when the header is
        // absent.
        j.Total = r.Content.Headers.ContentLength ?? w.Size;
        await using var src = await r.Content.ReadAsStreamAsync(j.Cancel.Token).ConfigureAwait(false);
        await using var dst = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        // Hashing each chunk as it is written avoids reading the file back afterwards.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[81920];
        var sw = Stopwatch.StartNew(); long lastTell = 0, lastBytes = 0; double lastAt = 0;
        int n;
        while ((n = await src.ReadAsync(buf, j.Cancel.Token).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), j.Cancel.Token).ConfigureAwait(false);
            hash.AppendData(buf, 0, n);
            j.Done += n;
            var t = sw.Elapsed.TotalSeconds;
            // Speed is bytes per second over windows of at least half a second; 3,000,000 bytes in
            // 0.6 s gives 5,000,000 B/s.
            if (t - lastAt >= .5) { j.Speed = (j.Done - lastBytes) / (t - lastAt); lastBytes = j.Done; lastAt = t; }
            // UI updates are limited to about one per 120 ms, however many chunks arrive.
            if (sw.ElapsedMilliseconds - lastTell > 120) { lastTell = sw.ElapsedMilliseconds; j.Tell(); }
        }
        var got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        j.Step = Step.Verify; j.Tell();
        if (!string.Equals(got, w.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The site's announced sum and the archive disagree. Never accepted.
            dst.Close(); File.Delete(file);
            j.Done = 0;
            // The computed hash travels as the message; Run maps this exception type to the "sum"
            // error kind.
            throw new InvalidDataException(got);
        }
        return file;
    }

    // ---------- unpack & find setup ----------

    private static void Unpack(string zip, string dir)
    {
        var files = Path.Combine(dir, "files");
        if (Directory.Exists(files))
            // An antivirus may briefly hold the old files — retry the delete a few times.
            for (int tries = 0; tries < 15; tries++)
            {
                // Up to 15 attempts, 150 ms apart, which is about 2.1 s of waiting; the filter
                // lets the last attempt's exception reach the caller.
                try { Directory.Delete(files, true); break; }
                catch (Exception ex) when (tries < 14 && (ex is IOException || ex is UnauthorizedAccessException))
                { Thread.Sleep(150); }
            }
        // Extraction without overwrite fails on existing files, which is why the old files folder
        // is cleared first.
        ZipFile.ExtractToDirectory(zip, files);
    }

    private static string? FindSetup(string dir)
    {
        var files = Path.Combine(dir, "files");
        if (!Directory.Exists(files)) return null;
        var exes = Directory.GetFiles(files, "*.exe", SearchOption.TopDirectoryOnly);
        // One exe is taken as is. With several, the first whose name contains "setup" in any case
        // wins, otherwise the first listed; readme.exe and Game_Setup.exe give Game_Setup.exe.
        var found = exes.Length == 1 ? exes[0]
            : exes.Length > 1 ? exes.FirstOrDefault(f => Path.GetFileName(f).Contains("setup", StringComparison.OrdinalIgnoreCase)) ?? exes[0]
            : null;
        if (found != null) return found;
        // An archive may wrap everything in a single top folder.
        var dirs = Directory.GetDirectories(files);
        // Only a single wrapping folder is searched, one level deep, and its first exe is taken
        // without the name preference.
        if (dirs.Length == 1)
        {
            var inner = Directory.GetFiles(dirs[0], "*.exe", SearchOption.TopDirectoryOnly);
            if (inner.Length >= 1) return inner[0];
        }
        return null;
    }

    // ---------- run the installer ----------

    private static async Task RunSetup(Job j, string setup)
    {
        var s = j.State;
        // Process.Start may return null with shell execution; the wait is then skipped and
        // detection runs at once. Removal passes the uninstall flag, and the setup decides what it
        // means.
        using var p = Process.Start(new ProcessStartInfo(setup)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(setup),
            Arguments = j.Removing ? "/uninstall" : "",
        });
        // Stored so ShowSetup can raise its window while the job waits.
        j.Setup = p;
        j.Tell();
        if (p != null) await p.WaitForExitAsync();
        j.Setup = null;

        // Whatever the setup did, the next Detect result decides what the card says.
        App.Shell.M.Found.TryGetValue(s.Work.Game, out var fg);
        // now is null when the game folder is unknown or Detect finds no install.
        var now = fg == null ? null : await Task.Run(() => Detect.Of(s.Work, fg));
        // A detected install is recorded with the version just run, so later detections report it.
        if (now != null && fg != null && !j.Removing) Mark(s.Work, j.Version, fg.Folder);
        // When nothing is detected afterwards, any such record is cleared.
        if (now == null && fg != null) Unmark(s.Work);

        // Read again AFTER the bookkeeping — Mark writes this key, and the UI state
        // must not keep the pre-install copy.
        var installed = fg == null ? null : await Task.Run(() => Detect.Of(s.Work, fg));
        App.Redetect(s.Work, installed);

        // Success is judged on the detection after that record: the mod is installed with no
        // version, with exactly the requested version or, except on a step back, with a newer one.
        // Requesting 2.0 and detecting 2.1 counts as success.
        var ok = installed != null && (installed.Version.Length == 0 || installed.Version == j.Version
            || (!j.Back && Detect.Compare(installed.Version, j.Version) > 0));

        // A removal, or an update that leaves nothing detected, ends by dropping the job; the
        // uninstall stat is recorded only when the game folder was known and the mod is gone.
        if (j.Removing || (now == null && j.Update))
        {
            if (now == null && fg != null) Stats.Act("uninstall", s.Work.Slug);
            Jobs.Remove(s.Work.Slug);
        }
        else if (ok)
        {
            // Step-backs record no install or update stat.
            if (!j.Back) Stats.Act(j.Update ? "update" : "install", s.Work.Slug);
            j.Step = Step.Done; j.Done = j.Total;
            // Pruning runs only after success, keeping this version and possibly one older build.
            await Task.Run(() => Prune(s.Work, j.Version));
        }
        else
        {
            j.Error = "Установка не завершена. Откройте установщик снова или отмените.";
            j.ErrorKind = "installer"; Stats.Act("fail_setup", s.Work.Slug);
        }
        j.Tell();
    }

    /// The version just run is recorded here; Detect reports it.
    private static void Mark(WorkInfo w, string version, string gameDir)
    {
        try
        {
            // Registry errors are swallowed, so a failed mark only means detection keeps reporting
            // no version.
            using var k = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey("Software\\ValvaVex\\Works\\" + w.Slug)!;
            k.SetValue("Version", version);
            k.SetValue("GameDir", gameDir);
        }
        catch { }
    }
    private static void Unmark(WorkInfo w)
    {
        // Passing false makes clearing an absent mark a no-op.
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\ValvaVex\\Works\\" + w.Slug, false); }
        catch { }
    }

    private static void Prune(WorkInfo w, string current)
    {
        try
        {
            // Keep the current build and, when asked for, one older build for a step back.
            var kept = Kept(w);
            // This is the same nearest-older pick as Previous, but measured against the version
            // just installed.
            var older = Settings.Current.KeepPrevious
                ? kept.FirstOrDefault(v => Detect.Compare(v, current) < 0) : null;
            foreach (var v in kept.Where(v => v != current && v != older)) Directory.Delete(VersionDir(w, v), true);
            // The second pass removes folders with no ready stamp, such as interrupted downloads.
            foreach (var d in Directory.GetDirectories(WorkDir(w)))
                if (!File.Exists(Path.Combine(d, "ready"))) Directory.Delete(d, true);
        }
        catch { }
    }

    // ---------- public ops ----------

    /// Bring the installer window over the desktop — it waits for a button and the
    /// user may have walked away. Only ever tries its own process.
    public static void ShowSetup(Job j)
    {
        try
        {
            // MainWindowHandle is current only after Refresh and stays zero while the setup has no
            // main window; nothing happens then.
            if (j.Setup == null) return;
            j.Setup.Refresh();
            var h = j.Setup.MainWindowHandle;
            if (h == nint.Zero) return;
            if (IsIconic(h)) ShowWindow(h, 9);       // SW_RESTORE
            SetForegroundWindow(h);
        }
        catch { }
    }

    public static void CancelJob(Job j)
    {
        // This stops the download or the steps before the setup, but the wait in RunSetup takes no
        // token, so a setup that is already running keeps going.
        j.Cancel.Cancel();
    }

    public static void Remove(WorkState s)
    {
        // Removal uses the installed build's own setup when that build is still kept.
        var back = s.Installed != null && Kept(s.Work).Contains(s.Installed.Version) ? s.Installed.Version : null;
        Start(s, back, removing: true);
    }

    public static long DownloadsSize()
    {
        // This counts every file under the downloads folder, partial archives included, and gives
        // 0 if the folder is missing or enumeration fails.
        try { return new DirectoryInfo(Paths.Downloads).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    /// Deletes kept downloads, leaving only the build for a step back.
    public static void Clean(Model m)
    {
        foreach (var w in m.Catalog.Works)
        {
            var kept = Kept(w); if (kept.Count == 0) continue;
            m.States.TryGetValue(w.Slug, out var s);
            var installed = s?.Installed?.Version ?? "";
            // With nothing installed, the comparison is made against an empty string, and which
            // builds rank below it is up to Detect.Compare.
            var older = Settings.Current.KeepPrevious
                ? kept.FirstOrDefault(v => Detect.Compare(v, installed) < 0) : null;
            // Everything else is deleted, including the installed build's own folder; each failure
            // is skipped, so one locked folder does not stop the rest.
            foreach (var v in kept.Where(v => v != older)) try { Directory.Delete(VersionDir(w, v), true); } catch { }
        }
    }

}
