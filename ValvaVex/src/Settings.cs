/*
 * The person's settings, kept in settings.json under Paths.Root. The JSON names are the member
 * names: the setup's Removal reads DownloadsDir from this file. A missing or unreadable file gives
 * the defaults; Save writes the whole object to a side file and moves it over, as Stats saves.
 */
using System.IO;
using System.Text.Json;

namespace ValvaVex;

public sealed class Settings
{
    static string FilePath => Path.Combine(Paths.Root, "settings.json");

    static readonly Lazy<Settings> Loaded = new(Load);
    public static Settings Current => Loaded.Value;

    /// <summary>Keep the build before the installed one, for a step back.</summary>
    public bool KeepPrevious { get; set; } = true;
    /// <summary>Game slug → the folder the person pointed at by hand.</summary>
    public Dictionary<string, string> ManualGames { get; set; } = new();
    /// <summary>Empty: the app's own downloads folder.</summary>
    public string DownloadsDir { get; set; } = "";
    /// <summary>Stats leave only when the person allows it.</summary>
    public bool SendStats { get; set; }
    /// <summary>The day the list of games was last sent, yyyy-MM-dd.</summary>
    public string LastGames { get; set; } = "";
    public bool NotifyVersions { get; set; } = true;
    /// <summary>Versions already announced: "v:&lt;slug&gt;" → version.</summary>
    public Dictionary<string, string> Told { get; set; } = new();
    /// <summary>The site's address; a stand-in is set here.</summary>
    public string Site { get; set; } = "https://product-site.example";

    static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) { Log.Write("настройки", e); }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllText(FilePath + ".new", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(FilePath + ".new", FilePath, true);
        }
        catch (Exception e) { Log.Write("запись настроек", e); }
    }
}
