using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalreTor.Services;

/// <summary>Downloads a release from GitHub and puts it in place — and the way a failed or
/// interrupted update is undone. The rule behind all of it: an update can be rolled back
/// until it is finished, because one backup copy is kept for every file that differs.</summary>
public static class Updater
{
    public const string Repo = "PriroFen/garvalia-recomp";
    public const string ReleasesUrl = "https://github.com/" + Repo + "/releases";
    public const string ZipName = "GARVALIA-Recompiled-Windows.zip";
    public const string ManifestName = "release-manifest.txt";
    public const string ProgramName = "GARVALIA Recompiled Settings.exe";

    /// <summary>The released version, as printed everywhere a player reads it — always the
    /// same <c>x.y.z</c> the release has, never the internal 4-part build number.</summary>
    public static string CurrentText => Current.ToString(3);

    // The bundle's files sit under this folder in the zip.
    private const string Top = "GARVALIA Recompiled/";
    private const string ManifestPath = "files/" + ManifestName;

    /// <summary>Where updates come from. Overridable so an update can be tried before
    /// there is a release to fetch — point it at a local server holding
    /// <c>releases/latest</c> in GitHub's format.</summary>
    private static string LatestUrl =>
        Environment.GetEnvironmentVariable("GARVALIA_UPDATE_URL") is { Length: > 0 } url
            ? url
            : $"https://api.github.com/repos/{Repo}/releases/latest";

