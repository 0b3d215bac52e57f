/*
 * Drives Updater and NewsItem end to end against a LoopbackServer and a temporary game folder.
 * Each test publishes a manifest built from Release, optionally serving different file bytes,
 * fetches it, then plans or downloads into the folder and checks what is there. xUnit builds a new
 * instance per test, so every test gets its own server and folder, and Dispose removes both.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace TelreMex.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The release the manifest describes; both texts are ASCII, so their lengths equal their UTF-8
    /// byte counts.
    /// </summary>
    private static readonly Dictionary<string, string> Release = new()
    {
        ["system/l2.exe"] = "client build 2",
        ["system/data.dat"] = "data of version 2"
    };

    private readonly LoopbackServer _server = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("telremex-").FullName;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>Puts the release's manifest and files on the server, the files as <paramref name="served"/> has them.</summary>
    private async Task<Updater> PublishAsync(Dictionary<string, string>? served = null)
    {
        // Property names and hash hex are lower-case; the updater still matches them because it
        // reads with web JSON options and compares hashes ignoring case.
        var manifest = new
        {
            version = "2",
            note = "fixes",
            baseUrl = _server.Url + "files/",
            files = Release.Select(f => new
            {
                path = f.Key,
                size = Encoding.UTF8.GetByteCount(f.Value),
                sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Value))).ToLowerInvariant()
            })
        };
        _server.Files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        // The baseUrl ends in "files/"; DownloadAsync trims that slash and adds "/" plus the path,
        // so a fetch asks for "/files/system/l2.exe", the key stored here.
        foreach (var (path, text) in served ?? Release)
            _server.Files["/files/" + path] = Encoding.UTF8.GetBytes(text);
        var updater = new Updater { ManifestUrl = _server.Url + "manifest.json" };
        await updater.FetchManifestAsync(CancellationToken.None);
        return updater;
    }

    private string Local(string path) => Path.Combine(_folder, path.Replace('/', Path.DirectorySeparatorChar));

    private void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Local(path))!);
        File.WriteAllText(Local(path), text);
    }

    /// <summary>
    /// No installed version is passed, so every file of a folder that looks like a game is hashed.
    /// </summary>
    private Plan PlanFor(Updater updater, string? installedVersion = null) =>
        updater.BuildPlan(_folder, installedVersion, new Progress<double>(), CancellationToken.None);

    /// <summary>
    /// A Progress with no handler, for tests that do not look at reports.
    /// </summary>
    private static readonly Progress<(long Done, long Total, string File, double Speed, int Index, int Count)> NoProgress = new();

    [Fact]
    public async Task EmptyFolderIsNotInstalledAndFetchesEveryFile()
    {
        var plan = PlanFor(await PublishAsync());

        Assert.Equal(State.NotInstalled, plan.State);
        Assert.Equal("2", plan.Version);
        Assert.Equal(Release.Keys, plan.Todo.Select(f => f.Path));
        // With no system/l2.exe the whole release is planned: 14 + 17 = 31 bytes.
        Assert.Equal(Release.Values.Sum(v => v.Length), plan.Bytes);
    }

    [Fact]
    public async Task StaleFileIsTheOnlyUpdateUnlessTheVersionIsRecorded()
    {
        var updater = await PublishAsync();
        Write("system/l2.exe", Release["system/l2.exe"]);
        // l2.exe matches the manifest while data.dat differs, so only data.dat is left to fetch;
        // l2.exe also makes the folder look like a game.
        Write("system/data.dat", "data of version 1");

        var plan = PlanFor(updater);
        Assert.Equal(State.UpdateAvailable, plan.State);
        Assert.Equal(["system/data.dat"], plan.Todo.Select(f => f.Path));
        Assert.Equal("fixes", plan.Note);

        // A recorded version equal to the manifest's is trusted without hashing.
        var trusted = PlanFor(updater, "2");
        Assert.Equal(State.Ready, trusted.State);
        Assert.Empty(trusted.Todo);
    }

    [Fact]
    public async Task DownloadFillsTheFolderAndThePlanIsReady()
    {
        var updater = await PublishAsync();
        var todo = PlanFor(updater).Todo;
        var last = default((long Done, long Total, string File, double Speed, int Index, int Count));
        var progress = new SyncProgress(p => last = p);

        await updater.DownloadAsync(_folder, todo, progress, CancellationToken.None);

        foreach (var (path, text) in Release)
            Assert.Equal(text, File.ReadAllText(Local(path)));
        // The report after each file is not throttled, so after the last file Done equals Total
        // and Index equals the file count.
        Assert.Equal(last.Total, last.Done);
        Assert.Equal(todo.Count, last.Index);
        Assert.Equal(State.Ready, PlanFor(updater).State);
        Assert.Empty(Directory.GetFiles(_folder, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task FileWhoseHashDoesNotMatchLeavesTheTargetAlone()
    {
        // The served data.dat has the same 17 bytes as the real one but a different hash, so only
        // the checksum can catch it.
        var updater = await PublishAsync(new(Release) { ["system/data.dat"] = "tampered data, v2" });
        Write("system/l2.exe", Release["system/l2.exe"]);
        Write("system/data.dat", "data of version 1");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            updater.DownloadAsync(_folder, PlanFor(updater).Todo, NoProgress, CancellationToken.None));

        // The mismatch is thrown before File.Move, so the old file stays and the catch deletes the
        // .part.
        Assert.Equal("data of version 1", File.ReadAllText(Local("system/data.dat")));
        Assert.Empty(Directory.GetFiles(_folder, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task FileHeldOpenStopsTheDownloadAsGameRunning()
    {
        var updater = await PublishAsync();
        // A stale l2.exe and a missing data.dat put both files in the plan, l2.exe first.
        Write("system/l2.exe", "client build 1");
        var todo = PlanFor(updater).Todo;
        Assert.Null(Updater.FirstLockedFile(_folder, todo));

        // FileShare.Read conflicts with the FileShare.None open that IsLocked tries, so l2.exe
        // counts as held open while this stream lives.
        using (new FileStream(Local("system/l2.exe"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Assert.Equal(Local("system/l2.exe"), Updater.FirstLockedFile(_folder, todo));
            // l2.exe downloads and verifies, then the lock check throws before the move.
            var running = await Assert.ThrowsAsync<GameRunningException>(() =>
                updater.DownloadAsync(_folder, todo, NoProgress, CancellationToken.None));
            Assert.Equal(Local("system/l2.exe"), running.LockedFile);
        }
        // Once the stream is closed the old content is still there.
        Assert.Equal("client build 1", File.ReadAllText(Local("system/l2.exe")));
    }

    [Fact]
    public async Task ManifestFailureReachesTheCaller()
    {
        var updater = new Updater { ManifestUrl = _server.Url + "missing.json" };

        // The 404 surfaces as HttpRequestException, and since Manifest was never set, planning
        // refuses to run.
        await Assert.ThrowsAsync<HttpRequestException>(() => updater.FetchManifestAsync(CancellationToken.None));
        Assert.Throws<InvalidOperationException>(() => PlanFor(updater));
    }

    [Fact]
    public async Task NewsKeepsTheFirstItemsInOrder()
    {
        _server.Files["/news.json"] = JsonSerializer.SerializeToUtf8Bytes(
            new[] { "one", "two", "three", "four" }.Select(t => new { title = t }));
        // NewsItem.Url is static, so this points every later LoadAsync at this test's server.
        NewsItem.Url = _server.Url + "news.json";

        var news = await NewsItem.LoadAsync(3);

        Assert.Equal(["one", "two", "three"], news.Select(n => n.Title));
    }

    /// <summary>Reports on the calling thread, so the last report is seen once the download returns.</summary>
    private sealed class SyncProgress(Action<(long Done, long Total, string File, double Speed, int Index, int Count)> report)
        : IProgress<(long Done, long Total, string File, double Speed, int Index, int Count)>
    {
        public void Report((long Done, long Total, string File, double Speed, int Index, int Count) value) => report(value);
    }
}
