/*
 * Prepares a file-level update on the app side and hands the actual swap to a separate updater
 * process. FetchManifestAsync accepts a manifest only from a trusted URL whose bytes hash to the
 * given SHA-256 and whose version matches. PrepareAsync or PrepareRepairAsync then compares it
 * with the local ledger, downloads changed files into StageDir with a hash check on each, and
 * writes the manifest after them. LaunchUpdater writes a job file carrying every path and this
 * process's id, then starts the updater. MarkStarted and TakeLastResult write and read the
 * started-mark and result files named in that job. One static HttpClient serves every download.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selmelin.Shared.Update;

/// <summary>목록표와 장부를 견주어 바뀐 파일만 받아 두는 쪽.</summary>
public sealed class UpdateDiff
{
    /// <summary>
    /// Manifest entries whose local copy is missing or whose content differs from the expected
    /// hash.
    /// </summary>
    public List<ManifestFile> ToDownload { get; } = new();
    /// <summary>
    /// Ledger paths that no longer appear in the new manifest; filled only when a usable ledger
    /// exists.
    /// </summary>
    public List<string> ToDelete { get; } = new();
    /// <summary>
    /// Lets PrepareAsync return without touching StageDir when there is nothing to do.
    /// </summary>
    public bool IsEmpty => ToDownload.Count == 0 && ToDelete.Count == 0;
}

/// <summary>
/// 파일 단위 갈아 끼우기의 앱 쪽.
/// 목록표를 받아 지문을 확인하고, 장부와 다른 파일만 대기실(stage)에 받아 두고,
/// 작업표를 적어 갈아끼우는 프로그램을 켠다. 실제 교체는 그 프로그램이 UpdateApplier 로 한다.
/// </summary>
public sealed class FileUpdater(FileUpdatePaths paths, Func<string, bool> trusted, Action<string> log)
{
    /// <summary>
    /// Shared by all instances, with a ten-minute timeout for both manifest and file requests.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public FileUpdatePaths Paths { get; } = paths;
    /// <summary>
    /// Defaults to None, which leaves URLs unchanged; the trust check in DownloadVerifiedAsync runs
    /// on the rewritten URL.
    /// </summary>
    public FileLocator Locator { get; set; } = FileLocator.None;

    /// <summary>장부가 가리키는 판. 장부가 없으면 빈 글자.</summary>
    public string LedgerVersion => LoadLedger()?.Version ?? "";

    /// <summary>목록표를 받는다 — 믿는 주소, 본사 지문, 정해진 판이 모두 맞아야 한다.</summary>
    public async Task<UpdateManifest> FetchManifestAsync(string url, string sha256, string version)
    {
        // Trust is checked before any network access.
        if (!trusted(url)) throw new InvalidOperationException($"목록표 주소 거부 — {url}");
        // The expected hash must be exactly 64 hex characters in either case, so an empty or
        // missing hash refuses the manifest instead of skipping the check.
        if (sha256 is not { Length: 64 } || !sha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("목록표 지문 없음 — 지문 없는 목록표는 받지 않음");

        // The whole body is held in memory so the bytes that are hashed are the same bytes that
        // get parsed.
        var bytes = await Http.GetByteArrayAsync(url);
        // Hex produces lowercase, and the comparison ignores case, so an uppercase expected hash
        // still matches.
        if (!string.Equals(Hex(SHA256.HashData(bytes)), sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("목록표의 지문이 본사 지문과 다름");

        var manifest = UpdateManifest.Parse(System.Text.Encoding.UTF8.GetString(bytes));
        // Ordinal comparison: "1.2" and "1.2.0" count as different versions.
        if (manifest.Version != version)
            throw new InvalidDataException($"목록표의 판 {manifest.Version} 이 정해진 판 {version} 과 다름");
        log($"[FileUpdater] 목록표 {manifest.Version} · {manifest.Files.Count} 파일");
        return manifest;
    }

    /// <summary>
    /// 장부와 목록표를 견주어 받을 것·치울 것을 가리고, 받을 것을 대기실에 받아 둔다.
    /// 장부는 그 판이 지금 판과 같을 때만 믿는다. 믿을 장부가 없으면 파일 지문을 직접 구한다.
    /// </summary>
    public async Task<UpdateDiff> PrepareAsync(UpdateManifest manifest, string currentVersion, Action<string>? status, string label)
    {
        var ledger = LoadLedger();
        // A ledger written for another version is dropped, so every file gets hashed and ToDelete
        // stays empty.
        if (ledger is not null && ledger.Version != currentVersion) ledger = null;

        var diff = new UpdateDiff();
        // Ledger entries are matched by exact, case-sensitive path; if a path repeats, the first
        // entry wins.
        foreach (var file in manifest.Files)
            if (!InPlace(file.Path, file.Sha256, ledger?.Files.FirstOrDefault(l => l.Path == file.Path)))
                diff.ToDownload.Add(file);
        // Deletions come only from a trusted ledger, because it alone records what the installed
        // version contained.
        if (ledger is not null)
        {
            var wanted = manifest.Files.Select(f => f.Path).ToHashSet();
            // Example: ledger a.dll, b.dll and manifest a.dll, c.dll give ToDelete = [b.dll].
            diff.ToDelete.AddRange(ledger.Files.Select(f => f.Path).Where(p => !wanted.Contains(p)));
        }

        log($"[FileUpdater] {currentVersion} → {manifest.Version} · 받을 것 {diff.ToDownload.Count} · 치울 것 {diff.ToDelete.Count}");
        // An empty diff leaves the stage from any earlier run untouched.
        if (diff.IsEmpty) return diff;

        // Only changed files are downloaded, but the full manifest is written into the stage.
        await StageAsync(manifest, diff.ToDownload, status, label);
        return diff;
    }

    /// <summary>장부와 다른 파일을 찾아 대기실에 다시 받는다. 다 제자리면 null.</summary>
    public async Task<List<ManifestFile>?> PrepareRepairAsync(Action<string>? status)
    {
        var ledger = LoadLedger();
        // With no ledger there is nothing to compare against, so the result is null, the same as
        // when nothing is missing.
        if (ledger is null) return null;

        // Each entry is passed as its own ledger line, so a file whose size and modification time
        // still match counts as in place without hashing.
        var missing = ledger.Files.Where(f => !InPlace(f.Path, f.Sha256, f))
            .Select(f => new ManifestFile { Path = f.Path, Sha256 = f.Sha256 }).ToList();
        if (missing.Count == 0) return null;

        // The manifest is rebuilt from the ledger so the stage holds that version's full file list
        // and downloads use the ledger's BlobBaseUrl.
        var manifest = new UpdateManifest
        {
            Version = ledger.Version,
            BlobBaseUrl = ledger.BlobBaseUrl,
            Files = ledger.Files.Select(f => new ManifestFile { Path = f.Path, Sha256 = f.Sha256 }).ToList()
        };
        await StageAsync(manifest, missing, status, $"판({ledger.Version}) 되살리기");
        return missing;
    }

    /// <summary>작업표를 적고 갈아끼우는 프로그램을 켠다. 켰으면 true — 앱 종료는 부른 쪽이 한다.</summary>
    public bool LaunchUpdater(string fromVersion, string toVersion, List<string> files, List<string> deletions, string startExe, int watchSeconds)
    {
        var job = new UpdateJob
        {
            AppType = Paths.AppType,
            FromVersion = fromVersion,
            ToVersion = toVersion,
            AppDir = Paths.AppDir,
            StageDir = Paths.StageDir,
            PrevDir = Paths.PrevDir,
            LedgerPath = Paths.LedgerPath,
            ManifestPath = Paths.ManifestPath,
            Files = files,
            Delete = deletions,
            StartExe = startExe,
            WatchSeconds = watchSeconds,
            StartedMarkPath = Paths.StartedMarkPath,
            LogPath = Paths.LogPath,
            ResultPath = Paths.ResultPath,
            WaitPid = Environment.ProcessId
        };
        job.ClearStartedMark();
        Directory.CreateDirectory(Paths.UpdateFolder);
        // The job is written before the executable check, so a false return still leaves job.json
        // on disk.
        File.WriteAllText(Paths.JobPath, JsonSerializer.Serialize(job, UpdateJsonContext.Default.UpdateJob));

        // When the updater is missing the method returns false and the caller keeps running.
        if (!File.Exists(Paths.UpdaterExe))
        {
            log($"[FileUpdater] 갈아끼우는 프로그램 없음 — {Paths.UpdaterExe}");
            return false;
        }
        // The job path is quoted so spaces survive, and the process is started but not awaited.
        Process.Start(new ProcessStartInfo(Paths.UpdaterExe)
        {
            Arguments = $"\"{Paths.JobPath}\"",
            UseShellExecute = false,
            WorkingDirectory = Paths.UpdateFolder
        });
        log($"[FileUpdater] {fromVersion} → {toVersion} 갈아끼우기 시작 · {files.Count} 파일 · 치움 {deletions.Count}");
        return true;
    }

    public void CleanStage()
    {
        // Failures are only logged, so StageAsync and other callers carry on.
        try { if (Directory.Exists(Paths.StageDir)) Directory.Delete(Paths.StageDir, recursive: true); }
        catch (Exception ex) { log($"[FileUpdater] 대기실 비우기 실패 — {ex.Message}"); }
    }

    /// <summary>새 판이 켜졌다는 표를 남긴다 — 감시하는 쪽이 이 판 번호를 본다.</summary>
    public void MarkStarted(string version)
    {
        try
        {
            Directory.CreateDirectory(Paths.UpdateFolder);
            // Failures are logged, not thrown, so startup is not blocked.
            File.WriteAllText(Paths.StartedMarkPath, version);
        }
        catch (Exception ex) { log($"[FileUpdater] 켜짐 표 남기기 실패 — {ex.Message}"); }
    }

    /// <summary>지난 갈아끼우기의 결과를 한 번만 꺼낸다. 없으면 null.</summary>
    public string? TakeLastResult()
    {
        try
        {
            if (!File.Exists(Paths.ResultPath)) return null;
            var result = File.ReadAllText(Paths.ResultPath).Trim();
            // The file is deleted after reading, so a second call returns null.
            File.Delete(Paths.ResultPath);
            // A blank file counts as no result; any I/O error also yields null.
            return result.Length == 0 ? null : result;
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing, unreadable or malformed ledger is treated as absent, which pushes callers to
    /// hashing.
    /// </summary>
    private LocalLedger? LoadLedger()
    {
        try
        {
            return File.Exists(Paths.LedgerPath)
                ? JsonSerializer.Deserialize(File.ReadAllText(Paths.LedgerPath), UpdateJsonContext.Default.LocalLedger)
                : null;
        }
        catch { return null; }
    }

    /// <summary>장부 줄이 크기·수정 시각까지 맞으면 그대로 믿고, 아니면 파일 지문을 구해 본다.</summary>
    private bool InPlace(string rel, string sha256, LedgerFile? entry)
    {
        var info = new FileInfo(Path.Combine(Paths.AppDir, rel));
        if (!info.Exists) return false;
        // The fast path needs the ledger hash to equal the expected one and the size and UTC
        // last-write ticks to match; a file touched with the same content falls through to hashing
        // and still passes.
        if (entry is not null && string.Equals(entry.Sha256, sha256, StringComparison.OrdinalIgnoreCase)
            && entry.Size == info.Length && entry.MTimeTicks == info.LastWriteTimeUtc.Ticks)
            return true;
        return string.Equals(FileSha256(info.FullName), sha256, StringComparison.OrdinalIgnoreCase);
    }

    private async Task StageAsync(UpdateManifest manifest, List<ManifestFile> files, Action<string>? status, string label)
    {
        // Clearing first keeps leftovers from an earlier attempt out of the new stage.
        CleanStage();
        Directory.CreateDirectory(Paths.StageDir);
        // Downloads run one at a time; the first failure throws, leaves earlier files staged and
        // skips writing the manifest.
        for (var i = 0; i < files.Count; i++)
        {
            status?.Invoke($"{label} 받는 중... {i + 1}/{files.Count}");
            await DownloadVerifiedAsync(manifest.BlobBaseUrl, files[i]);
        }
        // Reached only after every file has been verified.
        File.WriteAllText(Paths.ManifestPath, manifest.ToJson());
    }

    /// <summary>한 파일을 대기실에 받는다. 지문이 목록표와 다르면 지우고 멈춘다.</summary>
    private async Task DownloadVerifiedAsync(string blobBaseUrl, ManifestFile file)
    {
        // Backslashes become slashes and each segment is escaped, e.g. "img\a b.png" becomes
        // "img/a%20b.png".
        var rel = string.Join('/', file.Path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
        var url = Locator.Resolve($"{blobBaseUrl.TrimEnd('/')}/{rel}");
        if (!trusted(url)) throw new InvalidOperationException($"파일 주소 거부 — {url}");

        var dst = Path.Combine(Paths.StageDir, file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory.
        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            // A failing status throws before the destination file is created.
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var fs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None);
            await src.CopyToAsync(fs);
        }

        // Hashed after the using block has closed the stream, so the whole file is on disk.
        var actual = FileSha256(dst);
        if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The mismatched file is removed so it never stays in the stage.
            File.Delete(dst);
            log($"[FileUpdater] 지문 불일치 — {file.Path} 목록표 {file.Sha256} / 받은 파일 {actual} → 삭제, 중단");
            throw new IOException($"{file.Path} 의 지문이 목록표와 다름");
        }
    }

    private static string FileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Hex(SHA256.HashData(stream));
    }

    /// <summary>
    /// Lowercase hex, the form compared against manifest and ledger hashes.
    /// </summary>
    private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
}
