/*
 * Writes a syntax result row through its life: find an unfinished row or start one, mark steps,
 * prepare a resume, and complete it. The caller sets ScoreFirst, ScoreReview, TotalCount and
 * CorrectCount before CompleteAsync writes them. The inning is cached by FindIncompleteAsync (only
 * when a row is found) or StartRowAsync, and ReadInningAsync returns that cache, so it should run
 * after one of them.
 */
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;
namespace Selmelin.Learning.Syntax.Services;

/// <summary>
/// 문장 성분 연습의 결과표·다시하기기록·마스터리 쓰개예요. 묶음 조립·보내기는
/// <see cref="SyntaxResultOutbox"/> 가 맡아요(묶음 서신 꼴의 송신도구).
/// </summary>
public sealed class SyntaxResultStore : IResultStore
{
    private readonly DataDatabaseService _dataDb;
    /// <summary>
    /// Starts at 1, so ReadInningAsync reports inning 1 if neither a lookup hit nor a start has
    /// run.
    /// </summary>
    private int _inning = 1;

    public SyntaxResultStore(DataDatabaseService dataDb)
    {
        _dataDb = dataDb;
    }

    public string Module => "SYNTAX";

    /// <summary>1차 점수예요 — 완료할 때 결과표에 기록돼요.</summary>
    public int ScoreFirst { get; set; }
    /// <summary>복습 점수예요 — 완료할 때 결과표에 기록돼요.</summary>
    public int? ScoreReview { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }

    public async Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo)
    {
        var found = await _dataDb.GetIncompleteSyntaxResultAsync(studentId, unitNo);
        if (found is null) return null;
        _inning = found.Value.Inning;
        return new IncompleteRow(found.Value.ResultId, found.Value.Inning, found.Value.LastStepNo);
    }

    public Task<int> MaxCompletedInningAsync(int studentId, int unitNo)
        => _dataDb.GetSyntaxUnitMaxInningAsync(studentId, unitNo);

    public async Task<long> StartRowAsync(int studentId, int unitNo, int inning)
    {
        // Only the new row id is kept; the second value of the pair is dropped.
        var (resultId, _) = await _dataDb.StartSyntaxResultAsync(studentId, unitNo, inning);
        _inning = inning;
        return resultId;
    }

    public async Task<(int inning, int journeyNo)> ReadInningAsync(long resultId, int studentId)
    {
        var inning = _inning;
        var journeyNo = await _dataDb.GetJourneyNoAsync(studentId, Module);
        return (inning, journeyNo);
    }

    /// <summary>
    /// lastStepNo is clamped to at least 1, so resuming from step 0 passes 1.
    /// </summary>
    public Task PrepareResumeAsync(long resultId, int lastStepNo)
        => _dataDb.DeleteSyntaxLogsAsync(resultId, Math.Max(1, lastStepNo));

    public Task MarkStepAsync(long resultId, int stepNo)
        => _dataDb.MarkSyntaxStepAsync(resultId, stepNo);

    /// <summary>
    /// A null body.Score is written as a final score of 0.
    /// </summary>
    public Task CompleteAsync(long resultId, int durationSec, ResultBody body)
        => _dataDb.CompleteSyntaxResultAsync(resultId, ScoreFirst, ScoreReview, body.Score ?? 0,
            TotalCount, CorrectCount, durationSec);

    public Task<string> ResultUidAsync(long resultId)
        => _dataDb.EnsureResultUidAsync("DATA_SYNTAX_RESULT", resultId);
}
