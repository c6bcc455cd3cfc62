using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace RallaDex;

/// <summary>Where a tool's download lives and how to know it arrived whole.</summary>
/// <param name="Url">may be relative to the catalog</param>
/// <param name="Size">bytes, 0 when unknown</param>
/// <param name="Sha256">hex; an empty one skips the check</param>
public sealed record ToolDownload(string Url = "", long Size = 0, string? Sha256 = null);

/// <summary>
/// What a tool leaves outside its own folder, for a purge to find: folders and files with
/// {appdata}-style placeholders, and the names of its start-with-Windows entries.
/// </summary>
public sealed class ToolLeftovers
{
    public List<string> Folders { get; set; } = [];
    public List<string> Files { get; set; } = [];
    public List<string> RunValues { get; set; } = [];
}

/// One entry of catalog.json.
public sealed class ToolInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Version { get; set; } = "";
    /// "#RRGGBB"
    public string Accent { get; set; } = "";
    /// The program's path inside the download; empty lets the installer look for one.
    public string? Exe { get; set; }
    public ToolDownload Download { get; set; } = new();
    public ToolLeftovers? Leftovers { get; set; }
    /// Announced but not out yet; a tool with neither this nor a download is "PC only".
    public bool Soon { get; set; }
    /// The logo, relative to the catalog like the download.
    public string? Icon { get; set; }

    public bool Downloadable => !string.IsNullOrWhiteSpace(Download.Url);
}

/// <summary>A catalog.json as read, with the place it was read from.</summary>
public sealed class Catalog
{
    public List<ToolInfo> Tools { get; set; } = [];
    /// A web address or a file path; relative urls inside resolve against it.
    public string Source { get; set; } = "";

    /// An absolute url comes back unchanged; a relative one is taken from the catalog's own place.
    public string Resolve(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out _)) return url;
        var full = new Uri(Catalogs.ToUri(Source), url);
        return full.IsFile ? full.LocalPath : full.AbsoluteUri;
    }
}

public static class Catalogs
{
    public const string Website = "https://lorvarel-studios.example/tools/catalog.json";

    /// One client for the whole Hub, as HttpClient is meant to be used.
    public static readonly HttpClient Http = new();

    /// A web address as it is; a file path, relative ones from the current folder, as a file Uri.
    public static Uri ToUri(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : new Uri(Path.GetFullPath(url));

    /// "512 KB", "3.4 MB", "1.2 GB".
    public static string Size(long bytes) =>
        bytes >= 1L << 30 ? (bytes / (double)(1L << 30)).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
        : bytes >= 1L << 20 ? (bytes / (double)(1L << 20)).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
        : (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";

    /// <summary>Reads catalog.json from a file or the web; null means the website.</summary>
    public static async Task<Catalog> LoadAsync(string? source, CancellationToken ct = default)
    {
        source ??= Website;
        var uri = ToUri(source);
        await using var stream = uri.IsFile ? File.OpenRead(uri.LocalPath) : await Http.GetStreamAsync(uri, ct);
        var catalog = await JsonSerializer.DeserializeAsync<Catalog>(stream, JsonSerializerOptions.Web, ct)
            ?? throw new InvalidDataException("The catalog is empty.");
        catalog.Source = source;
        return catalog;
    }
}
