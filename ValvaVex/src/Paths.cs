/*
 * Where the app keeps its files: its data folder under LocalApplicationData (the setup removes it
 * as Places.DataDir), the downloads of works and the image cache. Every path is worked out again on
 * each read, so a changed downloads folder takes effect at once.
 */
using System.IO;

namespace ValvaVex;

public static class Paths
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvaVex");

    /// <summary>The folder chosen in the settings, else the app's own.</summary>
    public static string Downloads => string.IsNullOrEmpty(Settings.Current.DownloadsDir)
        ? Path.Combine(Root, "downloads")
        : Settings.Current.DownloadsDir;

    /// <summary>Created when asked for: Images writes into it straight away.</summary>
    public static string Images => Directory.CreateDirectory(Path.Combine(Root, "cache", "images")).FullName;

    /// <summary>Одна и та же папка: «C:\Games\X» и «c:\games\x\».</summary>
    internal static bool Same(string a, string b)
    {
        try
        {
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
