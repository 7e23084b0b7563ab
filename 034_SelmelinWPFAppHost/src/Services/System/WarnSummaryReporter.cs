using System;
using System.Threading.Tasks;
using Selmelin.Shared.Logging;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.System;

/// <summary>
/// 오늘의 경고기록 개수 표와 화면 발자취 표를 본사로 보내는 보고자.
/// <para>
/// 묶은 줄을 api/client-error/warn-summary 로 보낸다. 지난번에 보낸 것과 같으면 다시 보내지 않는다.
/// 보내기 실패는 조용히 넘어간다. 둘 다 비어 있으면(=정상) 아무것도 보내지 않는다.
/// </para>
/// </summary>
public class WarnSummaryReporter
{
    private readonly IApiService _api;
    private readonly AppIdentity _app;
    private readonly LogService _log;
    /// <summary>
    /// The empty start value never equals a real fingerprint, because that always contains "#".
    /// </summary>
    private string _lastSent = "";   // 지난 번에 보낸 묶음의 지문 — 같으면 다시 보내지 않는다

    public WarnSummaryReporter(IApiService api, AppIdentity app, LogService log)
    {
        _api = api;
        _app = app;
        _log = log;
    }

    /// <summary>지금의 경고기록 개수 표를 보낸다(비동기 — waitForExit=true면 보낸 일이 끝날 때까지 잠시 기다린다, 종료 직전용).</summary>
    public void Send(bool waitForExit = false)
    {
        try
        {
            var lines = WarnSummary.BuildLines(_log.WarnCountsToday);
            var footLines = ScreenFootprint.BuildLines(ScreenFootprint.CountsToday);
            // Nothing is sent when both tables are empty, and _lastSent stays unchanged.
            if (lines.Count == 0 && footLines.Count == 0) return;
            var fingerprint = WarnSummary.Fingerprint(lines) + "#" + ScreenFootprint.Fingerprint(footLines);
            // Identical content is sent only once. Any change to either table produces a new
            // fingerprint.
            if (fingerprint == _lastSent) return;

            var body = new
            {
                appType = _app.AppType,
                machineName = Environment.MachineName,
                appVersion = AppConfig.AppVersion,
                lines,
                footprintLines = footLines
            };

            var task = Task.Run(async () =>
            {
                try
                {
                    await _api.PostAsync("api/client-error/warn-summary", body);
                    // Set only after a successful post, so a failed send is retried on the next
                    // call with the same data.
                    _lastSent = fingerprint;   // 보냈으면 이 묶음은 끝 — 다시 보내지 않는다
                }
                catch { /* 보내기 실패는 조용 */ }
            });

            // 끌 때는 잠시 기다린다.
            if (waitForExit)
            {
                // The wait is capped at ExitWaitMs, so a slow server can delay shutdown by at most
                // 2 seconds. Without waitForExit the post runs unobserved.
                try { task.Wait(ExitWaitMs); } catch { /* 기다리다 실패 — 그냥 닫기 */ }
            }
        }
        catch { /* 보내기 준비 실패는 조용 */ }
    }

    /// <summary>끌 때 보내기를 기다리는 최대 시간(ms).</summary>
    public const int ExitWaitMs = 2000;
}
