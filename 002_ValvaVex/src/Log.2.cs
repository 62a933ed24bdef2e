using System.IO;
using System.Text;

namespace ValvaVex;

/// <summary>One log under Paths.Root. Tiny, rotated by size, never throws.</summary>
public static class Log
{
    const long Cap = 256 * 1024;
    static readonly object Gate = new();

    public static string File => Path.Combine(Paths.Root, "log.txt");

    public static void Write(string where, Exception? e)
        => Write(where + ": " + e);

    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.Root);
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · 1.0.5 · " + text + Environment.NewLine;
                // Past 256 KB the older half of the file is dropped before appending, so it stays
                // near the cap.
                if (System.IO.File.Exists(File) && new FileInfo(File).Length > Cap)
                {
                    var all = System.IO.File.ReadAllText(File, Encoding.UTF8);
                    // The cut is by character count and may fall mid-line.
                    System.IO.File.WriteAllText(File, all[(all.Length / 2)..], Encoding.UTF8);
                }
                System.IO.File.AppendAllText(File, line, Encoding.UTF8);
            }
        }
        catch { }
    }
}
