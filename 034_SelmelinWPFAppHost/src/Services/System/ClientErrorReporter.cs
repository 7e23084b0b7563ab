using System;
using System.Threading.Tasks;
using Selmelin.Shared.Logging;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Network;

namespace Selmelin.WPF.AppHost.Services.System;

/// <summary>
/// 클라이언트 예외 보고 — 서버의 api/client-error 로 보낸다.
///
/// 규율: **보고가 또 던져서 난리 나면 안 된다.** 예외 처리기 안에서 부르는 거라 여기서 또
/// 던지면 처리기가 돌고, 처리기가 또 보고하면… — 그래서 Report 는 통째로 삼킨다.
/// </summary>
public class ClientErrorReporter
{
    // 보고 메시지 길이 상한.
    public const int MessageMaxChars = 200;
    public const int FrameCount = 3;
    // 종료 직전 보고가 기다리는 최대 시간(ms).
    public const int FatalWaitMs = 2000;

    private readonly IApiService _api;
    private readonly AppIdentity _app;

    public ClientErrorReporter(IApiService api, AppIdentity app)
    {
        _api = api;
        _app = app;
    }

    /// <summary>
    /// 예외 1건 보고.
    /// fatal=true: 보내기가 끝날 때까지 잠깐(FatalWaitMs) 기다린다 — 기다리지 않으면 보고가 도착 전에 죽는다.
    /// fatal=false: 기다리지 않고 보낸다.
    /// </summary>
    public void Report(string where, Exception? ex, bool fatal = false)
    {
        // A null exception has nothing to report and is ignored.
        if (ex == null) return;
        try
        {
            var body = new
            {
                app = _app.AppType,
                pc = Environment.MachineName,
                where,
                err = ex.GetType().Name,
                message = Shared.Logging.OurCodeFrames.Clip(ex.Message, MessageMaxChars),
                stack = Shared.Logging.OurCodeFrames.Describe(ex),
                version = AppConfig.AppVersion,
                screen = ScreenFootprint.Current,
            };
            // Sending runs on the thread pool so a caller on the UI thread never blocks on the
            // network, except in the fatal wait below.
            var t = Task.Run(async () =>
            {
                try { await _api.PostAsync("api/client-error", body); }
                catch { /* 보고가 보고 못 하는 경우 */ }
            });
            // Waits at most FatalWaitMs (2000 ms); a timeout is not an error, the report is simply
            // abandoned.
            if (fatal)
            {
                try { t.Wait(FatalWaitMs); } catch { /* 기다림이 틀어져도 종료는 한다 */ }
            }
        }
        catch { /* 보고의 보고 — 삼킨다 */ }
    }

    /// <summary>
    /// 예외가 아닌 통지 보고 — err 를 "Notice" 로 보낸다. 여기도 에러 핸들러다 — 삼킨다.
    /// </summary>
    public void ReportNotice(string where, string message, int studentId = 0)
    {
        try
        {
            var body = new
            {
                app = _app.AppType,
                pc = Environment.MachineName,
                where,
                err = "Notice",
                message = Shared.Logging.OurCodeFrames.Clip(message, MessageMaxChars),
                stack = "",
                studentId,
            };
            // Fire and forget: notices never wait, even during shutdown.
            _ = Task.Run(async () =>
            {
                try { await _api.PostAsync("api/client-error", body); }
                catch { }
            });
        }
        catch { }
    }
}
