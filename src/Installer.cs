/*
 * Downloads, unpacks, places, launches and removes tools under the Hub's data folder, and records
 * each placed tool in HubState, which is saved after every change. InstallAsync streams the
 * download into a .part file while hashing it, checks the SHA256, unpacks into a "<id>.new"
 * staging folder, finds the program, then swaps the staging folder into Tools/<id> and records it.
 * The .part file and staging folder are cleared on success and failure alike. Uninstall can also
 * purge leftovers from FindLeftovers, which offers only listed paths that pass SafeFolder or
 * SafeFile, and only Run entries that point into the tool's folder. Shortcuts are written and read
 * through the WScript.Shell COM object.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace RallaDex;

/// <summary>Progress shown on the tool's own card: "Downloading 42%" and so on.</summary>
/// <param name="Done">bytes so far</param>
/// <param name="Total">0 when the size is unknown</param>
public sealed record InstallProgress(string Stage, long Done, long Total)
{
    /// <summary>Done of Total, from 0 to 1; negative while the size is unknown.</summary>
    public double Fraction => Total > 0 ? (double)Done / Total : -1;
}

/// <summary>
/// Lays each tool into its own folder under the Hub. Hub.json records what's there, so it keeps
/// working when a tool is thrown in without an installer. The person's own saves and settings
/// never live in those folders, which is what makes "Just remove it" genuinely harmless.
/// </summary>
public static class Installer
{
    /// <summary>
    /// The per-user startup key; FindLeftovers looks here for the value names a catalog entry
    /// lists.
    /// </summary>
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    /// <summary>
    /// Each downloaded tool ends up in ToolsRoot/&lt;id&gt;, and Uninstall deletes a folder only
    /// when it lies strictly below this root.
    /// </summary>
    public static string ToolsRoot => Path.Combine(App.DataDir, "Tools");
    /// <summary>
    /// Holds in-progress .part files, which InstallAsync's finally removes.
    /// </summary>
    static string DownloadsDir => Path.Combine(App.DataDir, "Downloads");

    /// <summary>
    /// Replaces any existing install with the same id and keeps that install's shortcut; it throws
    /// when the tool isn't downloadable, when it is open, or when the download fails its hash check
    /// or holds no program.
    /// </summary>
    public static async Task<InstalledTool> InstallAsync(Catalog catalog, ToolInfo tool, HubState state,
        IProgress<InstallProgress> progress, CancellationToken ct)
    {
        if (!tool.Downloadable) throw new InvalidOperationException(tool.Name + " can't be downloaded yet.");
        // running keeps the previous record, or null when there is none; it is checked again just
        // before the swap and supplies the old Shortcut.
        if (state.Installed.TryGetValue(tool.Id, out var running) && IsRunning(running))
            throw new InvalidOperationException(tool.Name + " is open. Close it first, then try again.");

        Directory.CreateDirectory(DownloadsDir);
        Directory.CreateDirectory(ToolsRoot);

        var url = catalog.Resolve(tool.Download.Url);
        // The version is in the name, so tool "notes" at version "1.2" downloads to
        // notes-1.2.part.
        var part = Path.Combine(DownloadsDir, tool.Id + "-" + tool.Version + ".part");
        // Staging sits beside the target under the same root, so the final Directory.Move is a
        // rename within one folder.
        var stage = Path.Combine(ToolsRoot, tool.Id + ".new");
        var target = Path.Combine(ToolsRoot, tool.Id);

        try
        {
            // The hash comes out of the same pass that writes the file, so the file is never read
            // back to check it.
            var hash = await DownloadAsync(url, part, tool.Download.Size, progress, ct);
            // A blank catalog hash skips the check; the case-insensitive compare matters because
            // DownloadAsync returns lowercase hex.
            if (!string.IsNullOrWhiteSpace(tool.Download.Sha256)
                && !hash.Equals(tool.Download.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download came through damaged (its fingerprint doesn't match). Try again.");

            progress.Report(new InstallProgress("Unpacking", 0, 0));
            await Task.Run(() =>
            {
                // Clears a stage folder left by an earlier failed run, so the extraction doesn't
                // collide with old files.
                DeleteFolder(stage);
                Directory.CreateDirectory(stage);
                // Anything that isn't a zip is treated as the program itself and copied in under
                // the name from FileNameFor.
                if (IsZip(part)) ZipFile.ExtractToDirectory(part, stage);
                else File.Copy(part, Path.Combine(stage, FileNameFor(tool, url)));

                // Zips made in Explorer wrap everything in one folder; bring it up a level.
                var inner = Directory.GetDirectories(stage);
                // Lifts only when the stage holds one folder and no files, so stage/Tool
                // v2/app.exe becomes stage/app.exe; the inner folder can't take the stage's name
                // while the stage exists, so it is parked at a sibling ".lift" path first.
                if (inner.Length == 1 && Directory.GetFiles(stage).Length == 0)
                {
                    var folder = inner[0];
                    var lift = stage + ".lift";
                    Directory.Move(folder, lift);
                    Directory.Delete(stage);
                    Directory.Move(lift, stage);
                }
            }, ct);

            // The path found here is under the stage folder and is rebased onto the target once
            // the stage has been moved.
            var exe = FindExe(stage, tool.Exe)
                ?? throw new InvalidDataException("The download for " + tool.Name + " has no program in it.");

            ct.ThrowIfCancellationRequested();
            // The tool may have been opened during the download; this check comes before the
            // target is deleted, so a running copy's folder is left alone.
            if (running != null && IsRunning(running))
                throw new InvalidOperationException(tool.Name + " is open. Close it first, then try again.");

            progress.Report(new InstallProgress("Finishing", 0, 0));
            await Task.Run(() =>
            {
                // Directory.Move fails when the destination exists, so the old version goes first.
                DeleteFolder(target);
                Directory.Move(stage, target);
            }, ct);

            // Exe keeps its path relative to the stage, so stage/bin/app.exe becomes
            // target/bin/app.exe.
            var placed = new InstalledTool
            {
                Id = tool.Id,
                Name = tool.Name,
                Accent = tool.Accent,
                Version = tool.Version,
                Folder = target,
                Exe = Path.Combine(target, Path.GetRelativePath(stage, exe)),
                InstalledAt = DateTime.Now,
                Shortcut = running?.Shortcut,
                Leftovers = tool.Leftovers,
            };
            // A shortcut is made when the previous install had one or desktop shortcuts are turned
            // on; MakeShortcut returns null on failure, which clears Shortcut.
            if (placed.Shortcut != null || state.DesktopShortcuts)
                placed.Shortcut = MakeShortcut(placed);

            // The record changes only after the files are in place, so any earlier throw leaves
            // the old record as it was.
            state.Installed[tool.Id] = placed;
            state.Save();
            return placed;
        }
        finally
        {
            // This also runs on success; by then the stage has become the target, so DeleteFolder
            // finds nothing there.
            TryDelete(part);
            DeleteFolder(stage);
        }
    }

    /// <returns>the SHA256 of what came down</returns>
    static async Task<string> DownloadAsync(string url, string file, long expected,
        IProgress<InstallProgress> progress, CancellationToken ct)
    {
        // File URIs are read straight from disk, with the file's length as the total; anything
        // else goes over HTTP.
        var uri = Catalogs.ToUri(url);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = expected;
        HttpResponseMessage? response = null;
        Stream source;
        if (uri.IsFile)
        {
            source = File.OpenRead(uri.LocalPath);
            total = source.Length;
        }
        else
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than held in memory.
            response = await Catalogs.Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            // The response is disposed before EnsureSuccessStatusCode throws, because the finally
            // below isn't reached yet.
            if (!response.IsSuccessStatusCode) { response.Dispose(); response.EnsureSuccessStatusCode(); }
            // Content-Length takes precedence over the catalog size; when both are missing or
            // zero, Total is 0 and Fraction reports -1.
            total = response.Content.Headers.ContentLength ?? expected;
            source = await response.Content.ReadAsStreamAsync(ct);
        }
        try
        {
            await using (var output = File.Create(file))
            {
                var buffer = new byte[128 * 1024];
                long done = 0;
                var tick = Stopwatch.StartNew();
                progress.Report(new InstallProgress("Downloading", 0, total));
                for (int read; (read = await source.ReadAsync(buffer, ct)) > 0;)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    hasher.AppendData(buffer, 0, read);
                    done += read;
                    // Progress is reported at most about once every 80 ms, however many buffers
                    // arrive.
                    if (tick.ElapsedMilliseconds > 80) { progress.Report(new InstallProgress("Downloading", done, total)); tick.Restart(); }
                }
                // Max lets the last report reach 1 even when more came than was announced: total
                // 1000 and done 1200 reports 1200 of 1200.
                progress.Report(new InstallProgress("Downloading", done, Math.Max(total, done)));
            }
        }
        finally
        {
            await source.DisposeAsync();
            response?.Dispose();
        }
        // Lowercase hex, 64 characters, to match the catalog's Sha256 text.
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    static bool IsZip(string file)
    {
        using var reader = File.OpenRead(file);
        // Only the first two bytes are checked, and a file of four bytes or fewer is never taken
        // as a zip.
        return reader.Length > 4 && reader.ReadByte() == 0x50 && reader.ReadByte() == 0x4B; // PK
    }

    static string FileNameFor(ToolInfo tool, string url)
    {
        // The catalog's Exe file name comes first, then the last segment of the URL path, then
        // "<id>.exe"; a URL ending in "/" falls through to the id.
        if (!string.IsNullOrWhiteSpace(tool.Exe)) return Path.GetFileName(tool.Exe);
        var fromUrl = Path.GetFileName(Catalogs.ToUri(url).LocalPath);
        return string.IsNullOrWhiteSpace(fromUrl) ? tool.Id + ".exe" : fromUrl;
    }

    /// <summary>Wherever the program ended up, preferring what the catalog named.</summary>
    static string? FindExe(string folder, string? wanted)
    {
        // The catalog's name counts only if it resolves inside the folder, so a name such as
        // "..\x.exe" is passed over.
        if (!string.IsNullOrWhiteSpace(wanted))
        {
            var exact = Path.GetFullPath(Path.Combine(folder, wanted));
            if (exact.StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase) && File.Exists(exact))
                return exact;
        }
        // Looks at the top level first, then at any depth; among several matches, the first one
        // the file system lists wins.
        return Directory.GetFiles(folder, "*.exe").FirstOrDefault()
            ?? Directory.GetFiles(folder, "*.exe", SearchOption.AllDirectories).FirstOrDefault();
    }

    static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    static string Programs => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    /// <summary>Fill in the {appdata}, {localappdata}, {desktop} and {programs} placeholders.</summary>
    static string? Expand(string? raw)
    {
        try
        {
            // Placeholders match in any case, %VARIABLES% are expanded next, and the result must
            // be rooted: "{appdata}/Tool" becomes a full path, a relative entry becomes null, and
            // any exception also gives null.
            var p = (raw ?? "").Replace("{appdata}", AppData, StringComparison.OrdinalIgnoreCase)
                .Replace("{localappdata}", LocalAppData, StringComparison.OrdinalIgnoreCase)
                .Replace("{desktop}", Desktop, StringComparison.OrdinalIgnoreCase)
                .Replace("{programs}", Programs, StringComparison.OrdinalIgnoreCase);
            p = Environment.ExpandEnvironmentVariables(p).Replace('/', Path.DirectorySeparatorChar);
            return Path.IsPathRooted(p) ? Path.GetFullPath(p) : null;
        }
        catch { return null; }
    }

    static bool Under(string path, string root)
    {
        // Strictly below root: with root C:\A, C:\A\B passes, while C:\A itself and C:\AB do not.
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        return path.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    static bool SafeFolder(string path)
    {
        // Only folders under the maker's own settings folders may go, and never the Hub's own.
        bool tools = Under(path, Path.Combine(AppData, "LORVAREL Studios")) || Under(path, Path.Combine(LocalAppData, "LORVAREL Studios"));
        var hub = Path.GetFullPath(App.DataDir);
        // Refuses the Hub folder itself, any folder containing it, and anything inside it.
        bool isHub = path.Equals(hub, StringComparison.OrdinalIgnoreCase) || Under(hub, path) || Under(path, hub);
        return tools && !isHub;
    }

    /// <summary>
    /// Allows a .lnk on the desktop or in the Start menu Programs folder, or any file whose folder
    /// passes SafeFolder; this uses the real desktop, not DesktopFolder.
    /// </summary>
    static bool SafeFile(string path) =>
        path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && (Under(path, Desktop) || Under(path, Programs))
            || SafeFolder(Path.GetDirectoryName(path) ?? "");

    /// <summary>What is still on this person's PC after the Hub has let go of a tool.</summary>
    public sealed record Leftover(string Description, Action Remove);

    /// <summary>
    /// The settings, shortcuts and startup entries a tool's own catalog entry lists. Empty for a
    /// linked program, and never the program's own files.
    /// </summary>
    public static List<Leftover> FindLeftovers(InstalledTool tool)
    {
        var found = new List<Leftover>();
        var listed = tool.Leftovers;
        // Linked tools and tools with no list get an empty list.
        if (listed == null || tool.Linked) return found;

        foreach (var raw in listed.Folders)
        {
            var path = Expand(raw);
            // Only paths that exist now are offered, so the list shows what is actually on the PC.
            if (path != null && Directory.Exists(path) && SafeFolder(path))
                found.Add(new Leftover("Settings and data: " + path, () => DeleteFolder(path)));
        }
        foreach (var raw in listed.Files)
        {
            var path = Expand(raw);
            if (path != null && File.Exists(path) && SafeFile(path))
                found.Add(new Leftover("Shortcut: " + path, () =>
                {
                    File.Delete(path);
                    // After the shortcut goes, its enclosing folder is removed too when it carries
                    // the maker's name and is now empty.
                    var dir = Path.GetDirectoryName(path);
                    if (dir != null && Path.GetFileName(dir).Equals("LORVAREL Studios", StringComparison.OrdinalIgnoreCase)
                        && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                }));
        }
        foreach (var name in listed.RunValues)
        {
            // Any registry error skips only that name; the key is opened read-only here and
            // writable only inside Remove.
            try
            {
                using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
                // A missing key, a missing value or a non-string value is skipped.
                if (run?.GetValue(name) is not string cmd) continue;
                var folder = Path.GetFullPath(tool.Folder);
                // "Our" entry, not somebody else's that happens to share the name.
                if (!cmd.Replace('/', '\\').Contains(folder.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase)) continue;
                found.Add(new Leftover("Starts with Windows: \"" + name + "\"",
                    () => { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true); k?.DeleteValue(name, false); }));
            }
            catch { }
        }
        return found;
    }

    /// <summary>
    /// Take the Hub's shortcut, folder and record off a tool; with purge, its listed leftovers too.
    /// Returns the leftovers that couldn't be removed.
    /// </summary>
    public static List<string> Uninstall(InstalledTool tool, HubState state, bool purge = false)
    {
        // Throws before anything changes, so an open tool is left untouched.
        if (IsRunning(tool))
            throw new InvalidOperationException(tool.Name + " is open. Close it first, then try again.");
        var stuck = new List<string>();
        if (purge && !tool.Linked)
            foreach (var leftover in FindLeftovers(tool))
            {
                // A failed removal is recorded by its description, and the remaining leftovers are
                // still tried.
                try { leftover.Remove(); }
                catch { stuck.Add(leftover.Description); }
            }
        if (tool.Shortcut != null) TryDelete(tool.Shortcut);
        // A linked tool's folder is never deleted, and neither is any folder outside ToolsRoot.
        if (!tool.Linked && Path.GetFullPath(tool.Folder).StartsWith(Path.GetFullPath(ToolsRoot) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            DeleteFolder(tool.Folder);
        state.Installed.Remove(tool.Id);
        state.Save();
        return stuck;
    }

    /// <summary>
    /// For a program already on this PC: it stays put and the Hub only remembers where it is.
    /// Removing it goes no further than the Hub's own shortcut.
    /// </summary>
    public static InstalledTool Link(ToolInfo tool, string file, HubState state)
    {
        // A linked tool gets an empty Version, its file's folder as Folder, and no shortcut.
        var placed = new InstalledTool
        {
            Id = tool.Id,
            Name = tool.Name,
            Accent = tool.Accent,
            Version = "",
            Exe = Path.GetFullPath(file),
            Folder = Path.GetDirectoryName(Path.GetFullPath(file)) ?? "",
            InstalledAt = DateTime.Now,
            Linked = true,
            Leftovers = tool.Leftovers,
        };
        state.Installed[tool.Id] = placed;
        state.Save();
        return placed;
    }

    public static bool Exists(InstalledTool tool) => File.Exists(tool.Exe);

    public static bool IsRunning(InstalledTool tool)
    {
        // Matches by process name alone, so any running process with the same file name counts;
        // targets that aren't .exe are never reported as running.
        if (!tool.Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        var name = Path.GetFileNameWithoutExtension(tool.Exe);
        var running = Process.GetProcessesByName(name);
        var any = running.Length > 0;
        // The process objects exist only to be counted and are disposed straight away.
        foreach (var p in running) p.Dispose();
        return any;
    }

    /// <returns>false when the person said no to Windows' on-screen question</returns>
    public static bool Launch(InstalledTool tool)
    {
        // The working directory is the program's own folder, falling back to the record's Folder.
        if (!File.Exists(tool.Exe)) throw new FileNotFoundException(tool.Name + " isn't where the Hub left it.", tool.Exe);
        try
        {
            var startInfo = new ProcessStartInfo(tool.Exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(tool.Exe) ?? tool.Folder };
            // UseShellExecute leaves the start, and any elevation prompt, to the shell; only
            // native error 1223 becomes false, and every other start failure propagates.
            Process.Start(startInfo)?.Dispose();
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false;
        }
    }

    /// <summary>The desktop, or the folder named by TLPHUB_DESKTOP when that is set.</summary>
    public static string DesktopFolder =>
        Environment.GetEnvironmentVariable("TLPHUB_DESKTOP") is { Length: > 0 } redir
            ? redir
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// The file is named after the tool, so two tools with the same name share one shortcut path.
    /// </summary>
    public static string DesktopShortcutPath(string name) => Path.Combine(DesktopFolder, name + ".lnk");

    public static string HubShortcutPath => DesktopShortcutPath("LORVAREL Tools Hub");

    /// <summary>True when the Hub's own desktop shortcut exists and still points at this copy.</summary>
    public static bool HubShortcutCurrent()
    {
        var exe = Environment.ProcessPath;
        // Compares the shortcut's target with this process's own path, ignoring case; an
        // unreadable shortcut counts as not current.
        return exe != null && File.Exists(HubShortcutPath) && string.Equals(ShortcutTarget(HubShortcutPath), exe, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Put the Hub's own shortcut out on the desktop.</summary>
    public static string? MakeHubShortcut()
    {
        var exe = Environment.ProcessPath;
        return exe == null ? null : MakeShortcut("LORVAREL Tools Hub", exe);
    }

    /// <summary>The program a shortcut opens, for noticing that it is pointing at the wrong thing. Null when it can't be read.</summary>
    public static string? ShortcutTarget(string path)
    {
        try
        {
            // WScript.Shell is late-bound through dynamic; CreateShortcut on an existing path
            // loads that .lnk so its target can be read.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(path);
            return (string)link.TargetPath;
        }
        catch { return null; }
    }

    public static string? MakeShortcut(InstalledTool tool) => MakeShortcut(tool.Name, tool.Exe);

    public static string? MakeShortcut(string name, string exe)
    {
        try
        {
            // Any shortcut already at this path is overwritten; a missing COM class or any failure
            // gives null.
            var dest = DesktopShortcutPath(name);
            if (Type.GetTypeFromProgID("WScript.Shell") is not { } shellType) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(dest);
            link.TargetPath = exe;
            link.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
            // Uses the first icon inside the program when the target is an .exe.
            if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) link.IconLocation = exe + ",0";
            link.Description = name + " (from LORVAREL Tools Hub)";
            link.Save();
            return dest;
        }
        catch { return null; }
    }

    static void TryDelete(string file)
    {
        // Failures are swallowed, so a locked file is simply left behind.
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    static void DeleteFolder(string folder)
    {
        // Clears read-only and other attributes first so the recursive delete doesn't fail on
        // them; up to five attempts are made, with waits of 250, 500, 750 and 1000 ms, and a fifth
        // failure propagates.
        if (!Directory.Exists(folder)) return;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    File.SetAttributes(f, FileAttributes.Normal);
                Directory.Delete(folder, true);
                return;
            }
            catch when (attempt < 4) { System.Threading.Thread.Sleep(250 * (attempt + 1)); }
        }
    }
}
