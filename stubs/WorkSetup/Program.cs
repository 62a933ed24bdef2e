// Stands in for a work's own setup program. Started from the unpacked archive, it copies every file
// of the payload/ folder beside it into the game folder, keeping relative paths; with /uninstall it
// deletes those same files there, and the folders they leave empty.
using System.Text;

Console.OutputEncoding = Encoding.UTF8;
var payload = Path.Combine(AppContext.BaseDirectory, "payload");
var uninstall = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
Console.WriteLine(uninstall ? "Удаление работы" : "Установка работы");
var code = Run();
Console.WriteLine("Нажмите Enter, чтобы закрыть.");
Console.ReadLine();
return code;

int Run()
{
    if (!Directory.Exists(payload)) { Console.WriteLine("Нет папки " + payload); return 1; }
    Console.Write("Папка игры: ");
    var game = (Console.ReadLine() ?? "").Trim().Trim('"');
    if (game.Length == 0 || !Directory.Exists(game)) { Console.WriteLine("Нет такой папки: " + game); return 1; }
    foreach (var f in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
    {
        var rel = Path.GetRelativePath(payload, f);
        var to = Path.Combine(game, rel);
        if (uninstall)
        {
            if (!File.Exists(to)) continue;
            File.Delete(to);
            Console.WriteLine("Удалён " + rel);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to, true);
            Console.WriteLine("Скопирован " + rel);
        }
    }
    // Deepest folders first, so a parent is empty by the time it is checked.
    if (uninstall)
        foreach (var d in Directory.GetDirectories(payload, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
            var there = Path.Combine(game, Path.GetRelativePath(payload, d));
            if (Directory.Exists(there) && !Directory.EnumerateFileSystemEntries(there).Any()) Directory.Delete(there);
        }
    Console.WriteLine(uninstall ? "Готово: файлы работы удалены." : "Готово: файлы работы скопированы.");
    return 0;
}
