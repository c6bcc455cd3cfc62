using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RallaDex;

/// <summary>A download under way: what its card shows, and what stops it.</summary>
public sealed class ToolJob
{
    public InstallProgress Progress { get; set; } = new("Starting", 0, 0);
    public CancellationTokenSource Cancel { get; } = new();
}

/// <summary>
/// One tool as a card shows it: its catalog entry and/or its installed record, taken together
/// at one moment. A fresh set is made for every redraw.
/// </summary>
public sealed class ToolView
{
    static readonly Dictionary<string, ImageSource?> Icons = [];

    public required string Id { get; init; }
    public required string Name { get; init; }
    public Color Accent { get; init; }
    /// Null when the catalog names no logo, or it couldn't be loaded.
    public ImageSource? Icon { get; init; }
    public ToolStatus Status { get; init; }
    public bool Running { get; init; }
    public InstalledTool? Installed { get; init; }
    /// Null for a tool that is installed but gone from the catalog.
    public ToolInfo? Info { get; init; }
    public ToolJob? Job { get; init; }

    /// Catalog order first, then what is installed but no longer listed.
    public static List<ToolView> All(Catalog? catalog, HubState state, IReadOnlyDictionary<string, ToolJob> jobs)
    {
        var infos = catalog?.Tools ?? [];
        var ids = infos.Select(t => t.Id).Concat(state.Installed.Keys).Distinct();
        return ids.Select(id => Make(catalog, infos.FirstOrDefault(t => t.Id == id),
            state.Installed.GetValueOrDefault(id), jobs.GetValueOrDefault(id))).ToList();
    }

    static ToolView Make(Catalog? catalog, ToolInfo? info, InstalledTool? installed, ToolJob? job)
    {
        var status = job != null ? ToolStatus.Working
            : installed != null
                ? !Installer.Exists(installed) ? ToolStatus.Broken
                : !installed.Linked && info != null && Newer(info.Version, installed.Version) ? ToolStatus.Update
                : ToolStatus.Installed
            : info!.Downloadable ? ToolStatus.Get
            : info.Soon ? ToolStatus.Soon
            : ToolStatus.Link;
        return new ToolView
        {
            Id = info?.Id ?? installed!.Id,
            Name = info?.Name ?? installed!.Name,
            Accent = Ui.ParseColor(info?.Accent ?? installed!.Accent),
            Icon = catalog != null && !string.IsNullOrWhiteSpace(info?.Icon) ? LoadIcon(catalog.Resolve(info.Icon)) : null,
            Status = status,
            Running = installed != null && Installer.IsRunning(installed),
            Installed = installed,
            Info = info,
            Job = job,
        };
    }

    /// Dotted versions compare by number; anything else by being different.
    static bool Newer(string offered, string have) =>
        Version.TryParse(offered, out var a) && Version.TryParse(have, out var b) ? a > b : offered != have;

    /// Loaded once per address; a web logo fills in when it arrives.
    static ImageSource? LoadIcon(string url)
    {
        if (Icons.TryGetValue(url, out var icon)) return icon;
        try { icon = new BitmapImage(Catalogs.ToUri(url)); }
        catch { icon = null; }
        return Icons[url] = icon;
    }
}
