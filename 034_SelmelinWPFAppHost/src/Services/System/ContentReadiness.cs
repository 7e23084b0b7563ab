using System;
using System.IO;
using Selmelin.Shared.Academy;
using Selmelin.Shared.Logging;
using Selmelin.Shared.Security;
using ContentKeyStore = Selmelin.Shared.Security.ContentKeyStore;
using Selmelin.WPF.Common.Services.Security;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.System;

/// <summary>
/// 콘텐츠(교재) 준비 여부 확인 + 학생 PC 에 남은 옛 교재 파일 정리.
/// </summary>
public sealed class ContentReadiness
{
    private readonly ContentDatabaseService _content;
    private readonly LogService _log;

    public ContentReadiness(ContentDatabaseService content, LogService log)
    {
        _content = content;
        _log = log;
    }

    /// <summary>
    /// 미니서버가 교재를 준비할 때까지 기다린다 — 제한 시간 안에 열리지 않으면 false 로 돌아간다.
    /// status: 기다리기 시작할 때 상태 줄에 한 번 띄울 글을 받는다.
    /// </summary>
    public async Task<bool> WaitAsync(Action<string>? status)
    {
        // A deadline in UTC so local clock changes can't stretch or cut the wait.
        var until = DateTime.UtcNow + ContentPolicy.WaitForServerReady;
        var first = true;
        while (true)
        {
            // The open is tried before the deadline check, so at least one attempt always happens
            // even with a zero wait.
            if (await _content.TryOpenAsync()) return true;
            // The status text is sent only once, on the first failure, not on every poll.
            if (first) { status?.Invoke("미니서버가 학습 자료를 준비하는 중..."); first = false; }
            if (DateTime.UtcNow >= until)
            {
                _log.Info("[Content] 미니서버 교재가 아직 준비되지 않음 — 그대로 진행(학습 화면에서 다시 묻는다)");
                return false;
            }
            await Task.Delay(ContentPolicy.WaitPollInterval);
        }
    }

    /// <summary>
    /// 선생님 앱이 활성화된 PC 가 아니면 남은 교재 DB·열쇠 봉투·통행증 파일을 지운다.
    /// 지우지 못한 것은 로그만 남기고 다음 켤 때 다시 한다.
    /// </summary>
    public static void DeleteLeftovers(LogService log)
    {
        // 선생님 앱이 활성화된 PC 는 치우지 않는다.
        if (ActivationFile.Exists("teacher")) return;

        // Existence is recorded before deleting so the log below reports what was there.
        var hadDb = File.Exists(Path.Combine(AppConfig.ContentDbFolder, "selmelin_content.db"));
        var hadKeyEnvelope = File.Exists(ContentKeyStore.KeyFilePath);
        var hadPass = File.Exists(CdnPassFile.DefaultPath);
        // Nothing to clean up means nothing is deleted and nothing is logged.
        if (!hadDb && !hadKeyEnvelope && !hadPass) return;

        // The DB is deleted first; each later step has its own try, so one failure doesn't stop
        // the others.
        ContentDbRecoveryService.DeleteContentDb(log);

        try { ContentKeyStore.Delete(); }
        catch (Exception ex) { log.Info("[Content] 열쇠 봉투 지우기 실패 — 다음 켤 때 다시: " + ex.Message); }

        // Deleted only if it existed at the start of this call.
        try { if (hadPass) File.Delete(CdnPassFile.DefaultPath); }
        catch (Exception ex) { log.Info("[Content] 통행증 봉투 지우기 실패 — 다음 켤 때 다시: " + ex.Message); }

        log.Info($"[Content] 학생 PC 의 옛 교재 파일 치움 — DB {(hadDb ? "있었음" : "없음")} · 열쇠 {(hadKeyEnvelope ? "있었음" : "없음")} · 통행증 {(hadPass ? "있었음" : "없음")}");
    }
}
