/*
 * Records the installed version, the blob base URL, and the path, hash, size and UTC last-write
 * ticks of each manifest file found in the app folder. Build creates it from a manifest, and Write
 * stores it as JSON and stamps the write time.
 */
using System.Text.Json;

namespace Selmelin.Shared.Update;

/// <summary>"지금 이 자리에 무슨 파일이 몇 바이트로 있나"를 적은 장부.</summary>
public sealed class LocalLedger
{
    public string Version    { get; set; } = "0.0.0";
    public string BlobBaseUrl { get; set; } = "";
    /// <summary>마지막으로 장부를 적은 때.</summary>
    public DateTime WrittenAtUtc { get; set; }
    public List<LedgerFile> Files { get; set; } = new();

    public void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Overwritten on every Write, so it reflects the last save, not Build.
        WrittenAtUtc = DateTime.UtcNow;
        File.WriteAllText(path, JsonSerializer.Serialize(this, UpdateJsonContext.Default.LocalLedger));
    }

    /// <summary>증표에 적힌 파일 가운데 실제로 있는 것만 크기·수정 시각과 함께 장부에 적는다</summary>
    public static LocalLedger Build(UpdateManifest manifest, string appDir)
    {
        var ledger = new LocalLedger { Version = manifest.Version, BlobBaseUrl = manifest.BlobBaseUrl };
        foreach (var m in manifest.Files)
        {
            var info = new FileInfo(Path.Combine(appDir, m.Path));
            // Missing files are skipped, so the ledger can list fewer files than the manifest.
            if (!info.Exists) continue;
            // The hash comes from the manifest, not from reading the file.
            ledger.Files.Add(new LedgerFile(m.Path, m.Sha256, info.Length, info.LastWriteTimeUtc.Ticks));
        }
        return ledger;
    }
}

/// <summary>
/// The empty constructor and settable properties let JSON deserialization fill it.
/// </summary>
public sealed class LedgerFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public long MTimeTicks { get; set; }

    public LedgerFile() { }
    public LedgerFile(string path, string sha, long size, long mtime)
    { Path = path; Sha256 = sha; Size = size; MTimeTicks = mtime; }
}
