using Dapper;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>모듈이 함께 쓰는 학습 위치(DATA_USER_LOC)와 결과행 전송 표시.</summary>
public partial class DataDatabaseService
{
    public async Task<bool> IsUnitStudiedTodayAsync(int studentId, string moduleName)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = @moduleName AND studied_date = @today",
            new { studentId, moduleName, today = AppClock.Today }) > 0;
    }

    /// <summary>오늘 공부할 단원 범위(양끝 포함). 오늘 이미 공부했으면 그 범위, 아니면 현재 단원부터 pace 개.</summary>
    public async Task<(int startUnit, int endUnit)> GetUnitRangeToStudyAsync(int studentId, string moduleName)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(int, int)>(
            @"SELECT CASE WHEN studied_date = @today THEN range_start ELSE current_unit END,
                     CASE WHEN studied_date = @today THEN range_end ELSE current_unit + MAX(pace, 1) - 1 END
                FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = @moduleName",
            new { studentId, moduleName, today = AppClock.Today });
        return rows.DefaultIfEmpty((1, 1)).First();
    }

    /// <summary>이 PC 학원의 주당 수업 횟수. 설정이 없으면 3.</summary>
    public async Task<int> GetWeeklyClassCountAsync()
    {
        await using var conn = await OpenAsync();
        var value = await conn.ExecuteScalarAsync<string?>(
            "SELECT value FROM DATA_APP_SETTING WHERE key = 'weekly_class_count'");
        return int.TryParse(value, out var count) ? count : 3;
    }
}
