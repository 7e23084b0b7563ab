/*
 * Keeps speaking round rows: finding an incomplete round to resume, starting a new row, saving
 * step progress and completing it. FindIncompleteAsync and StartRowAsync both cache the round's
 * inning in _inning, which ReadInningAsync later returns, so one of them must run first or the
 * inning stays 1. Level, IsReviewOnlyDay and ResumeStep are set by the caller before use.
 */
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>말하기 회독 저장소 — DATA_SPEAKING_RESULT(회독 행) + 진행 단계</summary>
public sealed class SpeakingResultStore : IResultStore
{
    private readonly DataDatabaseService _dataDb;
    private readonly SessionService _session;

    /// <summary>현재 진행/바로 끝난 회독의 차수(FindIncompleteAsync·StartRowAsync에서 설정).</summary>
    private int _inning = 1;

    public SpeakingResultStore(DataDatabaseService dataDb, SessionService session)
    {
        _dataDb = dataDb;
        _session = session;
    }

    public string Module => "SPEAKING";

    /// <summary>학생의 현재 레벨 — StartRowAsync가 회독 행에 기록한다.</summary>
    public int Level { get; set; }

    /// <summary>이 회독이 복습만 본 날인지 — StartRowAsync가 회독 행을 만들 때 넘긴다.</summary>
    public bool IsReviewOnlyDay { get; set; }

    /// <summary>이어풀기 재개 단계 — FindIncompleteAsync는 ResumeStep≥2일 때만 미완료 행을 찾고, PrepareResumeAsync가 이 값으로 재개를 준비한다.</summary>
    public int ResumeStep { get; set; }

    /// <summary>true이면 MarkStepAsync(세션 중 단계 진행 저장)를 건너뛴다.</summary>
    public bool SkipStepSave { get; set; }

    public async Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo)
    {
        // A ResumeStep of 0 or 1 means no resume, so no incomplete row is searched for.
        if (ResumeStep < 2)
        {
            return null;
        }
        var row = await _dataDb.GetIncompleteSpeakingResultAsync(studentId, unitNo);
        if (row == null)
        {
            return null;
        }
        // The inning is cached so ReadInningAsync returns the resumed round's inning.
        _inning = row.Value.Inning;
        return new IncompleteRow(row.Value.ResultId, row.Value.Inning, row.Value.LastStepNo);
    }

    public Task<int> MaxCompletedInningAsync(int studentId, int unitNo)
        => _dataDb.GetSpeakingUnitInningAsync(studentId, unitNo);

    public async Task<long> StartRowAsync(int studentId, int unitNo, int inning)
    {
        // Level and IsReviewOnlyDay must already be set; they are written into the new row.
        var (resultId, _) = await _dataDb.StartSpeakingResultAsync(studentId, unitNo, Level, IsReviewOnlyDay, inning);
        _inning = inning;
        return resultId;
    }

    public async Task<(int inning, int journeyNo)> ReadInningAsync(long resultId, int studentId)
    {
        // The inning comes from the cached field, not from a lookup of the row.
        var inning = _inning;
        var journeyNo = await _dataDb.GetJourneyNoAsync(studentId, Module);
        return (inning, journeyNo);
    }

    /// <summary>
    /// Resume is prepared from ResumeStep, not from lastStepNo.
    /// </summary>
    public Task PrepareResumeAsync(long resultId, int lastStepNo)
        => _dataDb.PrepareSpeakingResumeAsync(resultId, ResumeStep);

    public Task MarkStepAsync(long resultId, int stepNo)
    {
        if (SkipStepSave)
        {
            return Task.CompletedTask;
        }
        // Progress is keyed by student, not by result row; with no current student the id is 0 and
        // nothing is saved.
        var studentId = _session.CurrentStudent?.StudentId ?? 0;
        if (studentId <= 0)
        {
            return Task.CompletedTask;
        }
        return _dataDb.UpdateSpeakingCurrentStepAsync(studentId, stepNo);
    }

    public async Task CompleteAsync(long resultId, int durationSec, ResultBody body)
    {
        await _dataDb.CompleteSpeakingResultAsync(resultId);
        // A zero or negative duration leaves the stored duration unchanged.
        if (durationSec > 0)
        {
            await _dataDb.UpdateSpeakingResultDurationAsync(resultId, durationSec);
        }
    }

    /// <summary>
    /// Uses the same table name as SpeakingResultOutbox.Table, so both resolve the same uid for a
    /// row.
    /// </summary>
    public Task<string> ResultUidAsync(long resultId) => _dataDb.EnsureResultUidAsync("DATA_SPEAKING_RESULT", resultId);
}
