/*
 * Two ways to settle a level move flagged in DATA_USER_LOC for one student and module.
 * ClearModuleLevelResetPendingAsync only drops the flag, while ApplyModuleLevelJumpAsync also
 * moves the stored level and unit. Either one touches only rows for that student and module, and
 * does nothing when there are none.
 */
using Dapper;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>서버가 찍은 레벨 이동 — 받아들여 위치를 옮기거나 대기 표시만 지운다(DATA_USER_LOC).</summary>
public partial class DataDatabaseService
{
    public async Task ClearModuleLevelResetPendingAsync(int studentId, string moduleName)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            "UPDATE DATA_USER_LOC SET pending_level_move = 0 WHERE student_id = @studentId AND module_name = @moduleName",
            new { studentId, moduleName });
    }

    public async Task ApplyModuleLevelJumpAsync(int studentId, string moduleName, int level, int unit)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"UPDATE DATA_USER_LOC SET current_level = @level, current_unit = @unit, pending_level_move = 0
               WHERE student_id = @studentId AND module_name = @moduleName",
            new { studentId, moduleName, level, unit });
    }
}
