using Microsoft.Win32;
using System.IO;

namespace ValvaVexSetup;

/// <summary>
/// Every address the installer reads or writes. Production reaches the player's real folders;
/// when the self-test sets Sandbox they all live under one throwaway folder.
/// </summary>
internal static class Places
{
    /// <summary>
    /// When set, every folder, registry key, mutex and pipe name below switches to its self-test
    /// form, so one assignment isolates a whole run.
    /// </summary>
    internal static string? Sandbox;      // the one throwaway folder the self-test runs under
    /// <summary>
    /// Takes precedence over the process path in SelfExe.
    /// </summary>
    internal static string? SelfOverride; // stands in for this program's own path

    // ---------------- the player's registry set (under HKEY_CURRENT_USER) ----------------

    public const string AppKey = @"Software\ValvaVex";
    /// <summary>
    /// These keys are all relative to HKEY_CURRENT_USER, so no administrator rights are needed to
    /// write them.
    /// </summary>
    public const string LinkKey = @"Software\Classes\valvavex";
    public const string AumidKey = @"Software\Classes\AppUserModelId\brivelor.ValvaVex";
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ValvaVex";

    // ---------------- per-user folders ----------------

    public static string LocalAppData => Sandbox is null
        ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        : Path.Combine(Sandbox, "LocalAppData");

    /// <summary>The default destination the installer proposes — never an elevated folder.</summary>
    public static string DefaultDir => Path.Combine(LocalAppData, "Programs", "ValvaVex");

    /// <summary>ValvaVex's own data folder under %LOCALAPPDATA%.</summary>
    public static string DataDir => Path.Combine(LocalAppData, "ValvaVex");

    /// <summary>
    /// Desktop and StartMenu are the base folders for DesktopLink and StartLink, so sandboxing them
    /// also sandboxes the shortcuts.
    /// </summary>
    public static string Desktop => Sandbox is null
        ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        : Path.Combine(Sandbox, "Desktop");

    /// <summary>The per-user Start menu folder ("…\Programs"); the app's own shortcuts live inside.</summary>
    public static string StartMenu => Sandbox is null
        ? Environment.GetFolderPath(Environment.SpecialFolder.Programs)
        : Path.Combine(Sandbox, "StartMenu", "Programs");

    /// <summary>
    /// Both shortcuts share the file name ValvaVex.lnk and differ only in their folder.
    /// </summary>
    public static string DesktopLink => Path.Combine(Desktop, "ValvaVex.lnk");
    public static string StartLink => Path.Combine(StartMenu, "ValvaVex.lnk");

    /// <summary>The ValvaVex_Setup.exe the running code came from.</summary>
    public static string SelfExe => SelfOverride
        ?? Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "ValvaVex_Setup.exe");

    /// <summary>
    /// Sandbox mode writes a disposable subtree instead — never the player's real registry.
    /// Translates a production address into the sandbox one when a sandbox is set.
    /// </summary>
    public static string Key(string real) =>
        Sandbox is null ? real : SandboxKey + real["Software".Length..];

    /// <summary>
    /// Key keeps everything after "Software", so Key(@"Software\ValvaVex") becomes
    /// @"Software\ValvaVex.SelfTest\ValvaVex". Every address passed to Key must therefore begin
    /// with "Software".
    /// </summary>
    public const string SandboxKey = @"Software\ValvaVex.SelfTest";

    // ---------------- the ValvaVex.App rendezvous ----------------

    /// <summary>The app's single-instance mutex, per user.</summary>
    public static string MutexName => Sandbox is null
        ? @"Local\ValvaVex.App"
        : @"Local\ValvaVex.SelfTest.App";

    /// <summary>The app's pipe name, per user.</summary>
    public static string PipeName =>
        (Sandbox is null ? "ValvaVex.App." : "ValvaVex.SelfTest.") + Environment.UserName;
}
