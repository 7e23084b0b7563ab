/*
 * Reads one result row's send state from a table the caller names. The CASE turns sync_state 1
 * into IsSent 1 and every other value into 0, and pairs it with result_uid.
 */
using Dapper;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>녹음이 딸린 결과 행의 전송 상태 — 보낸 행(IsSent 1)의 녹음만 따로 보낸다.</summary>
public sealed record RecordingSendState(int IsSent, string? ResultUid);

public partial class DataDatabaseService
{
    public async Task<RecordingSendState?> GetRecordingSendStateAsync(string table, long resultId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(long, string?)>(
            $"SELECT CASE WHEN sync_state = 1 THEN 1 ELSE 0 END, result_uid FROM {table} WHERE result_id = @resultId",
            new { resultId });
        // A result_id with no row yields an empty sequence, so the method returns null.
        return rows.Select(r => new RecordingSendState((int)r.Item1, r.Item2)).FirstOrDefault();
    }
}