    /// <summary>An assembly version's fourth number is only bookkeeping (`0.3.5.0`), so it
    /// is dropped before any comparison — `0.3.5.0` is the same release as `0.3.5`.</summary>
    public static Version Current { get; } = Normalise(
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 1, 0));

    private static Version Normalise(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    // Downloads run for minutes, so there is no overall timeout — the callers bound each
    // request with a cancellation token instead.
    private static readonly HttpClient Http = MakeClient();

    private static HttpClient MakeClient() =>
        new()
        {
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("GARVALIARecompiled", CurrentText) } },
        };

    /// <summary>Like <see cref="Version.TryParse"/>, but a leading "v" is allowed —
    /// release tags always carry one.</summary>
    public static bool TryParseVersion(string tag, out Version version)
    {
        version = new Version(0, 0, 0);
        // Every leading v or V is trimmed, so "v0.4.1" parses as 0.4.1.
        if (!Version.TryParse(tag.Trim().TrimStart('v', 'V'), out var parsed)) return false;
        version = Normalise(parsed);
        return true;
    }

    /// <summary>
    /// The newest release, or null when there has never been one (GitHub says 404 for
    /// "latest" until then) or it carries no bundle. Throws when GitHub can't be asked
    /// at all.
    /// </summary>
    public static async Task<Release?> CheckAsync(CancellationToken cancel = default)
    {
        // The check is bounded to 20 seconds, while the caller's token can still cancel it sooner.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));

        using var request = new HttpRequestMessage(HttpMethod.Get, LatestUrl);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        using var response = await Http.SendAsync(request, timeout.Token);
        // Checked before EnsureSuccessStatusCode, because 404 here means no release yet rather
        // than a failure.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
        var data = doc.RootElement;
        var tag = Text(data, "tag_name");
        // A tag that isn't a version is treated the same as no release.
        if (!TryParseVersion(tag, out var version)) return null;

        string? zip = null;
        string? sha = null;
        long size = 0;
        if (data.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            foreach (var asset in assets.EnumerateArray())
            {
                // Only the asset named exactly ZipName counts. If several match, the last one
                // wins.
                if (Text(asset, "name") != ZipName) continue;
                zip = Text(asset, "browser_download_url");
                // A size of 0 means unknown, and the length check after downloading is then
                // skipped.
                size = asset.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0;
                var digest = Text(asset, "digest"); // "sha256:<64 hex>"
                // Without a "sha256:" digest, sha stays null and the checksum check is skipped.
                // [7..] drops the seven characters of the prefix.
                if (digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                    sha = digest[7..].ToLowerInvariant();
            }
        if (string.IsNullOrEmpty(zip)) return null;

        var page = Text(data, "html_url");
        return new Release(version, tag, Text(data, "body"), page.Length > 0 ? page : ReleasesUrl,
            zip, size, sha);
    }

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>Where a release's zip is downloaded to, inside the game's own data folder.</summary>
    public static string ZipPath(GameFolder folder) => Path.Combine(UpdateDir(folder), ZipName);

    /// <summary>
    /// Downloads the release's zip to <paramref name="path"/>, checking it on the way.
    /// Written under a ".part" name and renamed only once complete, so a failed or
    /// cancelled download never leaves a zip for <see cref="Apply"/> to mistake for a
    /// real one. <paramref name="progress"/> gets (bytes so far, total bytes).
    /// </summary>
    public static async Task DownloadAsync(Release release, string path,
        Action<long, long> progress, CancellationToken cancel = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var part = path + ".part";
        try
        {
            using var response = await Http.GetAsync(release.ZipUrl,
                HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            // When neither the release nor the response gives a length, total is 0 and progress
            // receives 0 as the total.
            var total = release.ZipSize > 0 ? release.ZipSize : response.Content.Headers.ContentLength ?? 0;

            await using var input = await response.Content.ReadAsStreamAsync(cancel);
            await using var output = File.Create(part);
            var buffer = new byte[64 * 1024];
            long done = 0;
            while (true)
            {
                // A long download is normal; one that has gone quiet for 30 seconds is
                // a dead connection — without this a half-open socket hangs forever.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                stall.CancelAfter(TimeSpan.FromSeconds(30));
                int read;
                try { read = await input.ReadAsync(buffer, stall.Token); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    throw new UpdateException("download",
                        "The download stopped: nothing arrived for 30 seconds.");
                }
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                done += read;
                progress(done, total);
            }
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException("download", "The download stopped: " +
                (ex.StatusCode is { } code ? $"the server answered {(int)code}." : "no connection to the internet."));
        }
        catch (IOException ex) when (ex is not FileNotFoundException)
        {
            throw new UpdateException("download", "The download stopped: " + ex.Message);
        }

        // The streams were disposed at the end of the try block, so the file is complete on disk
        // before its size and hash are checked.
        var size = new FileInfo(part).Length;
        if (release.ZipSize > 0 && size != release.ZipSize)
            throw new UpdateException("damaged", $"The download is incomplete ({size:N0} of {release.ZipSize:N0} bytes).");
        if (release.Sha256 is not null && !HashFile(part).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("damaged", "The download was damaged: it doesn't match the release's checksum.");

        File.Move(part, path, overwrite: true);
    }

    /// <summary>
    /// Installs a downloaded release: writes a journal first (so an interrupted update
    /// can be undone), puts each changed file in place — old copy kept, new one
    /// checked against the release's manifest — then marks the journal for the rebuild.
    /// Every file that differs is backed up, so <see cref="RollBack"/> can always take the
    /// update back. Returns whether the settings program itself changed: only a restart
    /// runs the new one.
    /// </summary>
    public static bool Apply(GameFolder folder, string zipPath, Release release, Action<double> progress)
    {
        // Every file the new version carries, and the manifest that lists them.
        using var bundle = OpenZip(zipPath);
        // Keys are case-insensitive to match the manifest's. A later zip entry with the same name
        // replaces an earlier one.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in bundle.Entries)
            if (e.FullName.StartsWith(Top, StringComparison.Ordinal) && !e.FullName.EndsWith('/'))
                entries[e.FullName[Top.Length..]] = e;
        if (!entries.TryGetValue(ManifestPath, out var manifestEntry))
            throw new UpdateException("damaged", "The download has no list of its files.");
        Dictionary<string, (string Hash, long Size)> wanted;
        using (var stream = manifestEntry.Open()) wanted = ReadManifest(stream);
        // An empty list, or one naming a file the zip lacks, is rejected before anything on disk
        // changes.
        if (wanted.Count == 0 || wanted.Keys.Any(p => !entries.ContainsKey(p)))
            throw new UpdateException("damaged", "The download is missing some of its files.");

        // What's on disk now, by the installed copy's own manifest — empty when there
        // is none.
        var installed = File.Exists(InstalledManifest(folder))
            ? ReadManifest(File.OpenRead(InstalledManifest(folder)))
            : new Dictionary<string, (string Hash, long Size)>();

        var journal = new UpdateJournal
        {
            From = CurrentText,
            To = release.Version.ToString(3),
            Tag = release.Tag,
            Notes = release.Notes,
            PageUrl = release.PageUrl,
            State = "applying",
        };
        // Files that already match the manifest get no journal entry, so they are neither unpacked
        // nor backed up.
        foreach (var (path, (hash, size)) in wanted)
        {
            var file = Full(folder, path);
            if (!File.Exists(file)) { journal.Entries.Add(new() { Path = path, Kind = "added" }); continue; }
            // The length is compared first, so a size mismatch spares hashing the file.
            if (new FileInfo(file).Length != size || !HashFile(file).Equals(hash, StringComparison.OrdinalIgnoreCase))
                journal.Entries.Add(new() { Path = path, Kind = "changed" });
        }
        // Only files the old manifest listed are removed, and only if they still exist.
        foreach (var path in installed.Keys.Where(p => !wanted.ContainsKey(p)))
            if (File.Exists(Full(folder, path))) journal.Entries.Add(new() { Path = path, Kind = "removed" });
        // The manifest rides along with the files it describes, so after the update it
        // still describes what's actually there — and so does a rollback of it.
        journal.Entries.Add(new()
        {
            Path = ManifestPath,
            Kind = File.Exists(InstalledManifest(folder)) ? "changed" : "added",
        });

        Log(folder, $"update {journal.From} -> {journal.To}: " +
            $"{journal.Entries.Count(e => e.Kind == "changed")} changed, " +
            $"{journal.Entries.Count(e => e.Kind == "added")} added, " +
            $"{journal.Entries.Count(e => e.Kind == "removed")} removed");
        // The journal is saved before any file on disk is touched. A crash from here on leaves a
        // record that RollBack can work from.
        SaveJournal(folder, journal);

        try
        {
            for (int i = 0; i < journal.Entries.Count; i++)
            {
                var entry = journal.Entries[i];
                var file = Full(folder, entry.Path);
                var staged = file + NewSuffix;

                // Unpack and check first — putting the new copy in its place takes no
                // time at all, so a bad download never gets far enough to matter.
                if (entry.Kind != "removed")
                    Extract(entries[entry.Path], staged, entry.Path == ManifestPath ? null : wanted[entry.Path].Hash);

                // This covers "changed" and "removed": both need the old copy kept.
                if (entry.Kind != "added" && File.Exists(file))
                {
                    // Set the old copy aside rather than deleting it, so RollBack can
                    // put it back exactly as it was.
                    var backup = Backup(folder, entry.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    // Overwrite replaces a backup left behind by an earlier attempt at the same
                    // update.
                    File.Move(file, backup, overwrite: true);
                }
                if (entry.Kind != "removed") File.Move(staged, file, overwrite: true);
                // For example, the 3rd of 12 entries reports 0.25. The manifest entry guarantees a
                // count of at least 1.
                progress((i + 1) / (double)journal.Entries.Count);
            }
        }
        catch (Exception ex)
        {
            Log(folder, "putting the files in place failed: " + ex);
            // Undo whatever was already moved, then drop the journal. The install is back to the
            // old version, so there is nothing left to roll back.
            RollBack(folder, journal);
            DeleteJournal(folder);
            throw ex is UpdateException u ? u : new UpdateException("other", "Couldn't put the new files in place: " + ex.Message);
        }

        // The journal stays, in "rebuild" rather than finished — finishing here would
        // mean a failed rebuild could never be taken back.
        journal.State = "rebuild";
        SaveJournal(folder, journal);

        // True when the program was changed, added or removed.
        return journal.Entries.Any(e => IsProgram(e.Path));
    }

    private static ZipArchive OpenZip(string path)
    {
        try { return ZipFile.OpenRead(path); }
        catch (InvalidDataException) { throw new UpdateException("damaged", "The download was damaged: it isn't a readable zip."); }
    }

    private static void Extract(ZipArchiveEntry entry, string path, string? hash)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The hash is computed while writing, so the file is never read a second time.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            using var stream = entry.Open();
            using var output = File.Create(path);
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
            }
        }
        catch (InvalidDataException) // the zip's own CRC didn't match
        {
            // The partial copy is removed so no unchecked file is left under the staged name.
            File.Delete(path);
            throw new UpdateException("damaged", "The download was damaged (" + entry.Name + " couldn't be unpacked).");
        }
        if (hash is not null && !Convert.ToHexStringLower(sha.GetHashAndReset()).Equals(hash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new UpdateException("damaged", "The download was damaged (" + entry.Name + " doesn't match its checksum).");
        }
    }

    /// <summary>
    /// Puts a journalled update back: every file the update changed or removed gets its
    /// old copy back out of the update's own backup folder, every file it added is moved
    /// aside. Safe to run again on the same journal.
    /// </summary>
    /// <returns>Whether the settings program itself was among the files put back.</returns>
    public static bool RollBack(GameFolder folder, UpdateJournal journal)
    {
        bool program = false;
        // Reverse order undoes the last step first, mirroring the order Apply moved files in.
        foreach (var entry in journal.Entries.AsEnumerable().Reverse())
        {
            var file = Full(folder, entry.Path);
            var backup = Backup(folder, entry.Path);
            TryDelete(file + NewSuffix); // a half-finished copy, or one another rollback left behind
            if (entry.Kind == "added")
            {
                // Added files are moved aside rather than deleted; CleanUp removes them on the
                // next start.
                if (File.Exists(file)) MoveAside(folder, file);
            }
            else if (File.Exists(backup))
            {
                if (File.Exists(file)) MoveAside(folder, file);
                // No overwrite is needed: any file at this path was just moved aside.
                File.Move(backup, file);
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
                program |= IsProgram(entry.Path);
            }
            // A file whose backup is gone was already put back by an earlier attempt.
        }
        Log(folder, $"update {journal.From} -> {journal.To} undone");
        // Backups are consumed by File.Move, and the folder goes once the loop ends. A second run
        // finds no backups and leaves restored files alone, which is what makes it repeatable.
        TryDeleteDir(Path.Combine(UpdateDir(folder), "backup"));
        return program;
    }

    /// <summary>The update is finished: drop the backup, the downloaded zip and the
    /// journal. From here on, the update can no longer be taken back.</summary>
    public static void Finish(GameFolder folder)
    {
        TryDeleteDir(Path.Combine(UpdateDir(folder), "backup"));
        TryDelete(ZipPath(folder));
        DeleteJournal(folder);
    }

    /// <summary>Housekeeping at settings start.</summary>
    public static void CleanUp(GameFolder folder)
    {
        // Files a rollback moved aside are no longer needed.
        TryDeleteDir(Path.Combine(UpdateDir(folder), "aside"));
        if (LoadJournal(folder) is null)
        {
            // No journal means no update is in progress, so leftover downloads can go.
            TryDelete(ZipPath(folder) + ".part"); // an update that never started
            TryDelete(ZipPath(folder));           // an update finished on a past start
        }
    }

    /// <summary>
    /// Starts the settings program anew after an update changed it: a new process from
    /// the same folder.
    /// </summary>
    public static void Restart(GameFolder folder)
    {
        var program = Path.Combine(folder.Root, ProgramName);
        // If the program isn't at the root, the running process's own path is used instead.
        if (!File.Exists(program)) program = Environment.ProcessPath ?? program;
        Process.Start(new ProcessStartInfo(program) { UseShellExecute = true, WorkingDirectory = folder.Root });
    }

    // ---------------------------------------------------------------------
    // Bookkeeping inside the game's own data folder.
    // ---------------------------------------------------------------------

    public static UpdateJournal? LoadJournal(GameFolder folder)
    {
        try
        {
            var path = JournalPath(folder);
            return File.Exists(path) ? JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(path)) : null;
        }
        catch { return null; } // unreadable == absent; nothing to roll back to
    }

    public static void SaveJournal(GameFolder folder, UpdateJournal journal)
    {
        Directory.CreateDirectory(UpdateDir(folder));
        var path = JournalPath(folder);
        // Written under a ".new" name and then moved over the old journal. A crash mid-write never
        // leaves a half-written journal, which LoadJournal would read as absent, losing the way
        // back.
        File.WriteAllText(path + ".new", JsonSerializer.Serialize(journal, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".new", path, overwrite: true);
    }

    public static void DeleteJournal(GameFolder folder) => TryDelete(JournalPath(folder));

    /// <summary>Updating needs a data folder apart from the program folder and the
    /// installed bundle's list of files to compare against.</summary>
    public static bool CanUpdate(GameFolder folder) =>
        folder.Data != folder.Root && File.Exists(InstalledManifest(folder));

    public static string LogPath(GameFolder folder) => Path.Combine(folder.LogsPath, "update.log");

    public static void Log(GameFolder folder, string line)
    {
        try
        {
            Directory.CreateDirectory(folder.LogsPath);
            // Timestamps use local time.
            File.AppendAllText(LogPath(folder), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { /* the log is a diagnostic, not load-bearing */ }
    }

    // path → (hash, size), from a manifest with one line per file: "<hash> <size> <path>"
    private static Dictionary<string, (string Hash, long Size)> ReadManifest(Stream stream)
    {
        var result = new Dictionary<string, (string, long)>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0 || line[0] == '#') continue;
            // Splitting into at most three parts keeps spaces inside the path. For example,
            // "<hash> 1024 sub dir/a.dll" gives the path "sub dir/a.dll".
            var parts = line.Split(' ', 3);
            // Lines whose size isn't a number, or whose path contains "..", are dropped. A
            // repeated path keeps its last line.
            if (parts.Length == 3 && long.TryParse(parts[1], out var size) && !parts[2].Contains(".."))
                result[parts[2]] = (parts[0], size);
        }
        return result;
    }

    private static bool IsProgram(string path) => path.Equals(ProgramName, StringComparison.OrdinalIgnoreCase);

    private const string NewSuffix = ".update-new";
    private static string UpdateDir(GameFolder folder) => Path.Combine(folder.Data, "update");
    private static string JournalPath(GameFolder folder) => Path.Combine(UpdateDir(folder), "journal.json");
    private static string InstalledManifest(GameFolder folder) => Path.Combine(folder.Root, "files", ManifestName);
    /// <summary>
    /// Manifest paths use '/', which is converted for the local file system.
    /// </summary>
    private static string Full(GameFolder folder, string path) => Path.Combine(folder.Root, path.Replace('/', Path.DirectorySeparatorChar));
    private static string Backup(GameFolder folder, string path) => Path.Combine(UpdateDir(folder), "backup", path.Replace('/', Path.DirectorySeparatorChar));

    // Each file goes into a folder of its own, so nothing set aside earlier is overwritten.
    private static void MoveAside(GameFolder folder, string path)
    {
        // "N" formats the GUID as 32 digits without dashes, giving a new folder on every call.
        var dir = Path.Combine(UpdateDir(folder), "aside", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.Move(path, Path.Combine(dir, Path.GetFileName(path)));
    }

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }

    private static void TryDeleteDir(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { /* best effort */ }
    }
}
