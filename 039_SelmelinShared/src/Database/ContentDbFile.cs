/*
 * Replaces the content database in two steps. DownloadToAsync streams a file to a side path such
 * as the one from TempPathFor. InstallAsync hashes that file and moves it into place only when the
 * digest matches the expected hex value.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace Selmelin.Shared.Database;

/// <summary>
/// 교재 DB 파일 갈아 끼우기 — 옆 자리(.download)에 받고, SHA-256 이 본사 값과 같을 때만
/// 제자리로 옮긴다. 옛 파일은 .bak 으로 남긴다.
/// </summary>
public static class ContentDbFile
{
    public static string TempPathFor(string dbPath) => dbPath + ".download";

    public static async Task DownloadToAsync(HttpClient http, string url, string destPath)
    {
        // GetFullPath makes sure there is a directory part even for a bare file name, so the
        // folder exists before the stream opens.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath))!);
        // ResponseHeadersRead streams the body instead of buffering the whole database in memory.
        // A failed status throws before any file is created.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync();
        // FileMode.Create truncates a leftover download from an earlier attempt.
        await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await src.CopyToAsync(dst);
    }

    public static async Task<ContentDbInstallResult> InstallAsync(string tempPath, string dbPath, string? sha256, Action<string>? log = null)
    {
        string actual;
        await using (var fs = File.OpenRead(tempPath))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(fs));
        // ToHexString yields uppercase, so the case-insensitive compare also accepts a lowercase
        // expected value. On a mismatch the download is deleted and nothing is replaced.
        if (!string.Equals(actual, (sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tempPath);
            return new ContentDbInstallResult(false, $"지문 불일치 — 본사 {sha256} / 받은 파일 {actual}, 받은 파일 지움");
        }
        log?.Invoke($"[ContentDbFile] 지문 일치 {actual[..12]}… — 갈아 끼움");
        // File.Replace swaps the files and keeps the old database as .bak. A first install has
        // nothing to replace, so it uses Move.
        if (File.Exists(dbPath))
            File.Replace(tempPath, dbPath, dbPath + ".bak");
        else
            File.Move(tempPath, dbPath);
        return new ContentDbInstallResult(true, "지문 일치, 옛 파일은 .bak");
    }
}
