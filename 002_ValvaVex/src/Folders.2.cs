using System.IO;
using System.Windows.Forms;

namespace ValvaVex;

/// <summary>Выбор папок: папка игры вручную и куда качать архивы.</summary>
public static class Folders
{
    // Папка игры: ищем в каталоге игру по её файлам и запоминаем путь
    public static void Add(Shell s)
    {
        var dir = Pick("Папка игры");
        // The dialog is shown even when there is no catalogue, but then nothing is saved.
        if (dir == null || s.M?.Catalog == null) return;
        foreach (var g in s.M.Catalog.Games)
            if (g.Files.Any(f => File.Exists(Path.Combine(dir, f))))
            {
                // A second folder picked for the same game replaces the saved path.
                Settings.Current.ManualGames[g.Slug] = dir;
                Settings.Current.Save(); App.Refresh(); return;
            }
        s.SetStatus("В этой папке нет игр, для которых есть работы на mods.example");
    }

    public static void ChooseDownloads(Shell s)
    {
        var dir = Pick("Папка загрузок");
        if (dir == null) return;
        Settings.Current.DownloadsDir = dir; Settings.Current.Save(); s.Render();
    }

    static string? Pick(string title)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = title,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        // Cancel or close returns null, and both callers then do nothing.
        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    }
}
