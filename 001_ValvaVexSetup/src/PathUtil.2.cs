using System.IO;

namespace ValvaVexSetup;

/// <summary>Path arithmetic with no filesystem writes — testable with no installation.</summary>
internal static class PathUtil
{
    /// <summary>True when two paths name the same directory, after full normalisation.</summary>
    public static bool Same(string? a, string? b)
    {
        // An empty or null path never matches anything, not even another empty path.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try
        {
            // Trimming the trailing separator makes @"C:\A\" and @"C:\A" compare equal. The
            // comparison ignores case, as Windows paths do.
            char[] trim = { Path.DirectorySeparatorChar };
            return string.Equals(Path.GetFullPath(a).TrimEnd(trim),
                                 Path.GetFullPath(b).TrimEnd(trim),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Turns a folder the player picked into the install folder: it ends with <c>ValvaVex</c>
    /// unless the player chose a folder named that already.
    /// </summary>
    public static string? ForPick(string picked)
    {
        // Returns null for an empty pick. GetFullPath can still throw on a malformed path.
        if (string.IsNullOrEmpty(picked)) return null;
        string full = Path.GetFullPath(picked);
        // For example, @"D:\Games" becomes @"D:\Games\ValvaVex", while @"D:\valvavex\" becomes
        // @"D:\valvavex".
        if (!string.Equals(
                Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar)),
                "ValvaVex", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(full, "ValvaVex");
        return full.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>The nearest folder at or above <paramref name="dir"/> that exists, if any.</summary>
    public static string? Existing(string dir)
    {
        string? prev = dir;
        // Walks up one parent at a time. The result is null or empty when even the root is
        // missing.
        while (!string.IsNullOrEmpty(prev) && !Directory.Exists(prev))
            prev = Path.GetDirectoryName(prev);
        return prev;
    }
}
