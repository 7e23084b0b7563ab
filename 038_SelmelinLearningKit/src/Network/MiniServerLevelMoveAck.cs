/*
 * Posts the student id and area to the mini server's level-move ack endpoint. A non-success status
 * or any exception is logged as a warning instead of being passed on.
 */
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Kit.Network;

/// <summary>미니서버의 /api/level-move/ack 로 레벨 이동 반영을 알린다.</summary>
public sealed class MiniServerLevelMoveAck : ILevelMoveAck
{
    private readonly IApiService _api;

    public MiniServerLevelMoveAck(IApiService api)
    {
        _api = api;
    }

    public async Task AckAsync(long studentId, string area)
    {
        try
        {
            // The response is disposed when the try block ends.
            using var response = await _api.PostRawAsync("/api/level-move/ack", new { student_id = studentId, area });
            if (!response.IsSuccessStatusCode)
                AppLog.Warn($"[LevelMoveAck] HTTP {(int)response.StatusCode} — {area}");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[LevelMoveAck] 알리기 실패 — {area}", ex);
        }
    }
}
