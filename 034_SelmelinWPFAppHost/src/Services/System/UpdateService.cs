using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.WPF.CentralClient.Services.Network;
using Selmelin.WPF.AppHost.Services.Network.ApiClients;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.System;

public sealed record AppUpdateCheck(
    AppUpdateStatus Status,
    string LatestVersion,
    string? DownloadUrl,
    string? Sha256 = null,
    string? ManifestUrl = null,
    string? ManifestSha256 = null)
{
    /// <summary>
    /// CheckFailed and UpToDate both count as "no update", so a failed check can never start an
    /// install.
    /// </summary>
    public bool HasUpdate => Status is AppUpdateStatus.UpdateAvailable or AppUpdateStatus.ForceUpdate;

    /// <summary>이 판에 파일 단위 배포용 목록표가 있는가 — 있으면 그 쪽으로 간다.</summary>
    public bool HasManifest => !string.IsNullOrWhiteSpace(ManifestUrl);
}

/// <summary>
/// 자동 업데이트 + 콘텐츠 버전 확인 서비스.
/// </summary>
public class UpdateService(
    LogService log,
    ICentralServerApiService central)
{
    private readonly LogService _log = log;
    private readonly ICentralServerApiService _central = central;
    private AppVersionApiClient? _miniServer;
    /// <summary>파일 갈아 끼우기 부품 — 처음 쓸 때 앱 종류에 맞춰 만든다.</summary>
    private Selmelin.Shared.Update.FileUpdater? _files;
    private string _appType = "";
    public async Task<AppUpdateCheck> CheckAppUpdateAsync(string appType, AppVersionApiClient? miniServer = null)
    {
        // Stored before anything else because the lazily built Files uses it. If Files were
        // created first with an empty app type, it would keep that value.
        _appType = appType;
        // 지난 갈아 끼우기가 되돌려졌으면 본사에 알려서(/apps/check lastupdate) 본사도 셈에 넣게 한다.
        var lastResult = ReportLastFileUpdateResult();

        AppVersionCheckResult? result = null;
        if (miniServer != null)
        {
            result = await miniServer.CheckAsync(appType, AppConfig.AppVersion, Selmelin.WPF.CentralClient.Services.Security.DeviceFingerprint.Get(), lastResult);
            _log.Info(result is null ? "앱 판 확인 — 미니서버가 아직 모름 → 본사에 직접" : "앱 판 확인 — 미니서버가 답함");
        }
        // 미니서버가 모르면 본사에 직접 묻는다.
        result ??= await _central.CheckAppVersionAsync(appType, AppConfig.AppVersion, lastResult);

        if (result is null)
        {
            _log.Info("앱 업데이트 체크 — 서버 미응답, 기존 버전으로 진행");
            return new AppUpdateCheck(AppUpdateStatus.CheckFailed, AppConfig.AppVersion, null);
        }

        // Kept only after a successful check, so the Files trust predicate accepts mini-server
        // file URLs only from the server that actually answered.
        _miniServer = miniServer;
        // 중앙 서버가 준 pass가 있으면 그것, 없으면 미니서버를 거치는 길, 그것도 없으면 맨주소.
        Files.Locator = !string.IsNullOrWhiteSpace(result.AppsPassQuery)
            ? Selmelin.Shared.Update.FileLocator.WithPass(result.AppsPassQuery)
            : miniServer is not null
                ? Selmelin.Shared.Update.FileLocator.ViaMiniServer(miniServer.AppFilesBaseUrl)
                : Selmelin.Shared.Update.FileLocator.None;

        var what = result.ManifestUrl is not null ? "목록표(바뀐 파일만)" : $"설치본 {result.DownloadUrl ?? "미제공"}";

        if (result.ForceUpdate)
        {
            _log.Info($"앱 강제 업데이트 필요 — 현재 {AppConfig.AppVersion} → 정해진 판 {result.LatestVersion}. {what}");
            return new AppUpdateCheck(AppUpdateStatus.ForceUpdate, result.LatestVersion, result.DownloadUrl, result.Sha256, result.ManifestUrl, result.ManifestSha256);
        }
        if (result.UpdateAvailable)
        {
            _log.Info($"앱 업데이트 있음(일반) — 현재 {AppConfig.AppVersion} → 정해진 판 {result.LatestVersion}. {what}");
            return new AppUpdateCheck(AppUpdateStatus.UpdateAvailable, result.LatestVersion, result.DownloadUrl, result.Sha256, result.ManifestUrl, result.ManifestSha256);
        }

        _log.Info($"앱 판 확인 — {AppConfig.AppVersion} (정해진 판과 같음)");
        return new AppUpdateCheck(AppUpdateStatus.UpToDate, result.LatestVersion, null, null, null, null);
    }

    private static string UpdateFolder => Path.Combine(AppConfig.AppDataFolder, "Updates");
    private static string AttemptMarkPath => Path.Combine(UpdateFolder, "update_attempt.txt");

    /// <summary>새 판을 설치한다 — 목록표가 있으면 파일 단위로 갈아 끼우고, 없으면 설치본을 받아 실행한 뒤 현재 앱을 종료한다(이후 동작은 인스톨러).</summary>
    public async Task<bool> TryInstallUpdateAsync(AppUpdateCheck check, Action<string>? status = null)
    {
        if (!check.HasUpdate) return false;

        if (check.HasManifest)
            return await TryFileUpdateAsync(check, status);

        if (string.IsNullOrWhiteSpace(check.DownloadUrl))
        {
            _log.Info($"앱 자동 설치 — 설치본 주소 없음 (최신 {check.LatestVersion}). 건너뜀");
            return false;
        }
        // 믿는 주소가 아닌 설치본은 받지 않는다.
        if (!AppConfig.IsTrustedDownloadUrl(check.DownloadUrl))
        {
            _log.Info($"앱 설치본 주소 거부 — {check.DownloadUrl} (https·우리 창고만 허용). 설치 중단");
            return false;
        }
        // 본사가 지문을 주지 않은 판은 받은 파일이 맞는지 알 수 없으므로 설치하지 않는다.
        if (!IsSha256Hex(check.Sha256))
        {
            _log.Info($"앱 설치본 지문 없음 — 최신 {check.LatestVersion}. 본사가 지문을 주지 않은 판은 설치하지 않음");
            return false;
        }
        // A forced update skips the 10-minute guard and retries every time. Only an optional
        // update is throttled.
        if (check.Status == AppUpdateStatus.UpdateAvailable && RecentlyAttempted(check.LatestVersion!))
        {
            _log.Info($"앱 자동 설치 — {check.LatestVersion} 을 10분 안에 이미 시도함. 이번엔 건너뜀");
            return false;
        }
        try
        {
            Directory.CreateDirectory(UpdateFolder);
            // The URL's last segment is used as the file name only if it ends in .exe. Otherwise,
            // for example with an empty path or a ".zip", a versioned name is built instead.
            var fileName = Path.GetFileName(new Uri(check.DownloadUrl).LocalPath);
            if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                fileName = $"Selmelin_Setup_v{check.LatestVersion}.exe";
            var exePath = Path.Combine(UpdateFolder, fileName);

            // An installer left over from an earlier run is reused only if it still has an MZ
            // header and the expected hash. Anything else is replaced.
            if (!IsValidInstaller(exePath) || !Sha256Matches(exePath, check.Sha256))
            {
                TryDelete(exePath); // 불완전하거나 지문이 다르면 지우고 다시 받는다
                await DownloadVerifiedAsync(check.DownloadUrl!, check.Sha256, exePath, status, $"새 버전({check.LatestVersion}) 설치본");
                if (!IsValidInstaller(exePath)) throw new IOException("내려받은 설치본이 올바른 실행 파일이 아님");
            }
            else
                _log.Info($"앱 설치본 이미 있음 — {exePath} · 지문 일치 {Short(check.Sha256)}");

            // The attempt is marked just before launch, not after, so a crash or exit during
            // install still blocks a repeat for 10 minutes.
            MarkAttempt(check.LatestVersion!);
            status?.Invoke($"새 버전({check.LatestVersion}) 설치 시작 — 앱을 잠시 닫습니다...");

            // Characters invalid in file names are stripped from the version, so "1.2/3" becomes
            // "123" and the log path stays inside UpdateFolder.
            var safeVersion = string.Concat((check.LatestVersion ?? "").Split(Path.GetInvalidFileNameChars()));
            var logPath = Path.Combine(UpdateFolder, $"install_{safeVersion}.log");
            // With UseShellExecute the installer runs as a separate process and outlives this app
            // once the caller exits.
            Process.Start(new ProcessStartInfo(exePath)
            {
                Arguments = $"/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /LOG=\"{logPath}\"",
                UseShellExecute = true
            });

            _log.Info($"앱 설치본 실행 — {fileName}. 앱 종료");
            return true; // 앱 종료는 호출한 쪽이 한다
        }
        catch (Exception ex)
        {
            _log.Error($"앱 자동 설치 실패 — 최신 {check.LatestVersion}", ex);
            return false;
        }
    }

    /// <summary>이 앱이 가진 갈아 끼우기 부품.</summary>
    private Selmelin.Shared.Update.FileUpdater Files => _files ??= new(
        new Selmelin.Shared.Update.FileUpdatePaths(_appType, AppContext.BaseDirectory, UpdateFolder),
        // 내려받을 길은 믿을 곳 주소만. 미니서버에서 받는 판은 그 길도 인정.
        u => AppConfig.IsTrustedDownloadUrl(u) || (_miniServer?.IsAppFilesUrl(u) ?? false),
        m => _log.Info(m));

    /// <summary>목록표로 갈아 끼운다 — 받을 것만 내려받고, 앱을 잠시 닫아 바꾼다(Files가 생명주기를 맡는다).</summary>
    private async Task<bool> TryFileUpdateAsync(AppUpdateCheck check, Action<string>? status)
    {
        // 같은 판을 10분 안에 또 시도하지 않는다.
        if (check.Status == AppUpdateStatus.UpdateAvailable && RecentlyAttempted(check.LatestVersion!))
        {
            _log.Info($"[Update] {check.LatestVersion} 을 10분 안에 이미 시도함. 이번엔 건너뜀");
            return false;
        }
        try
        {
            status?.Invoke($"새 판({check.LatestVersion}) 목록표 받는 중...");
            // A missing manifest hash is passed on as an empty string. How that is treated is up
            // to FetchManifestAsync.
            var manifest = await Files.FetchManifestAsync(check.ManifestUrl!, check.ManifestSha256 ?? "", check.LatestVersion!);
            var diff = await Files.PrepareAsync(manifest, AppConfig.AppVersion, status, $"새 판({manifest.Version})");
            // An empty difference means nothing needs replacing, so nothing is marked and false is
            // returned.
            if (diff.IsEmpty) return false;

            MarkAttempt(check.LatestVersion!);
            status?.Invoke($"새 판({manifest.Version}) 갈아 끼우는 중 — 앱을 잠시 닫습니다...");
            // The 60 is passed straight to LaunchUpdater along with the current process path.
            return Files.LaunchUpdater(AppConfig.AppVersion, manifest.Version!,
                diff.ToDownload.Select(f => f.Path).ToList(), diff.ToDelete, Environment.ProcessPath ?? "", 60);
        }
        catch (Exception ex)
        {
            _log.Error($"[Update] 파일 단위 갈아 끼우기 실패 — 최신 {check.LatestVersion}", ex);
            // Any failure clears the staging area, so a half-prepared stage is not picked up by a
            // later run.
            Files.CleanStage();
            return false;
        }
    }

    /// <summary>
    /// 가벼운 자기 점검 — 장부가 가리키는 판과 다른 파일이 있으면 그 파일을 다시 받아 갈아 끼운다.
    /// 같은 판의 점검은 10분 안에 되풀이하지 않는다.
    /// </summary>
    public async Task<bool> TryRepairAsync(Action<string>? status = null)
    {
        try
        {
            var ledgerVersion = Files.LedgerVersion;
            // An empty ledger version means there is nothing to compare against. The "repair-"
            // prefix keeps the repair throttle apart from the update throttle, since both share
            // one mark file.
            if (ledgerVersion.Length == 0 || RecentlyAttempted($"repair-{ledgerVersion}")) return false;
            var missing = await Files.PrepareRepairAsync(status);
            if (missing is null) return false;   // 다 제자리

            _log.Error($"[Update] 자기 점검 — 장부와 다른 파일 {missing.Count} → 다시 받아 갈아 끼움", null);
            MarkAttempt($"repair-{ledgerVersion}");
            // The from- and to-version are the same, so only the differing files are replaced and
            // nothing is deleted.
            return Files.LaunchUpdater(ledgerVersion, ledgerVersion, missing.Select(f => f.Path).ToList(),
                new List<string>(), Environment.ProcessPath ?? "", 60);
        }
        catch (Exception ex)
        {
            _log.Error("[Update] 자기 점검 되살리기 실패 — 그대로 진행", ex);
            Files.CleanStage();
            return false;
        }
    }

    /// <summary>앱이 떴음을 갈아 끼우기 부품에 알린다. 부팅 첫 체크를 못 했으면 여기서 앱 종류를 맞춘다.</summary>
    public void MarkStarted(string appType)
    {
        // If a boot check already set the app type, it is kept, so Files stays tied to the first
        // name.
        if (_appType.Length == 0) _appType = appType;   // 부팅 첫 체크를 못 한 경우 — 여기서라도 이름을 맞춘다
        Files.MarkStarted(AppConfig.AppVersion);
    }

    /// <summary>지난 갈아 끼우기의 결과를 꺼내 로그에 적고 돌려준다 — 성공이면 정보, 아니면 경고.</summary>
    private string? ReportLastFileUpdateResult()
    {
        var lastResult = Files.TakeLastResult();
        if (lastResult is null) return null;
        if (lastResult.StartsWith("완료")) _log.Info($"[Update] 지난 갈아 끼우기 — {lastResult}");
        else AppLog.Warn($"[Update] 갈아 끼우기 되돌림 — {lastResult}", null);
        return lastResult;   // 본사가 셈(/apps/check lastupdate)
    }

    /// <summary>믿는 주소이고 지문이 있는 파일만 받는다. 받은 뒤 지문(SHA256)이 본사 것과 다르면 파일을 지우고 멈춘다.</summary>
    public async Task DownloadVerifiedAsync(string url, string? sha256, string destPath, Action<string>? status, string label)
    {
        if (!AppConfig.IsTrustedDownloadUrl(url))
            throw new InvalidOperationException($"{label} 주소 거부 — {url} (https·우리 창고만 허용)");
        if (!IsSha256Hex(sha256))
            throw new InvalidOperationException($"{label} 지문 없음 — 본사가 지문을 주지 않은 파일은 받지 않음");

        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        status?.Invoke($"{label} 받는 중...");
        _log.Info($"{label} 다운로드 시작 — {url}");
        await DownloadInstallerAsync(url, destPath, status, label);

        // This is checked again after download, because the URL and hash checks above only prove a
        // file was promised, not that the received bytes match.
        if (!Sha256Matches(destPath, sha256!))
        {
            // The actual hash is computed before deletion so the mismatch can be logged. The file
            // is then removed so it cannot be reused later.
            var actual = ComputeSha256(destPath);
            TryDelete(destPath);
            _log.Info($"{label} 지문 불일치 — 본사 {Short(sha256)} / 받은 파일 {Short(actual)} → 파일 삭제, 중단");
            throw new IOException($"{label} 의 지문이 본사 지문과 다름");
        }
        _log.Info($"{label} 다운로드 완료 — {destPath} ({new FileInfo(destPath).Length / 1024 / 1024}MB) · 지문 일치 {Short(sha256)}");
    }

    /// <summary>16진 글자 64자인가(SHA256 형식).</summary>
    private static bool IsSha256Hex(string? s)
        => s is { Length: 64 } && s.All(Uri.IsHexDigit);   // 64글자 + 모두 16진이면 SHA256이 맞다

    /// <summary>파일을 읽어 SHA256(소문자 16진)을 구한다.</summary>
    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>파일의 지문이 본사의 지문과 맞는지 본다.</summary>
    private static bool Sha256Matches(string path, string expected)
    {
        // The expected value is trimmed so surrounding whitespace doesn't cause a mismatch. A read
        // error counts as no match.
        try { return string.Equals(ComputeSha256(path), expected.Trim(), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>로그에 적을 때 지문을 다 쓰지 않고 맨 앞 12글자만 남긴다.</summary>
    private static string Short(string? sha) => string.IsNullOrEmpty(sha) ? "(없음)" : sha[..Math.Min(12, sha.Length)] + "…";

    private static void TryDelete(string path)
    { try { if (File.Exists(path)) File.Delete(path); } catch (Exception ex) { AppLog.Warn("[UpdateService] TryDelete 실패 — 넘어감", ex); } }

    /// <summary>받은 파일이 진짜 프로그램(MZ 머리글 + 1KB 이상)인지.</summary>
    private static bool IsValidInstaller(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Files under 1 KB are rejected, as are files without the two-byte MZ header, such as
            // an HTML error page saved as .exe.
            if (!fi.Exists || fi.Length < 1024) return false;
            using var fs = fi.OpenRead();
            return fs.ReadByte() == 'M' && fs.ReadByte() == 'Z';
        }
        catch { return false; }
    }

    /// <summary>파일을 .download로 받은 뒤 이름을 바꿔 제자리에 둔다. 5% 단위로 진행을 알린다.</summary>
    private async Task DownloadInstallerAsync(string url, string exePath, Action<string>? status, string label)
    {
        // Writing to a .download file first means an interrupted transfer never leaves a partial
        // file at exePath, which a later run might reuse.
        var tmp = exePath + ".download";
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength;

        await using (var src = await resp.Content.ReadAsStreamAsync())
        await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buf = new byte[81920];
            long done = 0; int lastPct = -1, n;
            while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await dst.WriteAsync(buf, 0, n);
                done += n;
                if (total is > 0)
                {
                    // Example: 52,000,000 of 104,000,000 bytes gives 50, which is reported. 51 is
                    // skipped. Without a Content-Length header, no percentages are shown.
                    var pct = (int)(done * 100 / total.Value);
                    if (pct != lastPct && pct % 5 == 0) { lastPct = pct; status?.Invoke($"{label} 받는 중... {pct}%"); }
                }
            }
        }
        // File.Move without overwrite fails if the target exists, so the old file is deleted
        // first.
        if (File.Exists(exePath)) File.Delete(exePath);
        File.Move(tmp, exePath);
    }

    /// <summary>같은 판(또는 표지)을 10분 안에 이미 시도했는가.</summary>
    private bool RecentlyAttempted(string version)
    {
        try
        {
            if (!File.Exists(AttemptMarkPath)) return false;
            var parts = File.ReadAllText(AttemptMarkPath).Trim().Split('|');
            // The mark holds one entry, "version|ticks". Marking a different version replaces it,
            // so only the most recent key is throttled.
            if (parts.Length != 2 || parts[0] != version) return false;
            if (!long.TryParse(parts[1], out var ticks)) return false;
            // Ticks are UTC, so a change of time zone doesn't shift the 10-minute window.
            return DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < TimeSpan.FromMinutes(10);
        }
        catch { return false; }
    }

    private void MarkAttempt(string version)
    {
        try
        {
            Directory.CreateDirectory(UpdateFolder);
            File.WriteAllText(AttemptMarkPath, $"{version}|{DateTime.UtcNow.Ticks}");
        }
        catch (Exception ex) { AppLog.Warn("[UpdateService] MarkAttempt 실패 — 넘어감", ex); }
    }

    /// <summary>
    /// 보안TS 콘텐츠 DB 새 버전 체크.
    /// 현재 로컬 콘텐츠 버전을 읽어 중앙 서버의 최신 콘텐츠 버전과 비교하고,
    /// 새 버전이 있으면 받아 지문을 확인한 뒤 갈아 끼운다.
    /// </summary>
    public async Task CheckContentUpdateAsync()
    {
        var localPath = ContentDbPath;
        var localVersion = ReadLocalContentVersion();

        var check = await _central.CheckContentVersionAsync(localVersion);
        if (check == null)
        {
            _log.Info("콘텐츠 버전 체크 — 서버 미응답, 기존 콘텐츠 유지");
            return;
        }
        if (!check.UpdateAvailable)
        {
            _log.Info($"콘텐츠 최신 버전 확인 — v{check.LatestVersion} (현재 v{localVersion})");
            return;
        }
        if (string.IsNullOrWhiteSpace(check.SignedUrl))
        {
            _log.Info($"콘텐츠 새 버전 v{check.LatestVersion} 있음(현재 v{localVersion}) — 서명 URL 미수신, 다운로드 보류");
            return;
        }
        // 믿는 주소가 아니면 받지 않는다(SSRF 방지).
        if (!AppConfig.IsTrustedDownloadUrl(check.SignedUrl))
        {
            _log.Info($"콘텐츠 새 버전 v{check.LatestVersion} — 주소 거부 {check.SignedUrl} (https·우리 창고만 허용), 다운로드 보류");
            return;
        }
        // 지문이 없으면 믿고 갈아 끼우지 않는다(MITM/손상).
        if (!IsSha256Hex(check.Sha256))
        {
            _log.Info($"콘텐츠 새 버전 v{check.LatestVersion} 있음(현재 v{localVersion}) — 지문 미수신, 다운로드 보류");
            return;
        }

        _log.Info($"콘텐츠 새 버전 v{check.LatestVersion} 다운로드 시작 (현재 v{localVersion})");
        try
        {
            var tmp = Selmelin.Shared.Database.ContentDbFile.TempPathFor(localPath);
            using (var http = new HttpClient { Timeout = Selmelin.Shared.Academy.ContentPolicy.DownloadTimeout })
            {
                // The download goes to a temp path. The live DB is touched only by InstallAsync,
                // which gets the hash.
                await Selmelin.Shared.Database.ContentDbFile.DownloadToAsync(http, check.SignedUrl, tmp);
            }

            var r = await Selmelin.Shared.Database.ContentDbFile.InstallAsync(
                tmp, localPath, check.Sha256, log: m => _log.Info(m));
            if (!r.Success)
            {
                _log.Error($"콘텐츠 DB 업데이트 실패 — 기존 콘텐츠 유지 (현재 v{localVersion}): {r.Message}", null);
                return;
            }
            _log.Info($"콘텐츠 DB v{localVersion} → v{check.LatestVersion} 업데이트 완료 ({r.Message})");
        }
        catch (Exception ex)
        {
            _log.Error($"콘텐츠 DB 업데이트 실패 — 기존 콘텐츠 유지 (현재 v{localVersion})", ex);
        }
    }

    /// <summary>로컬 콘텐츠 DB 경로(AppConfig.ContentDbFolder 아래).</summary>
    private static string ContentDbPath => Path.Combine(AppConfig.ContentDbFolder, "selmelin_content.db");

    /// <summary>로컬 콘텐츠 DB의 도장에서 버전을 읽는다. 못 읽으면 0.0.0으로 본다.</summary>
    private string ReadLocalContentVersion()
    {
        var stamp = Selmelin.Shared.Database.ContentDbStamp.TryRead(ContentDbPath, out var readError);
        if (stamp is null)
        {
            _log.Error($"로컬 콘텐츠 도장 읽기 실패 — 0.0.0 으로 진행 ({readError})", null);
            // "0.0.0" makes the server see the local content as older than any release, so an
            // unreadable stamp leads to a fresh download.
            return "0.0.0";
        }
        return stamp.ContentVersion;
    }
}
