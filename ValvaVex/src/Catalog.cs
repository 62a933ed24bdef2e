/*
 * The catalogue the site publishes: the games it knows and the works for them, read from its JSON
 * (camelCase names, matched without regard to case). Strings are never null: a JSON null reads as
 * an empty string, and a missing member keeps its empty default.
 */
using System.Text.Json;

namespace ValvaVex;

public sealed class Catalog
{
    public List<GameInfo> Games { get; set; } = new();
    public List<WorkInfo> Works { get; set; } = new();
    /// <summary>Where an order for a new work is written, and the page that takes it otherwise (Order.Write).</summary>
    public string OrderEmail { get; set; } = "";
    public string OrderPage { get; set; } = "";

    public GameInfo? GameOf(WorkInfo w) => Games.FirstOrDefault(g => g.Slug == w.Game);
    public IEnumerable<WorkInfo> WorksOf(GameInfo g) => Works.Where(w => w.Game == g.Slug);
}

public sealed class GameInfo
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Its Steam app id; 0 when it is not sold there.</summary>
    public long Steam { get; set; }
    /// <summary>File names in its folder by which a folder picked by hand is known as this game.</summary>
    public List<string> Files { get; set; } = new();
}

public sealed class WorkInfo
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>The slug of its game.</summary>
    public string Game { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Download { get; set; } = "";
    public long Size { get; set; }
    public List<Shot> Shots { get; set; } = new();
    /// <summary>The site's notes for the app as they came: "checked" (game builds it was checked with) and "done".</summary>
    public JsonElement App { get; set; }
    /// <summary>The files the work puts into the game folder, relative to it: by them it is found installed.</summary>
    public List<string> Files { get; set; } = new();
}

public sealed class Shot
{
    public List<ImgCopy> Set { get; set; } = new();
    public string Caption { get; set; } = "";
    public int W { get; set; }
    public int H { get; set; }
}

/// <summary>One rendition of an image, W pixels wide.</summary>
public sealed class ImgCopy
{
    public string Url { get; set; } = "";
    public int W { get; set; }
}

/// <summary>An image with its focal point, "50% 30%".</summary>
public sealed class ImageRef
{
    public List<ImgCopy> Set { get; set; } = new();
    public string? Focus { get; set; }
}
