/*
 * Picks install, update or uninstall mode from the command-line flags and from where the setup exe
 * sits, then either runs a silent update or shows a borderless WPF window. A setup exe running
 * from a version folder that holds a ready marker, beside an existing install, is treated as a
 * bridge: it forces an update and then opens that game's link in the app. The window and the
 * silent path run the same ordered chain: check the payload, copy the program, integrate it, and
 * verify the result. In the window, each step runs on a worker thread through Step, and the busy,
 * removeArmed, launchPending and opensApp flags control closing, the two-click removal and a
 * launch that is delayed but happens at most once. Main returns the window's ExitCode and, after
 * the window closes, schedules self-deletion if the running setup copy lived in the folder that
 * was removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace ValvaVexSetup
{
    static class Brand
    {
        public const string Name = "ValvaVex";
        public const string Version = "1.0.12";
        public const string AppExeName = "ValvaVex.exe";
        public const string AppDllName = "ValvaVex.dll";        // framework-dependent приложение
        public const string AppConfigName = "ValvaVex.runtimeconfig.json";
        public const string UninstallerName = "ValvaVex_Uninstall.exe";
        public const string SetupDll = "ValvaVexSetup.dll";
        public const string SetupConfig = "ValvaVexSetup.runtimeconfig.json";
        public const string FilesFolder = "ValvaVex_files";
        public const string AppId = "brivelor.ValvaVex";
        public const string Publisher = "brivelor";
        public const string PageUrl = "https://product-site.example/app";
        public const string SiteUrl = "https://product-site.example";
        public const string ShortcutName = "ValvaVex.lnk";
        public const string ShortcutText = "Приложение для ваших игр · by brivelor · product-site.example";
    }

    /// <summary>
    /// Chosen once in Main and fixed for the window's lifetime; Update also means the chain starts
    /// without a click and ends by launching the app instead of showing the Done screen.
    /// </summary>
    enum Mode { Install, Update, Uninstall }

    /// <summary>
    /// Expected hex SHA-256 digests of the shipped launcher, DLL and runtime config, kept together
    /// with the setup version.
    /// </summary>
    static class SetupInfo
    {
        public const string Version = "1.0.12";
        public const string AppSha256 = "d8ac06e83c782a9858b786ce5734f472afc2ea65eb7130e3a457df3f40ee8ba9";
        public const string AppDllSha256 = "bf2f8d89b456119a3505611aed4f5595487018117a4feeb94cc791de1db106f5";
        public const string AppConfigSha256 = "4928973aad2d1dc00e06488ebd5f89985a18e0d2abe7c0294b0ec7aa820ce08d";
    }

    /// <summary>
    /// Окно установщика. Главный экран → «процесс установки» → «готово».
    /// </summary>
    class SetupWindow : Window
    {
        readonly Screens ui;
        readonly Mode mode;
        readonly string afterLink;      // «valvavex://…» — открыть после успешной установки
        readonly string bridgeVersionDir; // папка версии рабочего моста: после установки снимаем её метку ready
        /// <summary>
        /// Re-read by Refresh on every return to the main screen; null means nothing is registered,
        /// and StartInstall treats a non-null value as an update.
        /// </summary>
        Installed installed;
        /// <summary>
        /// Target folder for install or removal; Refresh overwrites it whenever a program is found,
        /// but keeps a folder chosen by Browse when nothing is installed.
        /// </summary>
        string dir;
        /// <summary>
        /// True while a step chain runs; it blocks ✕, Escape and the Closing handler, and makes
        /// install, remove and browse return early.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set by the first Remove click or by a failed removal, so the next click removes without
        /// warning again; StartInstall clears it.
        /// </summary>
        bool removeArmed;
        bool launchPending;             // «Готово» отложило запуск: закроешь раньше — запустится всё равно
        bool opensApp;                  // «Готово» появилось, когда поставили; при удалении кнопка = «Закрыть»
        public int ExitCode;            // 0 — установлено или удалено, 2 — нет
        /// <summary>
        /// Set only when the running setup exe is the copy kept in the removed folder; Main uses it
        /// to schedule deletion after the window closes.
        /// </summary>
        public string RemovedFrom;      // там лежала копия только что удалённой программы

        public SetupWindow(Mode mode, string afterLink = null, string bridgeVersionDir = null)
        {
            // Starts pessimistic, so any close before a successful chain makes Main return 2.
            ExitCode = 2;
            this.mode = mode;
            this.afterLink = afterLink;
            this.bridgeVersionDir = bridgeVersionDir;
            ui = new Screens();

            Title = mode == Mode.Uninstall ? "Удаление ValvaVex" : "Установка ValvaVex";
            WindowStyle = WindowStyle.None;             // своя подложка и кнопка ✕ — как в ValvaVex
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            // Размер — по содержимому: у «Готово» шагов нет, у «процесса» они есть.
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = ui.Root;

            // The borderless window is dragged by its chrome; DragMove is called only while the
            // left button is still pressed.
            ui.Chrome.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            ui.El<Button>("CloseBtn").Click += (a, b) => { if (!busy) Close(); };
            ui.El<Button>("BrowseBtn").Click += (a, b) => Browse();
            // After an install opensApp is true, so Done launches at once and clears launchPending
            // first, which stops the Closing handler from launching a second time; after a removal
            // Done only closes.
            ui.El<Button>("DoneBtn").Click += (a, b) =>
            {
                if (opensApp) { launchPending = false; Launch(); }
                Close();
            };
            foreach (var h in ui.SiteLinks)
                h.RequestNavigate += (s, e) => { try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { } e.Handled = true; };

            // In Uninstall mode the primary button removes straight away; otherwise it installs or
            // updates, and removal from the update screen goes through the two-click AskRemove.
            ui.Primary.Click += (a, b) => { if (mode == Mode.Uninstall) StartRemove(); else StartInstall(); };
            ui.Secondary.Click += (a, b) => AskRemove();
            ui.Primary.IsDefault = true;

            // Refuses to close during a chain; if Done deferred a launch, closing early still
            // starts the app exactly once.
            Closing += (s, e) => {
                if (busy) { e.Cancel = true; return; }
                if (launchPending) { launchPending = false; Launch(); }
            };
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape && !busy) { Close(); } };
            // Begin waits for Loaded, so an automatic update starts only after the window is on
            // screen.
            Loaded += (a, b) => Begin();
        }

        /// <summary>
        /// Primary is enabled only when the payload folder was found, so an update with no payload
        /// stays on the main screen with its error message instead of starting.
        /// </summary>
        void Begin()
        {
            Refresh();
            ui.EnterMain();
            // В режиме обновления установка начинается сразу.
            if (mode == Mode.Update && ui.Primary.IsEnabled) StartInstall();
        }

        /// <summary>
        /// Экран и всё, что он показывает, — по тому, что на этом ПК стоит сейчас:
        /// уже есть ValvaVex (обновление) или нет (установка). Опция «ярлык на рабочем
        /// столе» тоже отсюда — у обновляемого как стоит сейчас.
        /// </summary>
        void Refresh()
        {
            // When uninstall runs as the installed copy itself, the record comes from OfCopy
            // rather than from Read.
            installed = (mode == Mode.Uninstall && Installed.SelfIsCopy) ? Installed.OfCopy() : Installed.Read();

            if (mode == Mode.Uninstall)
            {
                // With nothing found, the default folder is still offered so leftovers can be
                // cleared; a version is shown only if the recorded exe still exists.
                dir = installed != null ? installed.Dir : Places.DefaultDir;
                ShowRemove(ui, dir, installed != null && File.Exists(installed.Exe) ? installed.Version : null);
            }
            else if (installed != null)
            {
                dir = installed.Dir;
                // The desktop checkbox shows whether the current desktop link points at this
                // install's exe.
                ShowInstalled(ui, dir, installed.Version, Shortcut.IsOurs(Places.DesktopLink, installed.Exe));
            }
            else
            {
                // Keeps a folder chosen by Browse when a failed install calls Refresh through
                // BackToMain.
                if (dir == null) dir = Places.DefaultDir;
                ShowFresh(ui, dir);
            }
        }

        /// <summary>Главный экран: программа ещё не установлена.</summary>
        internal static void ShowFresh(Screens ui, string dir)
        {
            ui.HideMessage();
            ui.SetFolder(dir, Texts.FreshStatus, true);
            ui.El<UIElement>("Options").Visibility = Visibility.Visible;
            ui.El<TextBlock>("LaunchTitle").Text = "Запустить после установки";
            // Installing is enabled only if the payload folder sits next to the setup; a fresh
            // install has no secondary button.
            ui.SetButtons("Установить", Payload.Present, null);
            if (!Payload.Present)
                ui.ShowMessage(true, Texts.NoFilesTitle, Texts.NoFilesAction);
        }

        internal static void ShowInstalled(Screens ui, string dir, string version, bool desktop)
        {
            ui.HideMessage();
            ui.SetFolder(dir, Texts.InstalledStatus(version), false);
            ui.El<UIElement>("Options").Visibility = Visibility.Visible;
            ui.El<TextBlock>("LaunchTitle").Text = "Запустить после обновления";
            // Preset from the existing shortcut, so an update keeps the current choice unless the
            // user changes it.
            ui.DesktopOpt.IsChecked = desktop;
            ui.SetButtons("Обновить", Payload.Present, "Удалить ValvaVex");
            if (!Payload.Present)
                ui.ShowMessage(true, Texts.NoFilesTitle, Texts.NoFilesAction);
        }

        internal static void ShowRemove(Screens ui, string dir, string version)
        {
            // Does not hide an earlier message, because it shows its own warning straight after.
            ui.SetFolder(dir, version != null ? Texts.RemoveStatus(version) : Texts.GoneStatus, false);
            ui.El<UIElement>("Options").Visibility = Visibility.Collapsed;
            // Removal is always enabled, even when no program is found, so leftover traces can
            // still be cleared.
            ui.SetButtons("Удалить ValvaVex", true, null);
            ui.ShowMessage(false, Texts.RemoveTitle, Texts.StaysInGames);
        }

        void Browse()
        {
            if (busy) return;
            // Returns null when the dialog is cancelled, which leaves the current folder in place.
            var inside = FolderPicker.Pick(this, "Папка для ValvaVex", dir);
            if (inside == null) return;
            // The picked folder goes through PathUtil.ForPick, and a null result is dropped; the
            // write check and the stored dir both use that result.
            var pick = PathUtil.ForPick(inside);
            if (pick == null) return;
            // A folder that can't be written to leaves dir unchanged and shows the locked-folder
            // message.
            if (!Files.Writable(pick)) { var e = Texts.Locked(); ui.ShowMessage(true, e.Title, e.Action); return; }
            dir = pick;
            ShowFresh(ui, dir);
        }

        // ---- установка ------------------------------------------------

        async void StartInstall()
        {
            if (busy) return;
            // Whether this is a fresh install or an update depends on the record read by the last
            // Refresh.
            bool update = installed != null;
            string target = dir;
            // In Update mode the checkbox is ignored: the shortcut is created when nothing was
            // installed and otherwise kept exactly as it is now. In Install mode the user's choice
            // decides.
            bool desktop = mode == Mode.Update
                ? ((!update) || Shortcut.IsOurs(Places.DesktopLink, installed.Exe))   // как стоит сейчас
                : ui.DesktopOpt.IsChecked == true;
            bool launch = mode == Mode.Update || ui.LaunchOpt.IsChecked == true;

            // This caption is passed to the copy and verify steps.
            string button = update ? "Обновить" : "Установить";
            // The flags are set before the first await, so a second click or Escape during the
            // chain has no effect.
            busy = true; removeArmed = false; SetCloseEnabled(false);
            ui.EnterProgress(!string.IsNullOrEmpty(afterLink) ? "Обновляю ValvaVex перед установкой…"
                : update ? "Обновляю…" : "Устанавливаю…", Texts.InstallSteps);

            bool ok = false;
            try
            {
                // The steps run strictly in order; a throw in any of them skips the rest and goes
                // to a catch that refreshes the main screen and shows the error.
                await Step(0, () => Payload.Verify());
                await Step(1, () => Install.CopyProgram(target, button));
                await Step(2, () => Install.Integrate(target, desktop));
                await Step(3, () => Install.Verify(target, desktop, button));
                ok = true;
                ExitCode = 0;
                dir = target;
                // Программа на месте — метку рабочего моста больше не держим.
                Program.ClearBridgeReady(bridgeVersionDir);
            }
            catch (PlayerFacingException e) { BackToMain(e.Title, e.Action); }
            catch (Exception e)             { BackToMain("Не удалось установить ValvaVex.", e.Message); }
            finally { busy = false; SetCloseEnabled(true); }

            if (!ok) return;
            // Update mode has no Done screen: it launches the app without --tray, passes the link,
            // and closes; launchPending is false here, so Closing adds no second launch.
            if (mode == Mode.Update) { Launch(false, afterLink); Close(); return; }

            opensApp = true;
            // If a launch was requested, Done, the timer below and the Closing handler all check
            // this flag, so whichever runs first launches and the others do nothing.
            launchPending = launch;
            // A short pause after the last tick, skipped when motion is off.
            await Task.Delay(Motion.Enabled ? 300 : 0);
            ui.EnterDone("Готово",
                         launch ? Texts.DoneLaunch : Texts.DoneNoLaunch,
                         "Открыть ValvaVex");

            if (!launch) return;                // «Готово» уже на экране; закроешь раньше — запустится всё равно
            Motion.After(1.0, () => { if (launchPending) { launchPending = false; Launch(); } });
        }

        void Launch(bool tray = false, string link = null) => LaunchApp(dir, tray, link ?? afterLink);

        /// <summary>
        /// Запустить установленный ValvaVex. afterLink, если задан, идёт
        /// аргументом; иначе по запросу — «--tray».
        /// </summary>
        internal static void LaunchApp(string targetDir, bool tray, string afterLink = null)
        {
            try
            {
                string exe = Install.ExeIn(targetDir);
                string a = !string.IsNullOrEmpty(afterLink) ? afterLink : (tray ? "--tray" : "");
                Process.Start(new ProcessStartInfo(exe, a) { UseShellExecute = true, WorkingDirectory = targetDir });
            }
            catch { }
        }

        void AskRemove()
        {
            if (busy) return;
            if (!removeArmed)                       // первый клик предупреждает, второй удаляет
            {
                removeArmed = true;
                ui.ShowMessage(false, Texts.RemoveTitle, Texts.RemoveAgain);
                return;
            }
            // Reached on the second click, or on the first click after a failed removal.
            StartRemove();
        }

        // ---- удаление --------------------------------------------------

        async void StartRemove()
        {
            if (busy) return;
            string target = dir;
            // The exe path is worked out once from the target and passed to Running.Close in the
            // first step, before any files are removed.
            string exe = Install.ExeIn(target);
            busy = true; SetCloseEnabled(false);
            ui.EnterProgress("Удаляю…", Texts.RemoveSteps);
            string left = null;
            bool ok = false;

            try
            {
                await Step(0, () => Running.Close(exe, false, "Удалить ValvaVex"));
                await Step(1, () => Removal.ProgramAndShortcuts(target));
                // Traces returns a description of leftovers it couldn't delete, or null; a
                // non-null value is added to the Done text.
                await Step(2, () => left = Removal.Traces());
                await Step(3, () => Removal.Verify(target));
                ok = true;
                ExitCode = 0;
                // Самоудаление — только если эта копия живёт в этой папке.
                if (PathUtil.Same(Places.SelfExe, Install.CopyIn(target)))
                    RemovedFrom = target;
            }
            catch (PlayerFacingException e) { BackToMain(e.Title, e.Action); removeArmed = true; }
            catch (Exception e)             { BackToMain("Не удалось удалить ValvaVex.", e.Message); removeArmed = true; }
            finally { busy = false; SetCloseEnabled(true); }

            if (!ok) return;
            await Task.Delay(Motion.Enabled ? 300 : 0);
            opensApp = false;
            ui.EnterDone(Texts.RemovedTitle,
                         Texts.RemovedText
                         + (left != null ? " Часть загрузок Windows не дала удалить — их можно стереть вручную: " + left + "." : ""),
                         "Закрыть");
        }

        /// <summary>Один шаг процесса: работа идёт в фоне, шаг длится не меньше 420 мс, чтобы не мигать.</summary>
        async Task Step(int index, Action work)
        {
            ui.StepStarted(index);
            var sw = Stopwatch.StartNew();
            await Task.Run(work);
            int left = (Motion.Enabled ? 420 : 0) - (int)sw.ElapsedMilliseconds;
            if (left > 0) await Task.Delay(left);
            ui.StepDone(index);
            if (Motion.Enabled) await Task.Delay(120);       // пауза между галочками
        }

        void BackToMain(string title, string action)
        {
            Refresh();                               // могло стать уже установленной
            ui.EnterMain();
            ui.ShowMessage(true, title, action);
        }

        void SetCloseEnabled(bool on) => ui.El<Button>("CloseBtn").IsEnabled = on;
    }

    /// <summary>
    /// Result of DetectWorkBridge: the slug folder name, the version folder that holds the ready
    /// marker, and the link to open after the update.
    /// </summary>
    public sealed class WorkBridge
    {
        public string Slug, VersionDir, AfterLink;
    }

    public static class Program
    {
        /// <summary>
        /// A flag matches only as a whole argument, /key or --key, ignoring case; forms like
        /// /key:value don't match.
        /// </summary>
        static bool Has(string[] args, string key) =>
            args.Any(a => string.Equals(a, "/" + key, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(a, "--" + key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Безопасный «после обновления» URL: valvavex://… только из латиницы, цифр и / - _ . ,
        /// не длиннее 160 символов.
        /// </summary>
        public static bool IsSafeAfterLink(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 160) return false;
            if (!s.StartsWith("valvavex://", StringComparison.OrdinalIgnoreCase)) return false;
            for (int i = "valvavex://".Length; i < s.Length; i++)
            {
                char c = s[i];
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '/' || c == '-' || c == '_' || c == '.'))
                    return false;
            }
            return s.Length > "valvavex://".Length;
        }

        /// <summary>Достаёт значение после /after или --after.</summary>
        public static string ParseAfterArg(string[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i] ?? "";
                if (a.StartsWith("/after:", StringComparison.OrdinalIgnoreCase)
                    || a.StartsWith("--after:", StringComparison.OrdinalIgnoreCase))
                {
                    string v = a.Substring(a.IndexOf(':') + 1);
                    return IsSafeAfterLink(v) ? v : null;
                }
                if (string.Equals(a, "/after", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a, "--after", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length) return IsSafeAfterLink(args[i + 1]) ? args[i + 1] : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Рабочий мост: установщик запущен из папки files/ версии с меткой ready внутри папки slug,
        /// а установленная программа живёт в другом месте.
        /// Возвращает (slug, versionDir, afterLink). null — обычный сценарий.
        /// </summary>
        public static WorkBridge DetectWorkBridge(string selfExe, bool hasUninstall, bool hasUpdate)
        {
            // An explicit update, or running as the installed copy, rules out a bridge, and
            // without a registered install there is nothing to update.
            if (hasUpdate || Installed.SelfIsCopy || string.IsNullOrEmpty(selfExe)) return null;

            var reg = Installed.Read();                      // без установленной программы моста нет
            if (reg == null) return null;

            try
            {
                string files = Path.GetDirectoryName(Path.GetFullPath(selfExe));
                if (string.IsNullOrEmpty(files)) return null;
                if (!string.Equals(Path.GetFileName(files), "files", StringComparison.OrdinalIgnoreCase))
                    return null;

                string verDir = Path.GetDirectoryName(files);
                if (string.IsNullOrEmpty(verDir) || !File.Exists(Path.Combine(verDir, "ready"))) return null;

                string appDir = Path.GetDirectoryName(verDir);
                if (string.IsNullOrEmpty(appDir)) return null;

                string slug = Path.GetFileName(appDir);
                if (string.IsNullOrEmpty(slug) || slug.Length > 100) return null;
                if (string.Equals(slug, "_app", StringComparison.OrdinalIgnoreCase)) return null;
                if (!IsSlug(slug)) return null;

                // Реестр указывает на эту же папку — значит, это установленная копия, а не мост.
                if (PathUtil.Same(verDir, reg.Dir) || PathUtil.Same(appDir, reg.Dir))
                    return null;
                // With /uninstall the link opens the game instead of installing it; Main still
                // gives a found bridge priority over /uninstall and runs an update.
                return new WorkBridge { Slug = slug, VersionDir = verDir,
                    AfterLink = (hasUninstall ? "valvavex://open/" : "valvavex://install/") + slug };
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Lowercase ASCII letters and digits, with '-' allowed after the first character; for
        /// example my-game2 passes, while My-game and -game fail.
        /// </summary>
        static bool IsSlug(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (!((s[0] >= 'a' && s[0] <= 'z') || (s[0] >= '0' && s[0] <= '9'))) return false;
            for (int i = 1; i < s.Length; i++)
            {
                var c = s[i];
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the ready marker so DetectWorkBridge no longer accepts this version folder; a
        /// missing marker or a failed delete is ignored.
        /// </summary>
        public static void ClearBridgeReady(string verDir)
        {
            if (string.IsNullOrEmpty(verDir)) return;
            try { string r = Path.Combine(verDir, "ready"); if (File.Exists(r)) File.Delete(r); } catch { }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            bool uninstall = Has(args, "uninstall");
            bool update = Has(args, "update");
            string after = ParseAfterArg(args);

            var bridge = DetectWorkBridge(Places.SelfExe, uninstall, update);
            // Order of priority: a bridge means Update; otherwise running as the installed copy,
            // or /uninstall, means Uninstall; then /update means Update; anything else means
            // Install.
            var mode = bridge != null ? Mode.Update
                     : Installed.SelfIsCopy || uninstall ? Mode.Uninstall
                     : update ? Mode.Update : Mode.Install;

            if (bridge != null && string.IsNullOrEmpty(after))
                after = bridge.AfterLink;          // после обновления откроем именно ту игру

            // A silent run happens only in Update mode, a bridge without /update included, and
            // returns before any WPF object is created.
            if (mode == Mode.Update && Has(args, "silent"))
                return RunSilentUpdate(Has(args, "tray"), Has(args, "nolaunch"), after, bridge != null ? bridge.VersionDir : null);

            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // Unhandled exceptions on the UI thread are shown and then swallowed, so the window
            // stays open.
            app.DispatcherUnhandledException += (s, e) =>
            {
                MessageBox.Show("Неожиданная ошибка: " + e.Exception.Message, "ValvaVex", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
            var win = new SetupWindow(mode, after, bridge != null ? bridge.VersionDir : null);
            // Blocks until the window closes, because the app shuts down when its main window
            // closes.
            app.Run(win);

            // Self-deletion is scheduled only after the window is gone, and only when RemovedFrom
            // was set.
            if (win.RemovedFrom != null) SelfDelete.Later(win.RemovedFrom);
            return win.ExitCode;
        }

        /// <summary>Тихое обновление без окна; запуск — если не передан nolaunch.</summary>
        public static int RunSilentUpdate(bool launchTray, bool noLaunch, string afterLink = null, string bridgeVersionDir = null)
        {
            try
            {
                var reg = Installed.Read();
                if (reg == null || string.IsNullOrEmpty(reg.Dir)) return 2;     // 2 = программу не обновили
                string target = reg.Dir;
                bool desk = Shortcut.IsOurs(Places.DesktopLink, reg.Exe);

                Payload.Verify();
                Install.CopyProgram(target, "Обновить");
                Install.Integrate(target, desk);
                Install.Verify(target, desk, "Обновить");
                ClearBridgeReady(bridgeVersionDir);
                if (!noLaunch) SetupWindow.LaunchApp(target, launchTray, afterLink);
                return 0;
            }
            catch { return 2; }
        }

        // ---- диагностика вёрстки ----

        static string Layout(Screens ui)
        {
            var list = new List<Dictionary<string, object>>();
            Walk(ui.Chrome, ui.Chrome, list);
            return System.Text.Json.JsonSerializer.Serialize(list, new System.Text.Json.JsonSerializerOptions
                { WriteIndented = false, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        static void Walk(DependencyObject node, Visual chrome, List<Dictionary<string, object>> list)
        {
            if (node is UIElement ue && ue.Visibility != Visibility.Visible) return;

            if (node is FrameworkElement fe && fe.ActualWidth > 0)
            {
                bool showsText = fe.Name.Length > 0 || fe is TextBlock || fe is Button;
                if (showsText)
                {
                    var r = fe == chrome
                        ? new Rect(0, 0, fe.ActualWidth, fe.ActualHeight)
                        : fe.TransformToAncestor(chrome).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                    var row = new Dictionary<string, object>
                    {
                        ["name"] = fe.Name, ["type"] = fe.GetType().Name,
                        ["x"] = Math.Round(r.X, 2), ["y"] = Math.Round(r.Y, 2),
                        ["w"] = Math.Round(r.Width, 2), ["h"] = Math.Round(r.Height, 2),
                    };
                    if (fe is TextBlock tb)
                    {
                        string text = new TextRange(tb.ContentStart, tb.ContentEnd).Text;
                        row["text"] = text;
                        row["font"] = tb.FontSize + "/" + tb.FontWeight.ToOpenTypeWeight() + " lh " + tb.LineHeight;
                        var runs = new List<Run>();
                        foreach (var il in tb.Inlines) AddRuns(il, runs);
                        double rw = 0;
                        foreach (var run in runs)
                            rw += new FormattedText(run.Text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                new Typeface(run.FontFamily, run.FontStyle, run.FontWeight, run.FontStretch), run.FontSize,
                                Brushes.White, 1.0).WidthIncludingTrailingWhitespace;
                        row["tw"] = Math.Round(rw, 2);
                    }
                    if (fe is Button b) row["text"] = b.Content as string ?? "";
                    list.Add(row);
                }
            }
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++) Walk(VisualTreeHelper.GetChild(node, i), chrome, list);
        }

        static void AddRuns(Inline inline, List<Run> runs)
        {
            if (inline is Run r) { runs.Add(r); return; }
            if (inline is Span s) foreach (var c in s.Inlines) AddRuns(c, runs);
        }
    }
}
