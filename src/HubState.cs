using System.Text.Json;

namespace RallaDex;

/// <summary>A tool the Hub put on this PC, or a program it was shown the way to.</summary>
public sealed class InstalledTool
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Accent { get; set; } = "";
    /// Empty for a linked program.
    public string Version { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Exe { get; set; } = "";
    public DateTime InstalledAt { get; set; }
    /// The desktop shortcut the Hub made, if it made one.
    public string? Shortcut { get; set; }
    /// Copied from the catalog at install time, so a purge still works once the tool leaves it.
    public ToolLeftovers? Leftovers { get; set; }
    public bool Linked { get; set; }
}

/// <summary>Hub.json in App.DataDir: what is installed and the Settings.</summary>
public sealed class HubState
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerOptions.Web) { WriteIndented = true };
    static string FilePath => Path.Combine(App.DataDir, "Hub.json");

    /// By tool id.
    public Dictionary<string, InstalledTool> Installed { get; set; } = [];
    public bool DesktopShortcuts { get; set; }
    /// A catalog.json path or address; null means the website.
    public string? CatalogSource { get; set; }

    /// No Hub.json yet gives an empty state.
    public static HubState Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<HubState>(File.ReadAllText(FilePath), Options) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(App.DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
    }
}
