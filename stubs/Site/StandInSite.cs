// Stands in for the product's site: serves a folder on http://127.0.0.1:<port>/ with the catalogue
// (GET /api/app/catalog), each work's archive zipped from works/<slug>/ (GET /works/<slug>.zip),
// plain files such as screenshots, and the stats report (POST /api/app/report, kept in reports.log).
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace ValvaVex.Stubs;

public sealed class StandInSite : IDisposable
{
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    readonly string root;
    readonly HttpListener listener = new();
    readonly object reportGate = new();

    /// "http://127.0.0.1:<port>", without a trailing slash.
    public string Address { get; }

    /// Starts serving folder at once; port 0 takes a free loopback port.
    public StandInSite(string folder, int port = 0)
    {
        root = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        }
        Address = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Address + "/");
        listener.Start();
        _ = Loop();
    }

    public void Dispose() => listener.Close();

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await listener.GetContextAsync(); }
            catch (Exception) { return; }   // остановлен
            _ = Task.Run(() => Answer(c));
        }
    }

    void Answer(HttpListenerContext c)
    {
        var res = c.Response;
        try
        {
            var path = Uri.UnescapeDataString(c.Request.Url!.AbsolutePath);
            var get = c.Request.HttpMethod == "GET";
            if (get && path == "/api/app/catalog")
                Send(res, Encoding.UTF8.GetBytes(Catalog()), "application/json; charset=utf-8");
            else if (c.Request.HttpMethod == "POST" && path == "/api/app/report")
            {
                using var r = new StreamReader(c.Request.InputStream, Encoding.UTF8);
                var line = r.ReadToEnd().ReplaceLineEndings(" ");
                lock (reportGate) File.AppendAllText(Path.Combine(root, "reports.log"), line + "\n");
                Send(res, [], "text/plain");
            }
            else if (get && path.StartsWith("/works/") && path.EndsWith(".zip") && WorkDir(path[7..^4]) is { } dir)
                Send(res, Zip(dir), "application/zip");
            else if (get && Inside(Path.Combine(root, path.TrimStart('/'))) is { } file && File.Exists(file))
                Send(res, File.ReadAllBytes(file), Type(file));
            else
                res.StatusCode = 404;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); res.StatusCode = 500; }
        try { res.Close(); } catch (Exception) { }   // клиент мог уйти
    }

    static void Send(HttpListenerResponse res, byte[] body, string type)
    {
        res.ContentType = type;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body);
    }

    /// catalog.json with each work's download, size and sha256 taken from its zip, and image URLs made absolute.
    string Catalog()
    {
        var cat = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "catalog.json")))!;
        foreach (var w in cat["works"]?.AsArray() ?? [])
        {
            var slug = (string?)w?["slug"];
            if (slug == null || WorkDir(slug) is not { } dir) continue;
            var zip = Zip(dir);
            w!["download"] = Address + "/works/" + slug + ".zip";
            w["size"] = zip.Length;
            w["sha256"] = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
        }
        Absolute(cat);
        return cat.ToJsonString(Out);
    }

    void Absolute(JsonNode? n)
    {
        if (n is JsonArray a) foreach (var x in a) Absolute(x);
        if (n is not JsonObject o) return;
        foreach (var (k, v) in o.ToList())
            if (k == "url" && v is JsonValue u && u.TryGetValue(out string? s) && s.StartsWith('/')) o[k] = Address + s;
            else Absolute(v);
    }

    /// The folder works/<slug> when it exists; a slug naming any other folder gives null.
    string? WorkDir(string slug)
    {
        var works = Path.Combine(root, "works");
        var d = Path.GetFullPath(Path.Combine(works, slug));
        return Path.GetDirectoryName(d) == works && Directory.Exists(d) ? d : null;
    }

    /// The full path when it lies inside the served folder, else null.
    string? Inside(string p)
    {
        var full = Path.GetFullPath(p);
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// The work folder zipped in memory, entries relative to it, in a fixed order so that the same files give the same bytes.
    static byte[] Zip(string dir)
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                z.CreateEntryFromFile(f, Path.GetRelativePath(dir, f).Replace('\\', '/'));
        return ms.ToArray();
    }

    static string Type(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".json" => "application/json; charset=utf-8",
        ".txt" or ".log" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };
}
