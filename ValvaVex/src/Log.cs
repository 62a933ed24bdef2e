/*
 * Appends timestamped lines carrying the app version to log.txt under the app root, with a lock so
 * that concurrent writers take turns. Before a write, a file larger than 256 KB loses its first
 * half. All errors are swallowed, so logging never throws.
 */
using System.IO;
using System.Text;

namespace ValvaVex;

/// A small bounded log file.
public static class Log
{
    public static string File => Path.Combine(Paths.Root, "log.txt");
    private const long Cap = 256 * 1024;
    private static readonly object Gate = new();

    /// <summary>
    /// The exception is rendered with its ToString, so a null exception leaves only the location
    /// and the separator.
    /// </summary>
    public static void Write(string where, Exception? e) => Write(where + ": " + e);
    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.Root);
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · " + App.Version
                    + " · " + text + Environment.NewLine;
                // Bounded: when it grows past the cap, the older half goes.
                if (System.IO.File.Exists(File) && new FileInfo(File).Length > Cap)
                {
                    var all = System.IO.File.ReadAllText(File, Encoding.UTF8);
                    // The cut is by character count, so the kept half can start mid-line; a 300 KB
                    // ASCII file keeps about its last 150 KB.
                    System.IO.File.WriteAllText(File, all[(all.Length / 2)..], Encoding.UTF8);
                }
                System.IO.File.AppendAllText(File, line, Encoding.UTF8);
            }
        }
        catch { }
    }
}
