/*
 * Tests each Hub job from start to finish: install, update, uninstall, link and launch. Each test
 * publishes a zip and a catalog.json into its own temporary site folder and loads the catalog
 * through Catalogs. It then runs Installer against a freshly loaded HubState. The outcome is
 * checked on disk and by loading HubState again, so what was saved is what gets asserted, not the
 * in-memory copy.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace RallaDex.Tests;

/// <summary>
/// Each job the way the Hub does it: the catalog read through Catalogs, Hub.json loaded and
/// saved, the Installer in between. Every test gets its own AppData, desktop and catalog folder.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own root, and Dispose
    /// deletes it.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("ralladex-").FullName;
    string Site => Path.Combine(_root, "site");
    string AppData => Path.Combine(_root, "config");
    static string ToolFolder => Path.Combine(Installer.ToolsRoot, "tool");

    public JobTests()
    {
        // These variables are process-wide. They are set here, before anything is published or
        // installed, so every path built afterwards falls inside this test's root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable("TLPHUB_DESKTOP", Path.Combine(_root, "desktop"));
        Directory.CreateDirectory(Site);
    }

    public void Dispose() => Directory.Delete(_root, true);

    static byte[] Zip(params string[] names)
    {
        using var bytes = new MemoryStream();
        // The inner using closes the archive before ToArray, so the bytes returned are a complete
        // zip and not one that was cut off.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            foreach (var name in names)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write("program");
            }
        return bytes.ToArray();
    }

    /// Puts the download and a catalog.json naming it by a relative url into the site folder.
    async Task<Catalog> Publish(byte[] zip, string version = "1.0", string? sha256 = null,
        ToolLeftovers? leftovers = null, string? source = null)
    {
        // The download is always named tool.zip, so a second Publish replaces the first copy.
        File.WriteAllBytes(Path.Combine(Site, "tool.zip"), zip);
        // The url is relative, so it has to be resolved against the catalog's own location. When
        // sha256 is left out, the real hex digest of the zip is used, which makes the download
        // check pass.
        var tool = new ToolInfo
        {
            Id = "tool", Name = "LORVAREL Tool", Version = version, Exe = "run.exe", Leftovers = leftovers,
            Download = new("tool.zip", zip.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(zip))),
        };
        File.WriteAllText(Path.Combine(Site, "catalog.json"),
            JsonSerializer.Serialize(new Catalog { Tools = [tool] }, JsonSerializerOptions.Web));
        // Passing source lets a test load the same files through another address, such as the HTTP
        // server.
        return await Catalogs.LoadAsync(source ?? Path.Combine(Site, "catalog.json"));
    }

    /// <summary>
    /// Always installs the catalog's first tool. An unused Progress is passed when the test doesn't
    /// watch progress.
    /// </summary>
    static Task<InstalledTool> Get(Catalog catalog, IProgress<InstallProgress>? progress = null) =>
        Installer.InstallAsync(catalog, catalog.Tools[0], HubState.Load(),
            progress ?? new Progress<InstallProgress>(), CancellationToken.None);

    /// <summary>
    /// Report adds the value to the list at once. Progress&lt;T&gt; would post it to a callback
    /// instead, so by the time the await finishes, the list holds every report.
    /// </summary>
    sealed class Recorder : IProgress<InstallProgress>
    {
        public readonly List<InstallProgress> Seen = [];
        public void Report(InstallProgress value) => Seen.Add(value);
    }

    [Fact]
    public async Task Get_from_a_file_catalog_lifts_the_one_folder_and_records_the_tool()
    {
        // Both entries sit under a single top folder, "Tool/", yet the asserts expect run.exe
        // directly inside the tool folder.
        var placed = await Get(await Publish(Zip("Tool/run.exe", "Tool/data/notes.txt")));

        Assert.True(File.Exists(Path.Combine(ToolFolder, "run.exe")));
        Assert.True(File.Exists(Path.Combine(ToolFolder, "data", "notes.txt")));
        var record = HubState.Load().Installed["tool"];
        Assert.Equal(("1.0", placed.Exe), (record.Version, record.Exe));
    }

    [Fact]
    public async Task Get_over_http_reports_progress_up_to_the_total()
    {
        // Binding to port 0 asks the OS for a free port. The port is read, then freed so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // This discarded task serves any path as a file from the site folder. It sets
        // ContentLength64 so the client knows the total size.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var bytes = File.ReadAllBytes(Path.Combine(Site, context.Request.Url!.AbsolutePath.TrimStart('/')));
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        var zip = Zip("run.exe");
        var progress = new Recorder();

        await Get(await Publish(zip, source: $"http://127.0.0.1:{port}/catalog.json"), progress);

        // Only Downloading reports are checked. In the last one, Done and Total both equal the zip
        // length and Fraction is 1.0.
        var last = progress.Seen.Last(p => p.Stage == "Downloading");
        Assert.Equal((zip.Length, zip.Length, 1.0), (last.Done, last.Total, last.Fraction));
        Assert.True(File.Exists(Path.Combine(ToolFolder, "run.exe")));
    }

    [Theory]
    [InlineData("damaged")]
    [InlineData("no program")]
    public async Task A_failed_update_leaves_the_old_copy_and_its_record(string fault)
    {
        await Get(await Publish(Zip("Tool/run.exe")));
        // "damaged" publishes a digest that cannot match its zip. "no program" publishes a zip
        // without run.exe.
        var update = fault == "damaged"
            ? await Publish(Zip("Tool/run.exe", "Tool/new.txt"), "2.0", sha256: "0123")
            : await Publish(Zip("Tool/notes.txt"), "2.0");

        await Assert.ThrowsAsync<InvalidDataException>(() => Get(update));

        Assert.True(File.Exists(Path.Combine(ToolFolder, "run.exe")));
        Assert.False(File.Exists(Path.Combine(ToolFolder, "new.txt")));
        Assert.Equal("1.0", HubState.Load().Installed["tool"].Version);
    }

    [Fact]
    public async Task Uninstall_removes_folder_and_record_and_purges_only_the_makers_settings()
    {
        var ours = Path.Combine(AppData, "LORVAREL Studios", "Tool");
        var theirs = Path.Combine(AppData, "Someone Else", "Tool");
        Directory.CreateDirectory(ours);
        Directory.CreateDirectory(theirs);
        // Both leftover folders are listed. Even so, the test expects only the one under the
        // maker's name to be removed.
        await Get(await Publish(Zip("run.exe"),
            leftovers: new() { Folders = ["{appdata}/LORVAREL Studios/Tool", "{appdata}/Someone Else/Tool"] }));
        var state = HubState.Load();

        // The returned list is empty when nothing was left behind.
        var stuck = Installer.Uninstall(state.Installed["tool"], state, purge: true);

        Assert.Empty(stuck);
        Assert.False(Directory.Exists(ToolFolder));
        Assert.Empty(HubState.Load().Installed);
        Assert.False(Directory.Exists(ours));
        Assert.True(Directory.Exists(theirs));
    }

    [Fact]
    public async Task Link_then_uninstall_leaves_the_program_where_it_was()
    {
        var exe = Path.Combine(_root, "mine", "run.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "program");
        var catalog = await Publish(Zip("run.exe"));

        Installer.Link(catalog.Tools[0], exe, HubState.Load());
        var state = HubState.Load();
        Assert.True(state.Installed["tool"].Linked);
        // purge is true, yet the linked file outside the tools folder must still be there
        // afterwards.
        Installer.Uninstall(state.Installed["tool"], state, purge: true);

        Assert.True(File.Exists(exe));
        Assert.Empty(HubState.Load().Installed);
    }

    [Fact]
    public async Task Run_starts_the_program_and_a_missing_one_throws()
    {
        var script = Path.Combine(_root, "run.sh");
        var marker = Path.Combine(_root, "ran");
        // The script creates the marker file when it runs, which shows the launch really started
        // it. It needs /bin/sh and Unix file modes.
        File.WriteAllText(script, $"#!/bin/sh\ntouch '{marker}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Installer.Link((await Publish(Zip("run.exe"))).Tools[0], script, HubState.Load());
        var tool = HubState.Load().Installed["tool"];

        Assert.True(Installer.Launch(tool));
        // Waits up to 100 × 50 ms = 5 s for the started process to create the marker.
        for (int i = 0; i < 100 && !File.Exists(marker); i++) await Task.Delay(50);
        Assert.True(File.Exists(marker));

        File.Delete(script);
        Assert.Throws<FileNotFoundException>(() => Installer.Launch(tool));
    }
}
