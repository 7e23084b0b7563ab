using Dapper;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>모듈이 함께 쓰는 오늘의 학습 범위 — DATA_USER_LOC 의 현재 유닛·페이스·갱신일로 정한다.</summary>
public partial class DataDatabaseService
{
    /// <summary>오늘 이 모듈의 위치가 이미 나아갔는가(위치 행이 오늘 갱신됨).</summary>
    public async Task<bool> IsUnitStudiedTodayAsync(int studentId, string moduleName)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<long>(
            @"SELECT COUNT(*) FROM DATA_USER_LOC
               WHERE student_id = @studentId AND module_name = @moduleName AND substr(updated_at, 1, 10) = @today",
            new { studentId, moduleName, today = AppClock.Today }) > 0;
    }

    /// <summary>
    /// 오늘 배울 유닛 범위(양끝 포함): 현재 유닛부터 페이스만큼. 오늘 이미 나아갔으면 방금 마친 범위.
    /// 위치가 없으면 1~1.
    /// </summary>
    public async Task<(int start, int end)> GetUnitRangeToStudyAsync(int studentId, string moduleName)
    {
        await using var conn = await OpenAsync();
        var rows = (await conn.QueryAsync<(int unit, int pace, string updatedAt)>(
            "SELECT current_unit, pace, updated_at FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = @moduleName",
            new { studentId, moduleName })).ToList();
        if (rows.Count == 0) return (1, 1);
        var r = rows[0];
        var pace = Math.Max(1, r.pace);
        if (r.updatedAt.StartsWith(AppClock.Today, StringComparison.Ordinal))
        {
            var start = Math.Max(1, r.unit - pace);
            return (start, Math.Max(start, r.unit - 1));
        }
        return (r.unit, r.unit + pace - 1);
    }
}
