using System.IO;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.CentralClient.Services.Network;
using Selmelin.WPF.CentralClient.Services.Security;

namespace Selmelin.WPF.Common.Services.Security;

/// <summary>
/// PC가 받아 둔 교재 DB를 열 때 쓰는 열쇠를 저장·불러오는
/// '보관함' — 원본은 Shared 의 <see cref="Selmelin.Shared.Security.ContentKeyStore"/>.
/// 이 타입은 그쪽으로 그대로 넘긴다.
/// </summary>
public static class ContentKeyStore
{
    public static bool Save(string contentKey) => Selmelin.Shared.Security.ContentKeyStore.Save(contentKey);
    public static string? Load() => Selmelin.Shared.Security.ContentKeyStore.Load();
    public static void Delete() => Selmelin.Shared.Security.ContentKeyStore.Delete();
}

/// <summary>
/// 교재 데이터 창고(콘텐츠 DB)를 못 열 때 스스로 고쳐 보는 서비스.
/// 열쇠를 본사에서 다시 받아 저장한 뒤 다시 열어 본다.
/// </summary>
public class ContentDbRecoveryService
{
    private readonly ContentDatabaseService _contentDb;
    private readonly ICentralServerApiService _centralApi;
    private readonly LogService _log;

    public ContentDbRecoveryService(
        ContentDatabaseService contentDb,
        ICentralServerApiService centralApi,
        LogService log)
    {
        _contentDb = contentDb;
        _centralApi = centralApi;
        _log = log;
    }

    /// <summary>
    /// 교재 데이터 창고를 열 수 있으면 true. 못 열면 열쇠를 다시 받아 고쳐 본다.
    /// </summary>
    public async Task<bool> EnsureContentDbOpensAsync(string appType)
    {
        if (await _contentDb.TryOpenAsync())
        {
            return true;
        }

        _log.Info("[ContentDbRecovery] content DB 열기 실패 — 자가 치유 시작");

        // The stored key is removed before the reissue is tried, so every failure path below
        // returns with no key saved.
        ContentKeyStore.Delete();

        // A new key can only be requested with the activation code. A missing activation record or
        // a blank code ends the recovery here.
        var code = ActivationStore.Load(appType)?.Code;
        if (string.IsNullOrWhiteSpace(code))
        {
            _log.Info("[ContentDbRecovery] 활성화 메모지에 코드가 없어 치유 불가");
            return false;
        }

        var result = await _centralApi.GetCdnPassAsync(code, appType, DeviceFingerprint.Get());
        // A null result means no reply came back. A reply that refuses the request is handled
        // separately below.
        if (result == null)
        {
            _log.Info("[ContentDbRecovery] 열쇠 재발급 실패 — 인터넷·서버 연결 불가");
            return false;
        }

        if (!result.Success || string.IsNullOrWhiteSpace(result.ContentKey))
        {
            _log.Info($"[ContentDbRecovery] 열쇠 재발급 거부 — status={result.Status}, 열쇠 수신={(!string.IsNullOrWhiteSpace(result.ContentKey) ? "예" : "아니오")}");
            return false;
        }

        ContentKeyStore.Save(result.ContentKey);
        // The cache is reset after the new key is saved, so the reopen below builds a connection
        // with the new key instead of reusing a cached one.
        _contentDb.ResetConnectionCache();

        var ok = await _contentDb.TryOpenAsync();
        _log.Info(ok ? "[ContentDbRecovery] 자가 치유 성공 — 새 열쇠로 열림" : "[ContentDbRecovery] 자가 치유 후에도 열기 실패");
        return ok;
    }

    /// <summary>
    /// 학원 해지 시 이 PC 의 교재 DB 파일을 지운다.
    /// </summary>
    public static void DeleteContentDb(LogService log)
    {
        var folder = AppConfig.ContentDbFolder;
        var dbPath = Path.Combine(folder, "selmelin_content.db");
        // The SQLite side files (-wal, -shm) and the backup, download and version files go with
        // the database, so no stale piece is left behind.
        foreach (var path in new[] { dbPath, dbPath + "-wal", dbPath + "-shm",
                                     dbPath + ".bak", dbPath + ".download",
                                     Path.Combine(folder, "content_version.txt") })
        {
            // Each file is deleted on its own, so one locked file does not stop the rest. A file
            // that is already gone is skipped.
            try { if (File.Exists(path)) File.Delete(path); }
            // 파일 잠김 등: 로그만 남기고 넘긴다.
            catch (Exception ex) { log.Info($"[ContentDbRecovery] 교재 파일을 지우지 못했습니다 — {Path.GetFileName(path)} ({ex.Message})"); }
        }
        log.Info("[ContentDbRecovery] 학원 해지 — 이 PC 의 교재 DB 를 지웠습니다");
    }
}
