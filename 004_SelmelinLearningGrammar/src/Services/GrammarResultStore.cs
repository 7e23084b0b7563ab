/*
 * Creates and updates grammar result rows for a student's unit and keeps the current inning in
 * memory between calls. FindIncompleteAsync or StartRowAsync sets that inning, and ReadInningAsync
 * later returns it together with a journey number read from the database. The caller must set
 * ScoreFirst, TotalCount and CorrectCount before CompleteAsync writes them.
 */
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Grammar.Services;

/// <summary>Grammar 결과행 생성.</summary>
public sealed class GrammarResultStore : IResultStore
{
    private readonly DataDatabaseService _dataDb;
    /// <summary>
    /// Starts at 1, so ReadInningAsync returns inning 1 if neither FindIncompleteAsync nor
    /// StartRowAsync ran first.
    /// </summary>
    private int _inning = 1;

    public GrammarResultStore(DataDatabaseService dataDb)
    {
        _dataDb = dataDb;
    }

    public string Module => "GRAMMAR";

    public int ScoreFirst { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }

    public async Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo)
    {
        var row = await _dataDb.GetIncompleteGrammarResultAsync(studentId, unitNo);
        if (row is null) return null;

        _inning = row.Value.inning;
        // Limits the resume step to the range 0 to 3, so a stored 5 becomes 3 and a stored -1
        // becomes 0.
        var innerStepNo = Math.Clamp(row.Value.lastStepNo, 0, 3);

        return new IncompleteRow(row.Value.resultId, row.Value.inning, innerStepNo);
    }

    public Task<int> MaxCompletedInningAsync(int studentId, int unitNo) =>
        _dataDb.GetGrammarUnitMaxInningAsync(studentId, unitNo);

    public async Task<long> StartRowAsync(int studentId, int unitNo, int inning)
    {
        // The second value returned by StartGrammarResultAsync is ignored, and only the new row id
        // is used.
        var (id, _) = await _dataDb.StartGrammarResultAsync(studentId, unitNo, inning);
        _inning = inning;
        return id;
    }

    public async Task<(int inning, int journeyNo)> ReadInningAsync(long resultId, int studentId)
    {
        var inning = _inning;
        var journeyNo = await _dataDb.GetJourneyNoAsync(studentId, Module);
        return (inning, journeyNo);
    }

    public Task PrepareResumeAsync(long resultId, int lastStepNo) =>
        Task.CompletedTask;

    public Task MarkStepAsync(long resultId, int stepNo) => _dataDb.MarkGrammarStepAsync(resultId, stepNo);

    /// <summary>
    /// A null body.Score is saved as a final score of 0.
    /// </summary>
    public Task CompleteAsync(long resultId, int durationSec, ResultBody body) =>
        _dataDb.CompleteGrammarResultAsync(resultId, ScoreFirst, body.Score ?? 0, TotalCount, CorrectCount, durationSec);

    /// <summary>
    /// It uses the outbox's table constant, so the UID matches the one that GrammarResultOutbox
    /// sends.
    /// </summary>
    public Task<string> ResultUidAsync(long resultId) =>
        _dataDb.EnsureResultUidAsync(GrammarResultOutbox.Table, resultId);
}
