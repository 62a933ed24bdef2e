/*
 * Works out every location the setup touches: profile folders, shortcut files, registry keys, and
 * the mutex and pipe names. When Sandbox is set, all of them move under a separate folder and key.
 * Every property is computed again on each read, so setting Sandbox or SelfOverride once before
 * use changes all derived paths together. LocalAppData feeds DefaultDir and DataDir, and Desktop
 * and StartMenu feed the two shortcut paths.
 */
using System.IO;
using Microsoft.Win32;

namespace ValvaVexSetup;

/// <summary>
/// Где ValvaVex живёт на машине, как называется, как связан с «Установленными программами».
/// </summary>
internal static class Places
{
    /// <summary>
    /// В рабочем случае тут всегда <c>null</c>, и ни один путь не уходит в песочницу.
    /// Только приёмка выставляет свои значения.
    /// </summary>
    internal static string? Sandbox;

    /// <summary>
    /// Подставляется вместо пути к самому установщику.
    /// </summary>
    internal static string? SelfOverride;

    /// <summary>
    /// The key paths carry no hive and all begin with "Software", because Key cuts exactly that
    /// many characters off the front.
    /// </summary>
    public const string AppKey = @"Software\ValvaVex";
    public const string LinkKey = @"Software\Classes\valvavex";
    public const string AumidKey = @"Software\Classes\AppUserModelId\brivelor.ValvaVex";
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ValvaVex";
    /// <summary>
    /// Key puts this in place of the leading "Software", so AppKey becomes
    /// Software\ValvaVex.SelfTest\ValvaVex and every sandboxed key sits in one subtree.
    /// </summary>
    public const string SandboxKey = @"Software\ValvaVex.SelfTest";

    /// <summary>
    /// With Sandbox set to X this gives X\LocalAppData, so DefaultDir becomes
    /// X\LocalAppData\Programs\ValvaVex and DataDir becomes X\LocalAppData\ValvaVex.
    /// </summary>
    public static string LocalAppData => Sandbox is null
        ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        : Path.Combine(Sandbox, "LocalAppData");

    /// <summary>куда ставится, первым в списке выбора папки</summary>
    public static string DefaultDir => Path.Combine(LocalAppData, "Programs", "ValvaVex");

    /// <summary>данные пользователя рядом с программой</summary>
    public static string DataDir => Path.Combine(LocalAppData, "ValvaVex");

    public static string Desktop => Sandbox is null
        ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        : Path.Combine(Sandbox, "Desktop");

    /// <summary>
    /// SpecialFolder.Programs is the current user's Start menu Programs folder, and the sandbox
    /// copies its StartMenu\Programs layout.
    /// </summary>
    public static string StartMenu => Sandbox is null
        ? Environment.GetFolderPath(Environment.SpecialFolder.Programs)
        : Path.Combine(Sandbox, "StartMenu", "Programs");

    /// <summary>
    /// Both shortcuts use the same file name and differ only by folder.
    /// </summary>
    public static string DesktopLink => Path.Combine(Desktop, Brand.ShortcutName);
    public static string StartLink => Path.Combine(StartMenu, Brand.ShortcutName);

    /// <summary>
    /// <see cref="Environment.ProcessPath"/>, не <c>argv[0]</c>: его запускают без пути,
    /// и <c>argv[0]</c> получается пустым.
    /// </summary>
    public static string SelfExe => SelfOverride ?? Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "ValvaVex_Setup.exe");

    /// <summary>
    /// В песочнице ключи реестра уходят под <see cref="SandboxKey"/>.
    /// </summary>
    public static string Key(string real) => Sandbox is null
        ? real
        : SandboxKey + real["Software".Length..];

    /// <summary>
    /// Имена мьютекса и трубы программы. Труба своя для каждого пользователя Windows.
    /// В песочнице — свои имена, чтобы не задеть настоящую копию.
    /// </summary>
    public static string MutexName => Sandbox is null ? @"Local\ValvaVex.App" : @"Local\ValvaVex.SelfTest.App";
    /// <summary>
    /// The user name is appended so that two Windows users on one machine never share a pipe, while
    /// the Local\ prefix keeps the mutex to one session.
    /// </summary>
    public static string PipeName => (Sandbox is null ? "ValvaVex.App." : "ValvaVex.SelfTest.") + Environment.UserName;
}
