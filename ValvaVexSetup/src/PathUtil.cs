/*
 * Compares and shapes folder paths: equality that ignores case and a trailing separator, turning a
 * picked folder into the install folder, and finding the nearest existing ancestor so a folder can
 * be tested before it is created.
 */
using System.IO;

namespace ValvaVexSetup;

/// <summary>
/// Сравнивать пути только так: «C:\ValvaVex» и «c:\ValvaVex\» — одна папка.
/// </summary>
internal static class PathUtil
{
    public static bool Same(string a, string b)
    {
        // An empty or null path never equals anything, not even another empty one.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        // GetFullPath throws on malformed paths, and such input counts as a different folder
        // instead of an error.
        try
        {
            var trim = Path.DirectorySeparatorChar;
            return string.Equals(Path.GetFullPath(a).TrimEnd(trim), Path.GetFullPath(b).TrimEnd(trim),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>«Выберите, куда ставить» отдаёт папку, в которой нет даже <c>ValvaVex</c>: её и создадим</summary>
    public static string? ForPick(string? picked)
    {
        if (string.IsNullOrEmpty(picked)) return null;
        var full = Path.GetFullPath(picked);
        // D:\Games becomes D:\Games\ValvaVex, while D:\Games\valvavex\ stays D:\Games\valvavex
        // with no second ValvaVex level added.
        return string.Equals(Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar)), "ValvaVex",
                StringComparison.OrdinalIgnoreCase)
            ? full.TrimEnd(Path.DirectorySeparatorChar)
            : Path.Combine(full, "ValvaVex");
    }

    /// <summary>ближайший к папке существующий предок: пока она ещё не создана, проверяем запись через него</summary>
    public static string? Existing(string dir)
    {
        var d = dir;
        while (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) d = Path.GetDirectoryName(d);
        // Returns null when not even the root exists, for example a drive letter that is absent,
        // since GetDirectoryName of a root gives null.
        return d;
    }
}
