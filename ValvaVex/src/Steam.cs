/*
 * Finds the person's games: the catalogue games installed in Steam, then the folders picked by
 * hand. The Steam folder comes from Software\Valve\Steam (SteamPath), its libraries from
 * steamapps\libraryfolders.vdf, and each installed app from its steamapps\appmanifest_<id>.acf.
 * No Steam is an empty answer, never an error.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ValvaVex;

/// <summary>A game found on this computer.</summary>
public sealed class FoundGame
{
    public string Folder { get; set; } = "";
    /// <summary>Steam's build of the installed game; empty for a folder picked by hand.</summary>
    public string BuildId { get; set; } = "";
    public bool Manual { get; set; }
}

public static class Steam
{
    public static Dictionary<string, FoundGame> Find(IEnumerable<GameInfo> games) => Find(games, SteamDir());

    internal static Dictionary<string, FoundGame> Find(IEnumerable<GameInfo> games, string? steam)
    {
        var found = new Dictionary<string, FoundGame>();
        var apps = Apps(steam);
        foreach (var g in games)
            if (apps.TryGetValue(g.Steam, out var a) && Directory.Exists(a.Folder))
                found[g.Slug] = new FoundGame { Folder = a.Folder, BuildId = a.BuildId };
        // папка, указанная вручную, важнее найденной в Steam
        foreach (var (slug, dir) in Settings.Current.ManualGames)
            if (Directory.Exists(dir)) found[slug] = new FoundGame { Folder = dir, Manual = true };
        return found;
    }

    /// <summary>Every installed Steam app, for the weekly list in Stats.</summary>
    public static List<(long Id, string Name)> All() => All(SteamDir());

    internal static List<(long Id, string Name)> All(string? steam) =>
        Apps(steam).Select(a => (a.Key, a.Value.Name)).ToList();

    static string? SteamDir()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            return k?.GetValue("SteamPath") as string;
        }
        catch { return null; }
    }

    static Dictionary<long, (string Folder, string BuildId, string Name)> Apps(string? steam)
    {
        var apps = new Dictionary<long, (string, string, string)>();
        if (string.IsNullOrEmpty(steam)) return apps;
        try
        {
            foreach (var lib in Libraries(steam))
            {
                var steamapps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(steamapps)) continue;
                foreach (var acf in Directory.GetFiles(steamapps, "appmanifest_*.acf"))
                {
                    var v = Values(File.ReadAllText(acf));
                    if (long.TryParse(v.GetValueOrDefault("appid"), out var id) && v.TryGetValue("installdir", out var dir))
                        apps.TryAdd(id, (Path.Combine(steamapps, "common", dir), v.GetValueOrDefault("buildid", ""), v.GetValueOrDefault("name", "")));
                }
            }
        }
        catch (Exception e) { Log.Write("Steam", e); }
        return apps;
    }

    /// <summary>The Steam folder itself and every library path in libraryfolders.vdf.</summary>
    static IEnumerable<string> Libraries(string steam)
    {
        var libs = new List<string> { steam };
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\""))
            {
                var path = Regex.Unescape(m.Groups[1].Value);
                if (!libs.Any(l => Paths.Same(l, path))) libs.Add(path);
            }
        return libs;
    }

    /// <summary>The first value of each "key" "value" pair in a Valve KeyValues text.</summary>
    static Dictionary<string, string> Values(string text)
    {
        var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(text, "\"([^\"]+)\"[ \\t]+\"((?:[^\"\\\\]|\\\\.)*)\""))
            v.TryAdd(m.Groups[1].Value, Regex.Unescape(m.Groups[2].Value));
        return v;
    }
}
