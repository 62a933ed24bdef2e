using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace ValvaVexSetup;

/// <summary>
/// Removes what the uninstaller owns, in two passes: the folder contents first, then traces kept
/// elsewhere; Verify then checks what remains.
/// </summary>
internal static class Removal
{
    /// <summary>
    /// Name of the one subkey under Software\ValvaVex that survives clearing while it still holds
    /// entries.
    /// </summary>
    public const string WorksKey = "Works";

    /// <summary>
    /// The program, its shortcuts and its copy - but only what is ours, while the
    /// rest of the folder still stands. Throws a Russian explanation when a
    /// locked file wins.
    /// </summary>
    public static void ProgramAndShortcuts(string dir)
    {
        // Shortcuts count as ours only when they point at this exact exe, so the path is fixed
        // before anything is deleted.
        string target = Install.ExeIn(dir);
        try
        {
            Shortcut.RemoveIfOurs(Places.StartLink, target);
            Shortcut.RemoveIfOurs(Places.DesktopLink, target);
            // The program's files go after the shortcuts, so a failure here leaves no link pointing
            // at a file that is gone.
            foreach (string file in Payload.FilesIn(dir)) Files.Delete(file);
            // When this exe lives there, the jobs below run the copy instead.
            if (!PathUtil.Same(Places.SelfExe, Install.CopyIn(dir)))
            {
                // Any of these files being busy ends the loop and reaches the catch below like the
                // exe itself.
                foreach (string copy in Install.CopyFilesIn(dir)) Files.Delete(copy);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A busy exe gets the in-use message; only an access error on a free file gets the
            // locked one, and other IO errors pass on unchanged.
            if (Files.Busy(target)) throw Texts.InUse(false, "Удалить ValvaVex");
            if (ex is UnauthorizedAccessException) throw Texts.Locked();
            throw;
        }
        // Runs only after every delete succeeded; a folder still holding other files stays.
        Files.DeleteDirIfEmpty(dir);
    }

    /// <summary>
    /// Everything recorded outside the folder: the autostart value, the
    /// protocol, jump-list and uninstall keys, this program's own key, saved
    /// works under a downloads folder chosen in settings.json and this
    /// program's data. Returns the last folder that could not be deleted.
    /// </summary>
    public static string? Traces()
    {
        // Cleared first, so its leftovers do not depend on the later steps succeeding.
        ClearAppKey();
        try
        {
            // Places.Key maps each path; the same mapping is used for every key here and in
            // Verify.
            using var run = Registry.CurrentUser.OpenSubKey(Places.Key(Places.RunKey), writable: true);
            run?.DeleteValue(Brand.Name, throwOnMissingValue: false);
        }
        catch
        {
            // A locked policy hive stays as it is, like the rest of these traces.
        }
        foreach (string key in new[]
                 {
                     Places.LinkKey,
                     Places.AumidKey,
                     Places.UninstallKey
                 })
        {
            // Recursive delete also takes the child keys a value delete could
            // not; a missing key is already what we want.
            try { Registry.CurrentUser.DeleteSubKeyTree(Places.Key(key), throwOnMissingSubKey: false); }
            catch { /* locked or already gone */ }
        }
        // Holds only the last failure; earlier ones are overwritten, so one folder is reported
        // even when several stay.
        string? keep = null;
        string? customRoot;
        foreach (string dir in CustomDownloads(out customRoot))
        {
            if (!Files.DeleteDir(dir)) keep = dir;
        }
        // The chosen root goes only when removing its work folders left it empty, so the player's
        // own files there keep it.
        if (customRoot is not null) Files.DeleteDirIfEmpty(customRoot);
        // The data folder is deleted last because CustomDownloads reads settings.json and the
        // catalog inside it.
        if (!Files.DeleteDir(Places.DataDir)) keep = Places.DataDir;
        return keep;
    }

    /// <summary>The per-work folders of every catalog work under a user-chosen
    /// DownloadsDir outside this program's data folder.</summary>
    private static List<string> CustomDownloads(out string? custom)
    {
        // Any read or parse failure below ends the search with the list built so far, never with
        // an exception.
        var dirs = new List<string>();
        custom = null;
        try
        {
            string settings = Path.Combine(Places.DataDir, "settings.json");
            if (!File.Exists(settings)) return dirs;
            using (var doc = JsonDocument.Parse(File.ReadAllText(settings)))
            {
                // A later matching property overwrites an earlier one, so with duplicates the last
                // DownloadsDir wins.
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (string.Equals(p.Name, "DownloadsDir", StringComparison.OrdinalIgnoreCase)
                        && p.Value.ValueKind == JsonValueKind.String)
                        custom = p.Value.GetString();
            }
            // A missing, blank or non-string value means the default location, which goes with the
            // data folder.
            if (string.IsNullOrWhiteSpace(custom)) { custom = null; return dirs; }
            // Made absolute so the prefix test below compares like with like.
            custom = Path.GetFullPath(custom);
            // A folder inside the data folder goes with the data folder itself; a sibling whose name
            // only begins the same does not.
            if ((custom + Path.DirectorySeparatorChar).StartsWith(Places.DataDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { custom = null; return dirs; }
            string catalog = Path.Combine(Places.DataDir, "cache", "catalog.json");
            if (!File.Exists(catalog)) return dirs;
            using var cat = JsonDocument.Parse(File.ReadAllText(catalog));
            foreach (var top in cat.RootElement.EnumerateObject())
            {
                // Property names are matched case-insensitively, like DownloadsDir above.
                if (!string.Equals(top.Name, "works", StringComparison.OrdinalIgnoreCase)
                    || top.Value.ValueKind != JsonValueKind.Array) continue;
                foreach (var work in top.Value.EnumerateArray())
                    foreach (var field in work.EnumerateObject())
                    {
                        if (!string.Equals(field.Name, "slug", StringComparison.OrdinalIgnoreCase)
                            || field.Value.ValueKind != JsonValueKind.String) continue;
                        string? slug = field.Value.GetString();
                        // A path piece only: an absolute or dotted slug never
                        // names one of this work's folders.
                        if (string.IsNullOrEmpty(slug) || slug.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                            || slug.Contains("..")) continue;
                        string dir = Path.Combine(custom, slug);
                        // Only existing folders are listed, so deleting them later never acts on
                        // an empty path.
                        if (Directory.Exists(dir)) dirs.Add(dir);
                    }
            }
        }
        catch
        {
            // Cache or settings unreadable: what was found so far is returned.
        }
        return dirs;
    }

    /// <summary>Checks that the removal took; otherwise the message tells the
    /// player what is still there.</summary>
    public static void Verify(string dir)
    {
        string target = Install.ExeIn(dir);
        if (File.Exists(target))
            throw new PlayerFacingException("Программа ValvaVex осталась на месте.",
                "Закройте ValvaVex, если он открыт, и нажмите «Удалить ValvaVex» ещё раз.");
        if (Shortcut.IsOurs(Places.StartLink, target) || Shortcut.IsOurs(Places.DesktopLink, target))
            throw new PlayerFacingException("Ярлык ValvaVex остался на месте.", "Его можно удалить вручную.");
        // The uninstall key counts whenever it exists; the app key counts only when it still has
        // values, since a kept Works subkey is expected.
        bool traces;
        using (var uninstall = Registry.CurrentUser.OpenSubKey(Places.Key(Places.UninstallKey)))
            traces = uninstall is not null;
        using (var app = Registry.CurrentUser.OpenSubKey(Places.Key(Places.AppKey)))
            traces |= app is not null && app.ValueCount > 0;
        if (traces)
            throw new PlayerFacingException("Windows не дала убрать записи ValvaVex.",
                "Нажмите «Удалить ValvaVex» ещё раз.");
    }

    /// <remarks>
    /// All values and subkeys leave, except a Works subkey that still holds
    /// entries; the key itself goes only once it is empty. A key lacking write
    /// access is left as it is.
    /// </remarks>
    private static void ClearAppKey()
    {
        string keyPath = Places.Key(Places.AppKey);
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true))
            {
                if (key is null) return;
                // Deleted one by one because RegistryKey has no call that clears all values at
                // once.
                foreach (string value in key.GetValueNames()) key.DeleteValue(value, throwOnMissingValue: false);
                foreach (string sub in key.GetSubKeyNames())
                {
                    if (!string.Equals(sub, WorksKey, StringComparison.OrdinalIgnoreCase))
                    {
                        key.DeleteSubKeyTree(sub, throwOnMissingSubKey: false);
                        continue;
                    }
                    // Works goes only when it is empty.
                    bool unused;
                    using (var works = key.OpenSubKey(sub))
                        unused = works is null || (works.ValueCount == 0 && works.SubKeyCount == 0);
                    if (unused)
                        key.DeleteSubKey(sub, throwOnMissingSubKey: false);
                }
            }
            // Only when nothing is left, so anything plain written somewhere
            // else under Software\ValvaVex is not taken along.
            using var parent = Registry.CurrentUser.OpenSubKey(keyPath);
            // Reopened read-only after the writable handle is closed, so the counts reflect the
            // deletes above.
            bool empty = parent is not null && parent.ValueCount == 0 && parent.SubKeyCount == 0;
            if (empty) Registry.CurrentUser.DeleteSubKey(keyPath, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Nothing readable under HKCU, or the key is policy-locked.
        }
    }
}
