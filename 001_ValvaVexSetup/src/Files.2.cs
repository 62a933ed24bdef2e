using System.IO;

namespace ValvaVexSetup;

/// <summary>File work; retries only for Windows letting go of a file seconds late.</summary>
internal static class Files
{
    /// <summary>About two seconds of retries, for antivirus or Explorer still holding a file.</summary>
    const int Waits = 10, WaitMs = 200;

    public static void WriteFresh(string source, string target)
    {
        // CreateNew below fails if the target still exists, so the old file must be gone first.
        Delete(target);
        using FileStream input = File.OpenRead(source);
        using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write);
        input.CopyTo(output);
    }

    public static void Delete(string file)
    {
        // There are up to 11 attempts. After the tenth wait the filter no longer matches, and the
        // IOException reaches the caller.
        for (int i = 0; ; i++)
        {
            try { if (File.Exists(file)) File.Delete(file); return; }
            catch (IOException) when (i < Waits) { Thread.Sleep(WaitMs); }
        }
    }

    /// <summary>True while another process still holds the file open.</summary>
    public static bool Busy(string file)
    {
        try
        {
            if (!File.Exists(file)) return false;
            // Opening with FileShare.None fails with an IOException while any other handle is
            // open.
            using var probe = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (UnauthorizedAccessException) { return false; } // a missing right, not a busy program
        catch (IOException) { return true; }
    }

    /// <summary>
    /// Whether a new file can be created in the folder's nearest existing ancestor.
    /// </summary>
    public static bool Writable(string dir)
    {
        // Probes the nearest existing ancestor, since the folder itself may not exist yet.
        string? target = PathUtil.Existing(dir);
        if (target is null) return false;
        try
        {
            // DeleteOnClose removes the probe file as soon as it is closed.
            using var probe = new FileStream(
                Path.Combine(target, "~valvavex-" + Guid.NewGuid().ToString("N") + ".tmp"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            // Reaching this line proves the create right. The probe file vanishes when it is
            // disposed.
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>True once the folder is gone (or never existed).</summary>
    public static bool DeleteDir(string dir)
    {
        if (!Directory.Exists(dir)) return true;
        // Five attempts, about one second in all. Errors are swallowed, and the final existence
        // check decides the result.
        for (int i = 0; i < Waits / 2; i++)
        {
            try { Directory.Delete(dir, recursive: true); return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Thread.Sleep(WaitMs); }
        }
        return !Directory.Exists(dir);
    }

    public static void DeleteDirIfEmpty(string dir)
    {
        // Only a folder with no entries is removed. A folder that is still busy or protected is
        // left where it is.
        try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
