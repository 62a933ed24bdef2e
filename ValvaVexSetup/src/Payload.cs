/*
 * Describes the bundled program next to the setup as three files in a fixed order and checks them
 * against built-in SHA-256 sums before the target folder is touched. Verify stops at the first
 * problem in a fixed order: sums not filled in, then files missing, then content that differs.
 * Names and Sums are paired by index, so both arrays must keep the same length and order.
 * DirOverride moves the source folder, and every path is derived from Dir on each read.
 */
using System.IO;
using System.Security.Cryptography;

namespace ValvaVexSetup;

/// <summary>
/// Упакованная программа и суммы её файлов: проверяются до того, как тронут папку назначения.
/// </summary>
internal static class Payload
{
    /// <summary>
    /// The position here pairs each name with Sums at the same index, and FilesIn keeps this order.
    /// </summary>
    public static readonly string[] Names = [Brand.AppDllName, Brand.AppConfigName, Brand.AppExeName];

    /// <summary>
    /// <c>tools/build.ps1</c> их и вписывает, сразу после публикации.
    /// Пустое место тут — только сборка, которую собрали мимо скрипта.
    /// </summary>
    private static readonly string[] Sums =
    [
        "bf2f8d89b456119a3505611aed4f5595487018117a4feeb94cc791de1db106f5",
        "4928973aad2d1dc00e06488ebd5f89985a18e0d2abe7c0294b0ec7aa820ce08d",
        "d8ac06e83c782a9858b786ce5734f472afc2ea65eb7130e3a457df3f40ee8ba9"
    ];

    /// <summary>подставляется вместо папки рядом с установщиком</summary>
    internal static string? DirOverride;

    /// <summary>папка рядом с установщиком, из которой ставят и которую сверяют с ним</summary>
    public static string Dir => DirOverride ?? Path.Combine(AppContext.BaseDirectory, Brand.FilesFolder);

    public static string AppFile => Path.Combine(Dir, Brand.AppExeName);

    public static string[] AppFiles => FilesIn(Dir);

    /// <summary>
    /// A folder D:\x gives D:\x\ValvaVex.dll, D:\x\ValvaVex.runtimeconfig.json and
    /// D:\x\ValvaVex.exe, in that order.
    /// </summary>
    public static string[] FilesIn(string dir) => [.. Names.Select(n => Path.Combine(dir, n))];

    public static bool Present => AppFiles.All(File.Exists);

    /// <summary>
    /// Установка идёт только из папки, проверенной по суммам.
    /// </summary>
    public static void Verify()
    {
        // суммы не вписаны — сборка собрана мимо скрипта выпуска
        if (Sums.Any(x => x.Length == 0))
            throw new PlayerFacingException(Texts.DevTitle, Texts.DevAction);
        // Present only checks that the files exist; Matches then reads their content.
        if (!Present)
            throw new PlayerFacingException(Texts.NoFilesTitle, Texts.NoFilesAction);
        if (!Matches(Dir))
            throw new PlayerFacingException(Texts.DamagedTitle, Texts.DamagedAction);
    }

    /// <summary>
    /// Takes any folder, not only Dir, and returns false at the first file that is missing or whose
    /// sum differs from its paired entry in Sums.
    /// </summary>
    public static bool Matches(string dir)
    {
        var files = FilesIn(dir);
        for (var i = 0; i < files.Length; i++)
            if (!File.Exists(files[i]) || Sha256(files[i]) != Sums[i]) return false;
        return true;
    }

    public static string Sha256(string file)
    {
        using var s = File.OpenRead(file);
        // ToHexString gives uppercase hex, and it is lowered because the stored sums are lowercase
        // and the != comparison is ordinal.
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }
}
