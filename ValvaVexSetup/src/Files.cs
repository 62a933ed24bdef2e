/*
 * Carries out the file work for install and removal: a fresh copy, deletion with retries, a busy
 * test, a write probe and folder removal. Retries pause 200 ms because Windows may hold a handle
 * briefly after a program exits. WriteFresh depends on Delete clearing the target before it
 * creates a new file, and Writable goes through PathUtil.Existing so it can test a folder that
 * does not exist yet.
 */
using System.IO;

namespace ValvaVexSetup;

/// <summary>
/// Обороты вокруг упакованных файлов: записать, стереть, убрать папку, проверить, можно ли туда писать.
/// </summary>
internal static class Files
{
    public static void WriteFresh(string source, string target)
    {
        // CreateNew throws if the target still exists, so a file that Delete could not remove
        // shows up as an error instead of being overwritten.
        Delete(target);
        using var input = File.OpenRead(source);
        using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
        input.CopyTo(output);
    }

    public static void Delete(string file)
    {
        // Up to ten IOExceptions are swallowed with 200 ms pauses, about two seconds; the eleventh
        // propagates, and UnauthorizedAccessException is never retried.
        for (var tries = 0; ; tries++)
            try
            {
                if (File.Exists(file)) File.Delete(file);
                break;
            }
            catch (IOException) when (tries < 10) { Thread.Sleep(200); }
    }

    /// <summary>
    /// Открыт ли файл кем-то ещё: пробуем открыть его для записи без разделения.
    /// </summary>
    public static bool Busy(string file)
    {
        try
        {
            if (!File.Exists(file)) return false;
            // FileShare.None fails with an IOException while any other handle is open, whereas an
            // access denial counts as not busy.
            using var probe = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return true; }
    }

    /// <summary>
    /// Можно ли писать в папку: кладём пробный файл, который сам удаляется при закрытии.
    /// Пока папки нет, проверяем её ближайшего существующего предка.
    /// </summary>
    public static bool Writable(string dir)
    {
        var at = PathUtil.Existing(dir);
        if (at is null) return false;
        try
        {
            // A random name means CreateNew cannot collide with an existing file, and
            // DeleteOnClose removes the probe when it is disposed.
            var probe = Path.Combine(at, "~valvavex-" + Guid.NewGuid().ToString("N") + ".tmp");
            using var _ = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>несколько попыток: Windows отпускает файлы не сразу</summary>
    public static bool DeleteDir(string dir)
    {
        if (!Directory.Exists(dir)) return true;
        for (var i = 0; i < 5; i++)
            try { Directory.Delete(dir, true); return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch (IOException) { Thread.Sleep(200); }
            catch (UnauthorizedAccessException) { Thread.Sleep(200); }
        // After five failed tries the result depends only on whether the folder is gone.
        return !Directory.Exists(dir);
    }

    /// <summary>
    /// Убирает папку, только если в ней ничего не осталось.
    /// </summary>
    public static void DeleteDirIfEmpty(string dir)
    {
        try
        {
            // Directory.Delete without recursion runs only when the folder is empty, and errors
            // are swallowed, so the caller gets no result.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
