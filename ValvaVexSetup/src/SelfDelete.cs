using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ValvaVexSetup;

/// <summary>
/// The copy of this program lives in its own folder and cannot remove itself while
/// running, so after uninstalling it starts cmd.exe, which waits a moment, deletes
/// the copy's files and then removes the folder.
/// </summary>
internal static class SelfDelete
{
    /// <summary>
    /// Example: the ping sends three echoes one second apart, about two seconds, then del removes
    /// each quoted copy file and rmdir removes the folder only if it is now empty.
    /// </summary>
    public static string Arguments(string dir) =>
        "/d /c ping 127.0.0.1 -n 3 >nul & del /f /q " +
        string.Join(" ", Install.CopyFilesIn(dir).Select(f => $"\"{f}\"")) + $" & rmdir \"{dir}\"";

    /// <remarks>
    /// Started hidden; the ping gives this process about two seconds to exit
    /// before its files are deleted.
    /// </remarks>
    public static void Later(string dir)
    {
        try
        {
            // Taken from the system directory rather than the search path, so only the system's
            // cmd.exe is started.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments(dir))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                // No handle kept on the folder being removed.
                WorkingDirectory = Environment.SystemDirectory
            });
        }
        catch
        {
            // The folder stays.
        }
    }
}
