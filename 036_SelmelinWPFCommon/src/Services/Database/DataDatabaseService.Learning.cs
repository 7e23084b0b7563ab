using Dapper;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>모듈이 함께 쓰는 이 PC의 학습 설정(DATA_APP_SETTING).</summary>
public partial class DataDatabaseService
{
    /// <summary>이 PC 학원의 주당 수업 횟수. 설정이 없으면 3.</summary>
    public async Task<int> GetWeeklyClassCountAsync()
    {
        await using var conn = await OpenAsync();
        var value = await conn.ExecuteScalarAsync<string?>(
            "SELECT value FROM DATA_APP_SETTING WHERE key = 'weekly_class_count'");
        return int.TryParse(value, out var count) ? count : 3;
    }
}
