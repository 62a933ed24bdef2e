/*
 * Installs a work by downloading its catalog archive, checking its SHA-256 while streaming,
 * unpacking it under Downloads/slug/version and launching the installer inside, with each attempt
 * tracked as a Job in a shared per-slug table. Start creates the job and runs Run in the
 * background. Run either reuses a folder that already has a "ready" marker or calls Download then
 * Unpack, then FindSetup and RunSetup. RunSetup detects the work again afterwards, records or
 * clears a registry entry and decides whether the job finished, failed or is dropped. Kept, Prune
 * and Clean decide which finished version folders stay on disk.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace ValvaVex;

/// <summary>Download → check → unpack → run the real installer. One job per
/// work.</summary>
public static class Installer
{
    /// <summary>
    /// Live jobs keyed by work slug, so each work has at most one entry; Start, Run, RunSetup and
    /// Forget add and remove entries.
    /// </summary>
    public static readonly Dictionary<string, Job> Jobs = new();

    static string WorkDir(WorkInfo w) => Path.Combine(Paths.Downloads, w.Slug);
    /// <summary>
    /// The layout is Downloads/slug/version. Each version folder holds archive.zip while
    /// downloading, the unpacked "files" folder and a "ready" marker that is written last.
    /// </summary>
    static string VersionDir(WorkInfo w, string v) => Path.Combine(WorkDir(w), v);

    public static List<string> Kept(WorkInfo w)
    {
        var d = WorkDir(w);
        if (!Directory.Exists(d)) return new List<string>();
        // Only versions whose folder has the ready marker are listed, so half-finished downloads
        // are never offered. The list is sorted newest first by Detect.Compare, which Previous,
        // Prune and Clean rely on when they take the first older entry.
        return Directory.GetDirectories(d).Select(Path.GetFileName).Where(v => File.Exists(Path.Combine(d, v!, "ready")))
            .OrderByDescending(v => v, Comparer<string?>.Create((a, b) => Detect.Compare(a!, b!))).ToList()!;
    }

    public static string? Previous(WorkState s)
    {
        // When Model.Fake is set, the answer comes from its "prev:slug" entry instead of from
        // disk.
        if (Model.Fake is not null) return Model.Fake.TryGetValue("prev:" + s.Work.Slug, out var v) ? v : null;
        if (!Settings.Current.KeepPrevious || s.Installed is null || s.Installed.Version.Length == 0) return null;
        // Because Kept is newest first, this picks the newest kept version older than the
        // installed one; for example, kept 3, 2, 1 in Compare order with 3 installed yields 2.
        return Kept(s.Work).FirstOrDefault(v => Detect.Compare(v, s.Installed.Version) < 0);
    }

    public static Job Start(WorkState s, string? version = null, bool removing = false)
    {
        // A busy job for the same work is returned as it is, so repeated requests never start a
        // second download or installer.
        if (Jobs.TryGetValue(s.Work.Slug, out var live) && live.Busy) return live;
        // Update records that something was installed before; Back marks an explicitly requested
        // version, used for rollbacks and by Remove.
        var j = new Job { State = s, Version = version ?? s.Work.Version, Update = s.Installed is not null, Back = version is not null, Removing = removing };
        Jobs[s.Work.Slug] = j;
        // Run is not awaited, so it reports progress and failures only through the job's fields
        // and Tell.
        _ = Run(j);
        return j;
    }

    public static void Forget(WorkInfo w) => Jobs.Remove(w.Slug);

    static async Task Run(Job j)
    {
        var w = j.State.Work;
        var dir = VersionDir(w, j.Version);
        // Cancellation removes the job from Jobs, and an IOException seen after a cancel counts as
        // cancellation too. A hash mismatch, an HTTP failure or an IOException during the Download
        // step become the "sum" and "net" error kinds. Anything else keeps its own message as
        // "other", and the job stays in Jobs for Retry.
        try
        {
            // Clears the previous attempt's error, since Retry reruns the same job.
            j.Error = ""; j.ErrorKind = "";
            // The ready marker, which holds the archive's SHA-256, is written only after a
            // verified download and a full unpack, so its presence means the files folder can be
            // reused without downloading.
            if (!File.Exists(Path.Combine(dir, "ready")))
            {
                // Only the catalog's current version has a download URL, so an older version can
                // only come from a kept folder.
                if (j.Version != w.Version) throw new InvalidOperationException("Прошлой версии больше нет на этом компьютере.");
                j.Step = Step.Download; j.Tell();
                var zip = await Download(j, w, dir);
                j.Step = Step.Verify; j.Tell();
                await Task.Run(() => Unpack(zip, dir));
                File.Delete(zip);
                File.WriteAllText(Path.Combine(dir, "ready"), w.Sha256);
            }
            else { j.Step = Step.Verify; j.Done = j.Total = w.Size; j.Tell(); }
            // A cancel that arrives during unpacking is honored here, before the installer starts.
            j.Cancel.Token.ThrowIfCancellationRequested();
            var setup = FindSetup(dir) ?? throw new InvalidOperationException("В архиве нет установщика.");
            j.Step = Step.Installer; j.Tell();
            await RunSetup(j, setup);
        }
        catch (OperationCanceledException) { Jobs.Remove(w.Slug); j.Tell(); }
        catch (IOException) when (j.Cancel.IsCancellationRequested) { Jobs.Remove(w.Slug); j.Tell(); }
        catch (InvalidDataException) { j.Error = "Файл не совпал с сайтом. Скачаем заново."; j.ErrorKind = "sum"; j.Tell(); }
        catch (HttpRequestException) { j.Error = "Загрузка прервалась. Проверьте связь и нажмите «Повторить»."; j.ErrorKind = "net"; j.Tell(); }
        catch (IOException) when (j.Step == Step.Download) { j.Error = "Загрузка прервалась. Проверьте связь и нажмите «Повторить»."; j.ErrorKind = "net"; j.Tell(); }
        catch (Exception e) { j.Error = e.Message; j.ErrorKind = "other"; j.Tell(); }
    }

    public static void Retry(Job j)
    {
        // The old token source may already be cancelled, so a fresh one is needed; reusing the
        // same Job keeps its entry in Jobs and anyone holding it.
        j.Cancel = new();
        _ = Run(j);
    }

    public static async Task<string> Prepare(WorkState s)
    {
        // This throwaway job is never put in Jobs; it only carries the token and the byte count
        // for Download.
        var j = new Job { State = s, Version = s.Work.Version };
        var dir = VersionDir(s.Work, j.Version);
        // The whole version folder is deleted first, so any earlier ready marker is gone before
        // the fresh download.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var zip = await Download(j, s.Work, dir);
        Unpack(zip, dir);
        File.Delete(zip);
        File.WriteAllText(Path.Combine(dir, "ready"), s.Work.Sha256);
        // The text can claim a matching sum because Download throws on a mismatch before this line
        // is reached.
        return FindSetup(dir)! + " · " + j.Done + " Б · сумма совпала";
    }

    static async Task<string> Download(Job j, WorkInfo w, string dir)
    {
        j.Done = 0; j.Speed = 0;
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "archive.zip");
        // FileMode.CreateNew below fails if the file exists, so a leftover archive is removed
        // first.
        if (File.Exists(file)) File.Delete(file);
        // HttpCompletionOption defers the body download, so it is streamed instead of buffered.
        using var r = await Site.Http.GetAsync(w.Download, HttpCompletionOption.ResponseHeadersRead, j.Cancel.Token).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
        // Content-Length sets the progress total; without it, the catalog size is used.
        j.Total = r.Content.Headers.ContentLength ?? w.Size;
        using var src = await r.Content.ReadAsStreamAsync(j.Cancel.Token).ConfigureAwait(false);
        using var dst = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[81920];
        var clock = Stopwatch.StartNew();
        long lastTell = 0, lastBytes = 0; double lastAt = 0;
        int n;
        while ((n = await src.ReadAsync(buf, 0, buf.Length, j.Cancel.Token).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buf, 0, n, j.Cancel.Token).ConfigureAwait(false);
            // The hash receives the same bytes as the file, so verifying needs no second read.
            hash.AppendData(buf, 0, n);
            j.Done += n;
            var now = clock.Elapsed.TotalSeconds;
            // Speed is resampled at most every half second; for example, 1,000,000 bytes since the
            // last sample over 0.5 s gives 2,000,000 bytes per second.
            if (now - lastAt >= 0.5) { j.Speed = (j.Done - lastBytes) / (now - lastAt); lastBytes = j.Done; lastAt = now; }
            // Progress notifications are throttled to one per more than 120 ms of elapsed time.
            if (clock.ElapsedMilliseconds - lastTell > 120) { lastTell = clock.ElapsedMilliseconds; j.Tell(); }
        }
        var sum = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        j.Step = Step.Verify; j.Tell();
        // Case is ignored, so the catalog sum may be upper- or lowercase hex.
        if (!string.Equals(sum, w.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The stream was opened with FileShare.None and is still held by its using, so it must
            // be closed before the delete can succeed.
            dst.Close();
            File.Delete(file);
            j.Done = 0;
            // The computed sum travels as the message, and Run maps this exception to the "sum"
            // error kind.
            throw new InvalidDataException(sum);
        }
        return file;
    }

    static void Unpack(string zip, string dir)
    {
        var dst = Path.Combine(dir, "files");
        // ExtractToDirectory without overwrite fails on existing files, so a previous unpack is
        // removed first.
        if (Directory.Exists(dst)) Directory.Delete(dst, true);
        ZipFile.ExtractToDirectory(zip, dst);
    }

    static string? FindSetup(string dir)
    {
        var root = Path.Combine(dir, "files");
        if (!Directory.Exists(root)) return null;
        // A single top-level exe wins. With several, the first whose name contains "setup" in any
        // case is taken, or else the first listed. With none, the first exe inside the only
        // subfolder is used, if there is exactly one. Null makes Run fail with its no-installer
        // message.
        var exes = Directory.GetFiles(root, "*.exe", SearchOption.TopDirectoryOnly);
        if (exes.Length == 1) return exes[0];
        if (exes.Length > 1) return exes.FirstOrDefault(f => Path.GetFileName(f).IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0) ?? exes[0];
        var dirs = Directory.GetDirectories(root);
        if (dirs.Length == 1)
        {
            var inner = Directory.GetFiles(dirs[0], "*.exe", SearchOption.TopDirectoryOnly);
            if (inner.Length >= 1) return inner[0];
        }
        return null;
    }

    static async Task RunSetup(Job j, string setup)
    {
        var s = j.State;
        // A removal passes /uninstall to the same installer.
        var psi = new ProcessStartInfo(setup) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(setup), Arguments = j.Removing ? "/uninstall" : "" };
        using var p = Process.Start(psi);
        j.Setup = p; j.Tell();
        // Process.Start may return null, in which case there is nothing to wait for and detection
        // runs right away.
        if (p is not null) await p.WaitForExitAsync();
        j.Setup = null;
        // Detection needs the game found in the shell model; if the game is not found, neither
        // detection nor the registry is touched.
        App.Shell.M.Found.TryGetValue(s.Work.Game, out var gInCat);
        var now = gInCat is null ? null : await Task.Run(() => Detect.Of(s.Work, gInCat));
        // A detected mod is recorded with the version just run, so later reads report it.
        if (now is not null && gInCat is not null && !j.Removing) Mark(s.Work, j.Version, gInCat.Folder);
        // When nothing is detected afterwards, the registry record is cleared.
        if (now is null && gInCat is not null) Unmark(s.Work);
        // Detects again so the result reflects the version just recorded by Mark.
        var fg = gInCat is null ? null : await Task.Run(() => Detect.Of(s.Work, gInCat));
        App.Redetect(s.Work, fg);
        // Judged on the detection after Mark; a newer detected version also counts, unless this was a rollback.
        bool reached = fg is not null && (fg.Version.Length == 0 || fg.Version == j.Version ||
                                          (!j.Back && Detect.Compare(fg.Version, j.Version) > 0));
        // A removal, or an update after which nothing is detected, drops the job. A reached
        // version finishes and prunes old folders. Otherwise the job stays with the "installer"
        // error so the user can reopen the installer or cancel.
        if (j.Removing || (now is null && j.Update)) Jobs.Remove(s.Work.Slug);
        else if (reached)
        {
            j.Step = Step.Done; j.Done = j.Total;
            await Task.Run(() => Prune(s.Work, j.Version));
        }
        else
        {
            j.Error = "Установка не завершена. Откройте установщик снова или отмените.";
            j.ErrorKind = "installer";
        }
        j.Tell();
    }

    static void Mark(WorkInfo w, string version, string gameDir)
    {
        // Writes under HKCU Software\ValvaVex\Works\slug; registry failures are ignored, so the
        // job's outcome does not depend on them.
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\ValvaVex\\Works\\" + w.Slug);
            k!.SetValue("Version", version);
            k.SetValue("GameDir", gameDir);
        }
        catch { }
    }

    static void Unmark(WorkInfo w)
    {
        // The false argument makes a missing key no error.
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\ValvaVex\\Works\\" + w.Slug, false); }
        catch { }
    }

    static void Prune(WorkInfo w, string current)
    {
        // Any failure silently ends the pass, and the remaining folders are left for later.
        try
        {
            var kept = Kept(w);
            // Keeps the version just installed and, with KeepPrevious, the newest older one; all
            // other ready versions are deleted.
            var older = Settings.Current.KeepPrevious ? kept.FirstOrDefault(v => Detect.Compare(v, current) < 0) : null;
            foreach (var v in kept.Where(v => v != current && v != older)) Directory.Delete(VersionDir(w, v), true);
            // Folders without a ready marker are interrupted downloads or unpacks and are removed
            // here.
            foreach (var d in Directory.GetDirectories(WorkDir(w)).Where(d => !File.Exists(Path.Combine(d, "ready")))) Directory.Delete(d, true);
        }
        catch { }
    }

    public static void ShowSetup(Job j)
    {
        try
        {
            if (j.Setup is null) return;
            // Process caches its window handle, so Refresh is needed to see a window the installer
            // opened after an earlier read.
            j.Setup.Refresh();
            var h = j.Setup.MainWindowHandle;
            // A zero handle means there is no main window yet, so nothing is brought forward.
            if (h == IntPtr.Zero) return;
            // IsIconic limits the ShowWindow call to a minimized window.
            if (IsIconic(h)) ShowWindow(h, 9);
            SetForegroundWindow(h);
        }
        catch { }
    }

    /// <summary>
    /// Only signals the token; Run's catch blocks do the cleanup.
    /// </summary>
    public static void CancelJob(Job j) => j.Cancel.Cancel();

    public static void Remove(WorkState s)
    {
        // If the installed version is still kept on disk, its own installer is run for removal;
        // otherwise the current catalog version is used and downloaded if needed.
        var back = s.Installed is not null && Kept(s.Work).Contains(s.Installed.Version) ? s.Installed.Version : null;
        Start(s, back, removing: true);
    }

    public static long DownloadsSize()
    {
        // Counts every file under Downloads, including archives still downloading; any error
        // reports 0.
        try { return new DirectoryInfo(Paths.Downloads).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    /// <summary>Old archives in the download folder; only the version to roll
    /// back to is kept.</summary>
    public static void Clean(Model m)
    {
        foreach (var w in m.Catalog.Works)
        {
            var kept = Kept(w);
            if (kept.Count == 0) continue;
            m.States.TryGetValue(w.Slug, out var s);
            var installed = s?.Installed?.Version ?? "";
            // Unlike Prune, this does not spare the installed version; only the newest kept
            // version older than it survives, and with KeepPrevious off, none survive.
            var older = Settings.Current.KeepPrevious ? kept.FirstOrDefault(v => Detect.Compare(v, installed) < 0) : null;
            // Each folder is deleted in its own try, so one failure does not stop the rest.
            foreach (var v in kept.Where(v => v != older))
                try { Directory.Delete(VersionDir(w, v), true); } catch { }
        }
    }

    /// <summary>
    /// Win32 calls ShowSetup uses to bring the installer window forward.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindow(nint h, int cmd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsIconic(nint h);
}
