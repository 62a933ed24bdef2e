/*
 * .lnk files through the shell's own ShellLink COM object: IShellLinkW sets and reads the target,
 * IPersistFile saves and loads the file. A shortcut counts as ours only when it points at our exe,
 * so a link of the same name that the player pointed elsewhere is left alone.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ValvaVexSetup;

/// <summary>Ярлыки ValvaVex в меню «Пуск» и на рабочем столе.</summary>
internal static class Shortcut
{
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    /// <summary>
    /// The methods follow the interface's vtable order; those not used are declared only to keep
    /// that order.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idl); void SetIDList(IntPtr idl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key); void SetHotkey(short key);
        void GetShowCmd(out int cmd); void SetShowCmd(int cmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    [ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid id);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string file, uint mode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.Bool)] bool remember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string file);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string file);
    }

    public static void Create(string link, string exe)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        var sl = new ShellLink();
        try
        {
            var shell = (IShellLinkW)sl;
            shell.SetPath(exe);
            shell.SetWorkingDirectory(Path.GetDirectoryName(exe)!);
            shell.SetDescription(Brand.ShortcutText);
            shell.SetIconLocation(exe, 0);
            ((IPersistFile)sl).Save(link, true);
        }
        finally { Marshal.FinalReleaseComObject(sl); }
    }

    /// <summary>Ярлык есть и ведёт на этот exe; любая ошибка — не наш.</summary>
    public static bool IsOurs(string link, string exe)
    {
        try { return File.Exists(link) && PathUtil.Same(TargetOf(link), exe); }
        catch { return false; }
    }

    public static void RemoveIfOurs(string link, string exe)
    {
        if (IsOurs(link, exe)) Files.Delete(link);
    }

    private static string TargetOf(string link)
    {
        var sl = new ShellLink();
        try
        {
            ((IPersistFile)sl).Load(link, 0);
            var path = new StringBuilder(1024);
            ((IShellLinkW)sl).GetPath(path, path.Capacity, IntPtr.Zero, 0);
            return path.ToString();
        }
        finally { Marshal.FinalReleaseComObject(sl); }
    }
}
