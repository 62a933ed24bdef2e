namespace ValvaVexSetup;

/// <summary>
/// Every string the install window shows the player.
/// </summary>
internal static class Texts
{
    // what the player sees on screen
    public const string FreshStatus = "Ставится для вашей учётной записи, без прав администратора";
    /// <summary>
    /// The texts shown after an install depend on whether the program is launched at the end.
    /// </summary>
    public const string DoneLaunch = "ValvaVex установлен и сейчас откроется: найдёт ваши игры и покажет, что для них есть.";
    public const string StaysInGames = "Моды, фиксы, трейнеры и русификаторы останутся в играх.";
    public const string DoneNoLaunch = "ValvaVex установлен. Откройте его — он найдёт ваши игры и покажет, что для них есть.";
    public const string GoneStatus = "Программы здесь нет — уберу то, что от неё осталось";
    public const string RemoveTitle = "Удаление уберёт программу, её ярлыки, автозапуск и загрузки.";
    public const string RemoveAgain = "Моды, фиксы, трейнеры и русификаторы останутся в играх. Чтобы удалить, нажмите «Удалить ValvaVex» ещё раз.";
    public const string RemovedTitle = "ValvaVex удалён";
    public const string RemovedText = "Программа, её ярлыки, автозапуск и загрузки убраны. Моды, фиксы, трейнеры и русификаторы остались в играх.";

    /// <summary>
    /// These repeat the wording Payload.Verify throws word for word. Change both together.
    /// </summary>
    public const string NoFilesTitle = "Рядом с установщиком нет папки ValvaVex_files с программой.";
    public const string NoFilesAction = "Распакуйте архив целиком (правой кнопкой по архиву → «Извлечь всё…») и запустите установщик из распакованной папки.";
    public const string DamagedTitle = "Программа в папке ValvaVex_files не та, с которой собран установщик.";
    public const string DamagedAction = "Она изменена или скачана не до конца — скачайте архив заново со страницы downloads.example/app и распакуйте его целиком.";
    public const string DevTitle = "Это сборка для проверки: в неё не вписана сумма программы.";
    public const string DevAction = "Выпуск собирается командой tools\\build.ps1.";

    /// <summary>
    /// An empty version leaves just "Здесь уже стоит ValvaVex", with no trailing space.
    /// </summary>
    public static string InstalledStatus(string version) =>
        "Здесь уже стоит ValvaVex" + (string.IsNullOrEmpty(version) ? "" : " " + version);

    public static string RemoveStatus(string version) =>
        "Здесь стоит ValvaVex" + (string.IsNullOrEmpty(version) ? "" : " " + version);

    public static PlayerFacingException Locked() => new(
        "Windows не даёт записывать в эту папку без прав администратора.",
        "Выберите кнопкой «Изменить» папку в своём профиле — например, ту, что была предложена сразу.");

    /// <summary>
    /// The button text is quoted back to the player, so it must match the caption actually on
    /// screen.
    /// </summary>
    public static PlayerFacingException InUse(bool install, string button) => new(
        "ValvaVex открыт и не закрылся сам, поэтому Windows не даёт " + (install ? "заменить" : "удалить") + " его файл.",
        "Закройте окно ValvaVex, а если он у часов — щёлкните его значок правой кнопкой и выберите «Выход». Затем нажмите «" + button + "» ещё раз.");

    /// <summary>
    /// Each step is shown in order as the install advances, and RemoveSteps plays the same role for
    /// removal.
    /// </summary>
    public static readonly string[] InstallSteps =
    {
        "Проверяю файлы рядом с установщиком",
        "Копирую программу",
        "Создаю ярлыки",
        "Проверяю результат",
    };

    public static readonly string[] RemoveSteps =
    {
        "Закрываю ValvaVex, если он открыт",
        "Убираю программу и ярлыки",
        "Убираю автозапуск и загрузки",
        "Проверяю результат",
    };
}
