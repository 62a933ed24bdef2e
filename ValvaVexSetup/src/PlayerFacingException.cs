/*
 * Carries a two-part message for the player, what went wrong and what to do about it, and holds
 * every fixed Russian text the window shows. The base Exception message joins Title and Action
 * with a space, so a logged exception keeps both halves, while the window can show them apart.
 * Texts groups the status lines, completion texts, removal confirmation, the error pairs for the
 * bundled files and the step lists. Locked and InUse build ready exceptions for the two errors
 * whose wording depends on the situation.
 */
namespace ValvaVexSetup;

/// <summary>
/// Текст для игрока и что именно ему сделать.
/// </summary>
internal class PlayerFacingException(string title, string action) : Exception($"{title} {action}")
{
    /// <summary>
    /// Title states the problem and Action the concrete next step, and the two are kept apart so
    /// the window can lay them out separately.
    /// </summary>
    public readonly string Title = title;
    public readonly string Action = action;
}

/// <summary>Всё, что человек видит на окне.</summary>
internal static class Texts
{
    public const string FreshStatus = "Ставится для вашей учётной записи, без прав администратора";

    /// <summary>
    /// DoneLaunch is for when the program opens right after setup, and DoneNoLaunch asks the player
    /// to open it themselves.
    /// </summary>
    public const string DoneLaunch = "ValvaVex установлен и сейчас откроется: найдёт ваши игры и покажет, что для них есть.";
    public const string StaysInGames = "Моды, фиксы, трейнеры и русификаторы останутся в играх.";
    public const string DoneNoLaunch = "ValvaVex установлен. Откройте его — он найдёт ваши игры и покажет, что для них есть.";

    public const string GoneStatus = "Программы здесь нет — уберу то, что от неё осталось";
    public const string RemoveTitle = "Удаление уберёт программу, её ярлыки, автозапуск и загрузки.";
    /// <summary>
    /// This is built from StaysInGames at compile time, so editing that constant changes this
    /// confirmation too.
    /// </summary>
    public const string RemoveAgain = StaysInGames + " Чтобы удалить, нажмите «Удалить ValvaVex» ещё раз.";
    public const string RemovedTitle = "ValvaVex удалён";
    public const string RemovedText = "Программа, её ярлыки, автозапуск и загрузки убраны. Моды, фиксы, трейнеры и русификаторы остались в играх.";

    // файлы рядом с установщиком не те или их нет

    public const string NoFilesTitle = "Рядом с установщиком нет папки ValvaVex_files с программой.";
    /// <summary>
    /// Title and action go in pairs, the same way as the Title and Action fields of
    /// PlayerFacingException.
    /// </summary>
    public const string NoFilesAction = "Распакуйте архив целиком (правой кнопкой по архиву → «Извлечь всё…») и запустите установщик из распакованной папки.";
    public const string DamagedTitle = "Программа в папке ValvaVex_files не та, с которой собран установщик.";
    public const string DamagedAction = "Она изменена или скачана не до конца — скачайте архив заново со страницы setup-page.example/app и распакуйте его целиком.";
    public const string DevTitle = "Это сборка для проверки: в неё не вписана сумма программы.";
    public const string DevAction = "Выпуск собирается командой tools\\build.ps1.";

    /// <summary>
    /// A null or empty version gives the bare phrase; otherwise the version follows after a space,
    /// so "1.2" gives "Здесь уже стоит ValvaVex 1.2".
    /// </summary>
    public static string InstalledStatus(string? version) =>
        "Здесь уже стоит ValvaVex" + (string.IsNullOrEmpty(version) ? "" : " " + version);

    public static string RemoveStatus(string? version) =>
        "Здесь стоит ValvaVex" + (string.IsNullOrEmpty(version) ? "" : " " + version);

    /// <summary>в выбранную папку без прав администратора не пишут — своя папка в профиле есть всегда</summary>
    public static PlayerFacingException Locked() => new(
        "Windows не даёт записывать в эту папку без прав администратора.",
        "Выберите кнопкой «Изменить» папку в своём профиле — например, ту, что была предложена сразу.");

    /// <summary>файл держит окно программы или её значок у часов</summary>
    public static PlayerFacingException InUse(bool install, string button) => new(
        "ValvaVex открыт и не закрылся сам, поэтому Windows не даёт " + (install ? "заменить" : "удалить") + " его файл.",
        "Закройте окно ValvaVex, а если он у часов — щёлкните его значок правой кнопкой и выберите «Выход». Затем нажмите «" + button + "» ещё раз.");

    /// <summary>Игрок быстро пробегает глазами, что происходит: шаги названы так, чтобы было понятно, что делается.</summary>
    public static readonly string[] InstallSteps =
    [
        "Проверяю файлы рядом с установщиком",
        "Копирую программу",
        "Создаю ярлыки",
        "Проверяю результат"
    ];

    /// <summary>
    /// Entries are shown in array order, and both lists end with the same checking step.
    /// </summary>
    public static readonly string[] RemoveSteps =
    [
        "Закрываю ValvaVex, если он открыт",
        "Убираю программу и ярлыки",
        "Убираю автозапуск и загрузки",
        "Проверяю результат"
    ];
}
