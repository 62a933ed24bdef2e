using System.IO;
using System.Security.Cryptography;

namespace ValvaVexSetup;

/// <summary>
/// Finds the ValvaVex_files folder this .exe ships with and verifies the program inside it.
/// </summary>
internal static class Payload
{
    /// <summary>
    /// Lower-case hex, compared exactly against the output of Sha256.
    /// </summary>
    const string ReleaseSha256 = "26af594f4b2f8179f7f19c9205798a5a403cb7808a4f663046eb57b93fb141dc";

    internal static string? DirOverride; // the self-tests point this at a copy it can damage

    public static string Dir => DirOverride ?? Path.Combine(AppContext.BaseDirectory, "ValvaVex_files");

    public static string AppFile => Path.Combine(Dir, "ValvaVex.exe");

    /// <summary>Whether the program is beside the installer at all.</summary>
    public static bool Present => File.Exists(AppFile);

    /// <summary>
    /// Runs before any folder, registry key or shortcut exists, so a missing or damaged
    /// release reaches the player as plain words, not a stack trace.
    /// </summary>
    public static void Verify()
    {
        // An empty checksum is checked first, before the files are looked at.
        if (ReleaseSha256.Length == 0)
            throw new PlayerFacingException(
                "Это сборка для проверки: в неё не вписана сумма программы.",
                "Выпуск собирается командой tools\\build.ps1.");

        if (!Present)
            throw new PlayerFacingException(
                "Рядом с установщиком нет папки ValvaVex_files с программой.",
                "Распакуйте архив целиком (правой кнопкой по архиву → «Извлечь всё…») и запустите установщик из распакованной папки.");

        // Both sides are lower-case hex, so a plain string comparison is enough.
        if (Sha256(AppFile) != ReleaseSha256)
            throw new PlayerFacingException(
                "Программа в папке ValvaVex_files не та, с которой собран установщик.",
                "Она изменена или скачана не до конца — скачайте архив заново со страницы downloads.example/app и распакуйте его целиком.");
    }

    public static string Sha256(string file)
    {
        using var s = File.OpenRead(file);
        // HashData reads the stream to its end. ToLowerInvariant matches the lower-case form of
        // the constant.
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }
}
