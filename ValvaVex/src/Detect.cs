/*
 * Tells whether a work is in a game folder, and which version: a work is there when every file it
 * names is; its version is the one Installer.Mark recorded for that game folder, or empty. Also the
 * order of versions used everywhere in the app.
 */
using System.IO;
using Microsoft.Win32;

namespace ValvaVex;

/// <summary>A work found in the game folder.</summary>
public sealed class Installed
{
    /// <summary>Empty when the work reports none.</summary>
    public string Version { get; set; } = "";
}

public static class Detect
{
    /// <summary>
    /// Version order by dot-separated parts: numbers as numbers ("1.10" after "1.9"), other parts as
    /// text; a missing part counts as 0, and an empty version is the lowest.
    /// </summary>
    public static int Compare(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return (string.IsNullOrEmpty(a) ? 0 : 1) - (string.IsNullOrEmpty(b) ? 0 : 1);
        var pa = a.Split('.');
        var pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : "0";
            var y = i < pb.Length ? pb[i] : "0";
            int c = long.TryParse(x, out var nx) && long.TryParse(y, out var ny)
                ? nx.CompareTo(ny)
                : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return Math.Sign(c);
        }
        return 0;
    }

    /// <summary>null when the work names no files or one of them is missing from the game folder.</summary>
    public static Installed? Of(WorkInfo w, FoundGame g)
    {
        if (w.Files.Count == 0 || !w.Files.All(f => File.Exists(Path.Combine(g.Folder, f)))) return null;
        return new Installed { Version = Marked(w, g.Folder) };
    }

    /// <summary>What Installer.Mark wrote for this work in this game folder; the registry unreadable: empty.</summary>
    static string Marked(WorkInfo w, string folder)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\ValvaVex\Works\" + w.Slug);
            return k?.GetValue("GameDir") is string dir && Paths.Same(dir, folder) && k.GetValue("Version") is string v ? v : "";
        }
        catch { return ""; }
    }
}
