/*
 * Tests the file updater end to end against an HttpListener on a free loopback port.
 * FetchManifestAsync checks the manifest's hash. PrepareAsync downloads and verifies the changed
 * files and works out what to delete. LaunchUpdater writes a job, UpdateApplier applies it and can
 * roll it back, and the ledger version follows each step. A downloaded file whose hash does not
 * match is refused and removed from the stage folder. A table checks which verdict StartWatch
 * gives for the painted and marked flags.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Selmelin.Shared.Update;

namespace Selmelin.Tests.Update;

public sealed class FileUpdateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("selmelin-update-").FullName;
    private readonly BlobServer _server = new();
    private readonly FileUpdatePaths _paths;
    private readonly FileUpdater _updater;

    public FileUpdateTests()
    {
        _paths = new FileUpdatePaths("academy", Path.Combine(_root, "app"), Path.Combine(_root, "updates"));
        // Only URLs on this test server are accepted, and log output is discarded.
        _updater = new FileUpdater(_paths, u => u.StartsWith(_server.Url), _ => { });
        Directory.CreateDirectory(_paths.AppDir);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Update_swaps_changed_files_writes_ledger_and_rollback_restores()
    {
        // The installed 1.0.0 app has a.txt, keep.txt and old.txt, and the ledger records their
        // hashes.
        Put("a.txt", "old-a"); Put("keep.txt", "keep"); Put("old.txt", "old");
        LocalLedger.Build(Manifest("1.0.0", ("a.txt", "old-a"), ("keep.txt", "keep"), ("old.txt", "old")), _paths.AppDir)
            .Write(_paths.LedgerPath);
        // 2.0.0 changes a.txt, keeps keep.txt, adds sub/b.txt and drops old.txt.
        var json = Manifest("2.0.0", ("a.txt", "new-a"), ("keep.txt", "keep"), ("sub/b.txt", "new-b")).ToJson();
        _server.Files["/v2/manifest.json"] = json;
        _server.Files["/v2/a.txt"] = "new-a";
        _server.Files["/v2/sub/b.txt"] = "new-b";

        // The hash passed in is that of the exact manifest text being served.
        var manifest = await _updater.FetchManifestAsync(_server.Url + "v2/manifest.json", Sha(json), "2.0.0");
        var diff = await _updater.PrepareAsync(manifest, "1.0.0", null, "2.0.0");
        // Only changed or new files are downloaded; keep.txt has the same hash, so it is skipped.
        Assert.Equal(["a.txt", "sub/b.txt"], diff.ToDownload.Select(f => f.Path));
        Assert.Equal(["old.txt"], diff.ToDelete);

        _updater.LaunchUpdater("1.0.0", "2.0.0", diff.ToDownload.Select(f => f.Path).ToList(), diff.ToDelete, "app.exe", 60);
        // The job is read back from JobPath, where LaunchUpdater left it, and applied in this
        // process.
        var job = UpdateJob.Load(_paths.JobPath);
        UpdateApplier.Apply(job);

        Assert.Equal("new-a", Read("a.txt"));
        Assert.Equal("new-b", Read("sub/b.txt"));
        Assert.Equal("keep", Read("keep.txt"));
        Assert.False(File.Exists(Path.Combine(_paths.AppDir, "old.txt")));
        Assert.Equal("2.0.0", _updater.LedgerVersion);

        // Rollback restores a.txt and old.txt, removes the added sub/b.txt and returns the ledger
        // to 1.0.0.
        Assert.True(UpdateApplier.Rollback(job));
        Assert.Equal("old-a", Read("a.txt"));
        Assert.Equal("old", Read("old.txt"));
        Assert.False(File.Exists(Path.Combine(_paths.AppDir, "sub/b.txt")));
        Assert.Equal("1.0.0", _updater.LedgerVersion);
    }

    [Fact]
    public async Task Download_whose_hash_differs_from_manifest_is_refused_and_deleted()
    {
        var json = Manifest("2.0.0", ("a.txt", "promised")).ToJson();
        _server.Files["/v2/manifest.json"] = json;
        _server.Files["/v2/a.txt"] = "tampered";

        // A manifest whose hash differs from the expected one is refused with an IOException.
        await Assert.ThrowsAsync<IOException>(() =>
            _updater.FetchManifestAsync(_server.Url + "v2/manifest.json", Sha("other"), "2.0.0"));

        var manifest = await _updater.FetchManifestAsync(_server.Url + "v2/manifest.json", Sha(json), "2.0.0");
        // a.txt is served with content other than what the manifest hashes, so preparing fails and
        // leaves no staged copy.
        await Assert.ThrowsAsync<IOException>(() => _updater.PrepareAsync(manifest, "1.0.0", null, "2.0.0"));
        Assert.False(File.Exists(Path.Combine(_paths.StageDir, "a.txt")));
    }

    [Theory]
    [InlineData(true, false, StartVerdict.Keep)]
    [InlineData(true, true, StartVerdict.Keep)]
    [InlineData(false, false, StartVerdict.Wait)]
    [InlineData(false, true, StartVerdict.Rollback)]
    public void StartWatch_keeps_painted_waits_unmarked_rolls_back_marked_unpainted(bool painted, bool marked, StartVerdict expected) =>
        Assert.Equal(expected, StartWatch.Judge(painted, marked));

    /// <summary>
    /// Each file's hash is computed from its text, so a manifest built here matches what the server
    /// serves for the same text.
    /// </summary>
    private UpdateManifest Manifest(string version, params (string Path, string Text)[] files) => new()
    {
        Version = version,
        BlobBaseUrl = _server.Url + "v2",
        Files = files.Select(f => new ManifestFile { Path = f.Path, Sha256 = Sha(f.Text) }).ToList()
    };

    private void Put(string rel, string text) => File.WriteAllText(Path.Combine(_paths.AppDir, rel), text);
    private string Read(string rel) => File.ReadAllText(Path.Combine(_paths.AppDir, rel));
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, matching the form ManifestFile.Sha256 carries.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private sealed class BlobServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public Dictionary<string, string> Files { get; } = new();
        public string Url { get; }

        public BlobServer()
        {
            // Binding port 0 lets the OS pick a free port, which the listener then takes once the
            // probe is released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The serve loop runs in the background until Dispose closes the listener.
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Files are looked up by absolute path, so keys need a leading slash, and anything
                // not found gets a 404.
                var found = Files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var text);
                ctx.Response.StatusCode = found ? 200 : 404;
                if (found) await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text!));
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
