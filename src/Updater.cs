using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelreMex;

public enum State { NotInstalled, UpdateAvailable, Ready }

/// <summary>One game file as the server's manifest lists it.</summary>
public sealed class ManifestFile
{
    /// <summary>Path under the game folder, with '/' as the separator.</summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>The server's release: its version, a note for the player, where the files lie, and the files.</summary>
public sealed class Manifest
{
    public string Version { get; set; } = "";
    public string Note { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public List<ManifestFile> Files { get; set; } = [];
}

/// <summary>What a card's button does next, and the files that it still has to fetch.</summary>
public sealed class Plan
{
    public State State { get; init; }
    public string Version { get; init; } = "";
    public string Note { get; init; } = "";
    public List<ManifestFile> Todo { get; init; } = [];
    public long Bytes => Todo.Sum(f => f.Size);
}

/// <summary>A file to replace is held open, as a running game holds its own files.</summary>
public sealed class GameRunningException : IOException
{
    public string LockedFile { get; }

    public GameRunningException(string lockedFile) : base("The file is in use: " + lockedFile) =>
        LockedFile = lockedFile;
}

/// <summary>
/// Compares a game folder with the server's manifest and fetches what differs.
/// </summary>
public sealed class Updater
{
    public string ManifestUrl { get; set; } = "";

    /// <summary>The manifest of the last successful fetch.</summary>
    public Manifest? Manifest { get; private set; }

    public async Task<Manifest> FetchManifestAsync(CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        Manifest = await http.GetFromJsonAsync<Manifest>(ManifestUrl, JsonSerializerOptions.Web, ct)
            ?? throw new InvalidDataException("empty manifest: " + ManifestUrl);
        return Manifest;
    }

    public Plan BuildPlan(string folder, string? installedVersion, IProgress<double> progress, CancellationToken ct)
    {
        var m = Manifest ?? throw new InvalidOperationException("no manifest fetched");
        Plan Of(State state, List<ManifestFile> todo) => new() { State = state, Version = m.Version, Note = m.Note, Todo = todo };

        if (!Settings.LooksLikeGame(folder))
            return Of(State.NotInstalled, [.. m.Files]);
        // The version the launcher recorded is trusted without hashing; Verify clears it to force the scan.
        if (installedVersion == m.Version)
            return Of(State.Ready, []);
        var todo = new List<ManifestFile>();
        for (var i = 0; i < m.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = m.Files[i];
            var local = LocalPath(folder, file);
            if (!File.Exists(local) || new FileInfo(local).Length != file.Size
                || !string.Equals(Sha256(local), file.Sha256, StringComparison.OrdinalIgnoreCase))
                todo.Add(file);
            progress.Report((i + 1d) / m.Files.Count);
        }
        return Of(todo.Count > 0 ? State.UpdateAvailable : State.Ready, todo);
    }

    public async Task DownloadAsync(string folder, List<ManifestFile> todo,
        IProgress<(long Done, long Total, string File, double Speed, int Index, int Count)> progress, CancellationToken ct)
    {
        var m = Manifest ?? throw new InvalidOperationException("no manifest fetched");
        var baseUrl = m.BaseUrl.TrimEnd('/');
        var total = todo.Sum(f => f.Size);
        long done = 0;
        var clock = Stopwatch.StartNew();
        var lastReport = TimeSpan.Zero;
        var buffer = new byte[81920];
        void Report(ManifestFile file, int index) => progress.Report((done, total, file.Path,
            done / 1048576d / Math.Max(clock.Elapsed.TotalSeconds, 0.001), index, todo.Count));
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        for (var i = 0; i < todo.Count; i++)
        {
            var file = todo[i];
            var target = LocalPath(folder, file);
            // The file lands beside its target and takes its place only once its hash matches.
            var part = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var src = await http.GetStreamAsync(baseUrl + "/" + file.Path, ct))
                await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    int n;
                    while ((n = await src.ReadAsync(buffer, ct)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                        sha.AppendData(buffer, 0, n);
                        done += n;
                        // Reports are spaced out so that the UI thread is not flooded.
                        if (clock.Elapsed - lastReport < TimeSpan.FromMilliseconds(100))
                            continue;
                        lastReport = clock.Elapsed;
                        Report(file, i + 1);
                    }
                }
                if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("checksum mismatch: " + file.Path);
                if (IsLocked(target))
                    throw new GameRunningException(target);
                File.Move(part, target, true);
            }
            catch
            {
                try { File.Delete(part); } catch { }
                throw;
            }
            Report(file, i + 1);
        }
    }

    /// <summary>The first file of the plan that something holds open, or null.</summary>
    public static string? FirstLockedFile(string folder, IEnumerable<ManifestFile> todo) =>
        todo.Select(f => LocalPath(folder, f)).FirstOrDefault(IsLocked);

    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string LocalPath(string folder, ManifestFile file) =>
        Path.Combine(folder, file.Path.Replace('/', Path.DirectorySeparatorChar));

    private static bool IsLocked(string path)
    {
        if (!File.Exists(path))
            return false;
        try
        {
            using var exclusive = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }
}
