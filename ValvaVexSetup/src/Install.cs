/*
 * The install chain after the payload check: copy the program (and this setup as the uninstaller
 * copy) into the target folder, tie it into Windows (shortcuts and HKCU keys), then verify that
 * everything is in place. Every path, key and name comes from Places and Brand.
 */
using System.IO;
using Microsoft.Win32;

namespace ValvaVexSetup;

/// <summary>Установка в папку: файлы, ярлыки, записи в реестре и проверка.</summary>
internal static class Install
{
    public static string ExeIn(string dir) => Path.Combine(dir, Brand.AppExeName);

    public static string CopyIn(string dir) => Path.Combine(dir, Brand.UninstallerName);

    /// <summary>Копия установщика в папке программы: exe, dll и runtimeconfig.</summary>
    public static string[] CopyFilesIn(string dir) =>
        [CopyIn(dir), Path.Combine(dir, Brand.SetupDll), Path.Combine(dir, Brand.SetupConfig)];

    /// <summary>
    /// Closes a running app, writes the program files and then this setup as the uninstaller copy,
    /// unless the running setup is that copy already. A busy file gives the in-use message, a
    /// folder without the right to write the locked one.
    /// </summary>
    public static void CopyProgram(string target, string button)
    {
        Running.Close(ExeIn(target), true, button);
        string file = target;
        try
        {
            Directory.CreateDirectory(target);
            foreach (string source in Payload.AppFiles)
            {
                file = Path.Combine(target, Path.GetFileName(source));
                Files.WriteFresh(source, file);
            }
            if (PathUtil.Same(Places.SelfExe, CopyIn(target))) return;
            file = CopyIn(target);
            Files.WriteFresh(Places.SelfExe, file);
            foreach (string name in new[] { Brand.SetupDll, Brand.SetupConfig })
            {
                file = Path.Combine(target, name);
                Files.WriteFresh(Path.Combine(AppContext.BaseDirectory, name), file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (Files.Busy(file)) throw Texts.InUse(true, button);
            if (ex is UnauthorizedAccessException) throw Texts.Locked();
            throw;
        }
    }

    /// <summary>
    /// Ярлыки и записи под HKCU: своя запись программы, «Установленные программы», ссылки
    /// valvavex: и автозапуск у часов. Ключ AumidKey пишет сама программа.
    /// </summary>
    public static void Integrate(string target, bool desktop)
    {
        string exe = ExeIn(target);
        Shortcut.Create(Places.StartLink, exe);
        if (desktop) Shortcut.Create(Places.DesktopLink, exe);
        else Shortcut.RemoveIfOurs(Places.DesktopLink, exe);

        using (var app = Registry.CurrentUser.CreateSubKey(Places.Key(Places.AppKey)))
        {
            app.SetValue("Dir", target);
            app.SetValue("Version", Brand.Version);
        }
        using (var un = Registry.CurrentUser.CreateSubKey(Places.Key(Places.UninstallKey)))
        {
            un.SetValue("DisplayName", Brand.Name);
            un.SetValue("DisplayVersion", Brand.Version);
            un.SetValue("Publisher", Brand.Publisher);
            un.SetValue("DisplayIcon", exe);
            un.SetValue("InstallLocation", target);
            un.SetValue("UninstallString", "\"" + CopyIn(target) + "\"");
            un.SetValue("URLInfoAbout", Brand.PageUrl);
            un.SetValue("NoModify", 1, RegistryValueKind.DWord);
            un.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        using (var link = Registry.CurrentUser.CreateSubKey(Places.Key(Places.LinkKey)))
        {
            link.SetValue("", "URL:" + Brand.Name);
            link.SetValue("URL Protocol", "");
            using var open = link.CreateSubKey(@"shell\open\command");
            open.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        using (var run = Registry.CurrentUser.CreateSubKey(Places.Key(Places.RunKey)))
            run.SetValue(Brand.Name, "\"" + exe + "\" --tray");
    }

    /// <summary>
    /// Checks in order: the program files, the Start-menu shortcut, the desktop one when asked
    /// for, and the registry record; the first gap is told to the player.
    /// </summary>
    public static void Verify(string target, bool desktop, string button)
    {
        string exe = ExeIn(target);
        string again = "Нажмите «" + button + "» ещё раз.";
        if (!Payload.Matches(target))
            throw new PlayerFacingException("Программа ValvaVex скопировалась не целиком.", again);
        if (!Shortcut.IsOurs(Places.StartLink, exe))
            throw new PlayerFacingException("Нет ярлыка ValvaVex в меню «Пуск».", again);
        if (desktop && !Shortcut.IsOurs(Places.DesktopLink, exe))
            throw new PlayerFacingException("Нет ярлыка ValvaVex на рабочем столе.", again);
        var reg = Installed.Read();
        if (reg == null || !PathUtil.Same(reg.Dir, target))
            throw new PlayerFacingException("Windows не дала записать ValvaVex в список программ.", again);
    }
}
