using Dapper;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>모듈마다 결과 테이블(DATA_*_RESULT)에 공통으로 쓰는 일 — 결과 UID, 전송 상태, 학생 위치.</summary>
public partial class DataDatabaseService
{
    /// <summary>결과 행의 result_uid. 비어 있으면 새로 지어 적고 돌려준다.</summary>
    public async Task<string> EnsureResultUidAsync(string table, long resultId)
    {
        await using var conn = await OpenAsync();
        var uid = await conn.ExecuteScalarAsync<string?>(
            $"SELECT result_uid FROM {table} WHERE result_id = @resultId", new { resultId });
        if (!string.IsNullOrEmpty(uid)) return uid;
        uid = Guid.NewGuid().ToString("N");
        await conn.ExecuteAsync(
            $"UPDATE {table} SET result_uid = @uid WHERE result_id = @resultId AND (result_uid IS NULL OR result_uid = '')",
            new { uid, resultId });
        return await conn.ExecuteScalarAsync<string>(
            $"SELECT result_uid FROM {table} WHERE result_id = @resultId", new { resultId }) ?? uid;
    }

    /// <summary>0 보낼 것 · 1 보냄 · 2 서버가 거부.</summary>
    public async Task SetSyncStateAsync(string table, string keyColumn, long key, int syncState)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync($"UPDATE {table} SET sync_state = @syncState WHERE {keyColumn} = @key", new { syncState, key });
    }

    /// <summary>추가 학습(ExtraUnit)으로 연 회차의 결과인가.</summary>
    public async Task<bool> IsExtraStudyResultAsync(string resultUid)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM DATA_EXTRA_STUDY WHERE result_uid = @resultUid", new { resultUid }) > 0;
    }

    /// <summary>학생이 이 모듈을 몇 바퀴째 도는지. 위치가 없으면 1.</summary>
    public async Task<int> GetJourneyNoAsync(int studentId, string moduleName)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<int?>(
            "SELECT journey_no FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = @moduleName",
            new { studentId, moduleName }) ?? 1;
    }

    /// <summary>하루에 나아가는 유닛 수. 위치가 없으면 1.</summary>
    public async Task<int> GetUserLocPaceAsync(int studentId, string moduleName)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<int?>(
            "SELECT pace FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = @moduleName",
            new { studentId, moduleName }) ?? 1;
    }
}
