// Stands in for the product's site: dotnet run --project stubs/Site -- [folder] [port]
// serves the folder (by default the sample data in stubs/Site/site) until Enter or Ctrl+C.
namespace ValvaVex.Stubs;

internal static class Program
{
    static int Main(string[] args)
    {
        var folder = args.Length > 0 ? args[0] : Sample();
        var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
        if (folder == null || !File.Exists(Path.Combine(folder, "catalog.json")))
        {
            Console.Error.WriteLine("No catalog.json in " + (folder ?? "site/ beside the program or the current directory"));
            return 1;
        }
        using var site = new StandInSite(folder, port);
        Console.WriteLine("Serving " + Path.GetFullPath(folder) + " at " + site.Address + " (Enter stops)");
        // Без консоли (запуск в фоне) ReadLine сразу отдаёт null — тогда служим, пока процесс не остановят.
        if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// The first site/ with a catalog.json found from the current directory or the program's folder upwards.
    static string? Sample()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                foreach (var s in new[] { Path.Combine(d.FullName, "site"), Path.Combine(d.FullName, "stubs", "Site", "site") })
                    if (File.Exists(Path.Combine(s, "catalog.json"))) return s;
        return null;
    }
}
