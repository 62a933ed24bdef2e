/*
 * The product's site as the app sees it: one HttpClient, whether this copy is the installed one,
 * and the catalogue. The catalogue is fetched from <Settings.Site>/api/app/catalog and saved as
 * cache/catalog.json (the setup's Removal reads the works' slugs there); offline, the saved copy
 * comes back with its time and Online = false.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace ValvaVex;

public static class Site
{
    public static readonly HttpClient Http = NewClient();

    /// <summary>
    /// This exe runs from the folder the setup registered (Software\ValvaVex, value Dir); false when
    /// that can't be read. Stats are kept and sent only by the installed copy.
    /// </summary>
    public static readonly bool Installed = IsInstalled();

    static string Saved => Path.Combine(Paths.Root, "cache", "catalog.json");

    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, Converters = { new NoNull() } };

    static HttpClient NewClient()
    {
        var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ValvaVex/" + App.Version);
        return http;
    }

    static bool IsInstalled()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\ValvaVex");
            return k?.GetValue("Dir") is string dir && Paths.Same(dir, AppContext.BaseDirectory);
        }
        catch { return false; }
    }

    public static async Task<(Catalog? Catalog, DateTime Fetched, bool Online)> Load()
    {
        try
        {
            var text = await Http.GetStringAsync(Settings.Current.Site.TrimEnd('/') + "/api/app/catalog");
            var c = Read(text);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Saved)!);
                File.WriteAllText(Saved + ".new", text);
                File.Move(Saved + ".new", Saved, true);
            }
            catch (Exception e) { Log.Write("запись каталога", e); }
            return (c, DateTime.Now, true);
        }
        catch (Exception e) { Log.Write("каталог", e); }
        // нет связи или сайт ответил не то — последний сохранённый каталог
        try
        {
            if (File.Exists(Saved)) return (Read(File.ReadAllText(Saved)), File.GetLastWriteTime(Saved), false);
        }
        catch (Exception e) { Log.Write("сохранённый каталог", e); }
        return (null, default, false);
    }

    static Catalog Read(string json) => JsonSerializer.Deserialize<Catalog>(json, Json) ?? throw new InvalidDataException("пустой каталог");

    /// <summary>A JSON null where a string stands reads as "".</summary>
    sealed class NoNull : JsonConverter<string>
    {
        public override bool HandleNull => true;
        public override string Read(ref Utf8JsonReader r, Type type, JsonSerializerOptions o) =>
            r.TokenType == JsonTokenType.Null ? "" : r.GetString() ?? "";
        public override void Write(Utf8JsonWriter w, string value, JsonSerializerOptions o) => w.WriteStringValue(value);
    }
}
