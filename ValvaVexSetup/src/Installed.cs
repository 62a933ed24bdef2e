/*
 * The record of an installed ValvaVex: the values Dir and Version that Install.Integrate writes
 * under HKCU in Places.AppKey. A missing key, a missing Dir and a registry that cannot be read all
 * mean that nothing is installed. The uninstaller copy knows its own folder without the registry.
 */
using System.IO;
using Microsoft.Win32;

namespace ValvaVexSetup;

/// <summary>Установленный ValvaVex: его папка, exe в ней и версия.</summary>
internal sealed class Installed
{
    public readonly string Dir, Exe, Version;

    private Installed(string dir, string version)
    {
        Dir = dir;
        Exe = Install.ExeIn(dir);
        Version = version;
    }

    /// <summary>Что записал Integrate; null — ничего не стоит или реестр не читается.</summary>
    public static Installed? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Places.Key(Places.AppKey));
            if (key?.GetValue("Dir") is not string dir || dir.Length == 0) return null;
            return new Installed(dir, key.GetValue("Version") as string ?? "");
        }
        catch { return null; }
    }

    /// <summary>Запущена копия-деинсталлятор из папки программы.</summary>
    public static bool SelfIsCopy =>
        string.Equals(Path.GetFileName(Places.SelfExe), Brand.UninstallerName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The folder the copy runs from; the version is the registered one only when the registry
    /// names this same folder.
    /// </summary>
    public static Installed OfCopy()
    {
        string dir = Path.GetDirectoryName(Places.SelfExe) ?? "";
        var reg = Read();
        return new Installed(dir, reg != null && PathUtil.Same(reg.Dir, dir) ? reg.Version : "");
    }
}
