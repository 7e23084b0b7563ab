using Dapper;
using Selmelin.WPF.Common.Models.Result;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>학습 기록 화면 — 이 PC의 모듈별 결과 테이블(DATA_*_RESULT)에서 마친 회차를 읽는다.</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// The order here only sets query order, because the final list is re-sorted by completion
    /// time. Adding a module means adding its table and the module name that is stored on each
    /// entry.
    /// </summary>
    private static readonly (string Table, string Module)[] HistoryTables =
    {
        ("DATA_WORD_RESULT", "WORD"),
        ("DATA_WORD_PHONICS_RESULT", "VOCAPHONICS"),
        ("DATA_PHONICS_RESULT", "PHONICS"),
        ("DATA_PHONICS_FINALTEST_RESULT", "PHONICS_TEST"),
        ("DATA_GRAMMAR_RESULT", "GRAMMAR"),
        ("DATA_SYNTAX_RESULT", "SYNTAX"),
        ("DATA_READING_RESULT", "READING"),
        ("DATA_WRITING_RESULT", "WRITING"),
        ("DATA_SPEAKING_RESULT", "SPEAKING"),
        ("DATA_LISTENING_RESULT", "LISTENING"),
        ("DATA_LIBRARY_RESULT", "LIBRARY"),
        ("DATA_MOCKTEST_RESULT", "MOCKTEST"),
    };

    /// <summary>
    /// from부터 to까지(날짜, 끝 포함) 마친 결과, 최근 것부터. 모듈마다 열이 달라 그 테이블에 있는 열만 읽고,
    /// 없는 테이블이나 student_id·completed_at이 없는 테이블은 건너뛴다.
    /// </summary>
    public async Task<List<StudentHistoryEntry>> GetHistoryEntriesAsync(int studentId, DateTime from, DateTime to)
    {
        await using var conn = await OpenAsync();
        var since = from.ToString("yyyy-MM-dd");
        // The upper bound is the day after to and is used with "<", so every time on the last day
        // is included; for example, a to of the 5th gives an until of the 6th. This relies on
        // completed_at being text that compares in date order.
        var until = to.Date.AddDays(1).ToString("yyyy-MM-dd");
        var list = new List<StudentHistoryEntry>();
        foreach (var (table, module) in HistoryTables)
        {
            // A table that does not exist returns no columns, so the check below skips it.
            var cols = (await conn.QueryAsync<string>("SELECT name FROM pragma_table_info(@table)", new { table }))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!cols.Contains("student_id") || !cols.Contains("completed_at")) continue;
            // Col returns the named column if it exists, otherwise the fallback; nested calls try
            // names in order. For example, a table with unit_id but no unit_no reads unit_id.
            string Col(string name, string otherwise) => cols.Contains(name) ? name : otherwise;
            // IsExtra is true when a DATA_EXTRA_STUDY row has the same result_uid as the result.
            // Tables without that column get a constant 0.
            var extra = cols.Contains("result_uid")
                ? $"EXISTS (SELECT 1 FROM DATA_EXTRA_STUDY x WHERE x.result_uid = {table}.result_uid)"
                : "0";
            var rows = await conn.QueryAsync<HistoryRow>(
                $@"SELECT {Col("result_id", "0")} AS ResultId, {Col("unit_no", Col("unit_id", Col("book_id", Col("day_no", Col("course_id", "0")))))} AS UnitNo,
                          {Col("inning", "1")} AS Inning,
                          {Col("score", Col("score_final", Col("test_score", Col("write_score", Col("write_score_final", "NULL")))))} AS Score,
                          {Col("total_count", "0")} AS TotalCount, {Col("correct_count", "0")} AS CorrectCount,
                          completed_at AS CompletedAt, {extra} AS IsExtra
                     FROM {table}
                    WHERE student_id = @studentId AND completed_at >= @since AND completed_at < @until",
                new { studentId, since, until });
            foreach (var r in rows)
            {
                // Rows whose completed_at text DateTime.TryParse cannot read are dropped without
                // any notice.
                if (!DateTime.TryParse(r.CompletedAt, out var at)) continue;
                // Counts and ids are read as long and narrowed to int. The score is read as double
                // and rounded, for example 86.5 becomes 86, because Math.Round rounds halves to
                // the even number.
                list.Add(new StudentHistoryEntry
                {
                    ModuleName = module,
                    ResultId = r.ResultId,
                    UnitNo = (int)r.UnitNo,
                    Inning = (int)r.Inning,
                    Score = r.Score is { } s ? (int)Math.Round(s) : null,
                    TotalCount = (int)r.TotalCount,
                    CorrectCount = (int)r.CorrectCount,
                    CompletedAt = at,
                    IsExtra = r.IsExtra,
                });
            }
        }
        // Sorting happens after every table is merged, so entries from different modules
        // interleave by completion time.
        return list.OrderByDescending(e => e.CompletedAt).ToList();
    }

    /// <summary>
    /// Uses wide types because SQLite returns integers as Int64 and the Score expression may be an
    /// integer, a real or NULL; each value is narrowed when the entry is built.
    /// </summary>
    private sealed class HistoryRow
    {
        public long ResultId { get; set; }
        public long UnitNo { get; set; }
        public long Inning { get; set; }
        public double? Score { get; set; }
        public long TotalCount { get; set; }
        public long CorrectCount { get; set; }
        public string? CompletedAt { get; set; }
        public bool IsExtra { get; set; }
    }
}
