/*
 * Two folder-picking actions built on the Windows Forms folder dialog; cancelling either one
 * changes nothing. Add stores the folder for the first catalog game with any of its known files
 * there, then refreshes the app, or reports a status message when no game matches. ChooseDownloads
 * saves the downloads folder and re-renders.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ValvaVex;

public static class Folders
{
    public static void Add(Shell s)
    {
        string dir = Pick("Папка игры");
        if (dir == null || s.M?.Catalog == null) return;
        // Games are checked in catalog order and only the first match is saved. Entries are keyed
        // by slug, so a new pick replaces the earlier folder.
        foreach (var g in s.M.Catalog.Games)
            if (g.Files.Any(f => File.Exists(Path.Combine(dir, f))))
            {
                Settings.Current.ManualGames[g.Slug] = dir;
                Settings.Current.Save();
                App.Refresh();
                return;
            }
        s.SetStatus("В этой папке нет игр, для которых есть работы на valvavex.ru");
    }
    public static void ChooseDownloads(Shell s)
    {
        string dir = Pick("Папка загрузок");
        if (dir == null) return;
        Settings.Current.DownloadsDir = dir;
        Settings.Current.Save();
        s.Render();
    }
    static string Pick(string title)
    {
        using var d = new FolderBrowserDialog { Description = title, UseDescriptionForTitle = true, ShowNewFolderButton = false };
        return d.ShowDialog() == DialogResult.OK ? d.SelectedPath : null;
    }
}
