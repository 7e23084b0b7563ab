using System.Linq;
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Phonics.Services;

/// <summary>공통 결과 루프 ↔ 파닉스 저장소 연결. 결과 body는 IResultOutbox(PhonicsResultOutbox)가 담당 — 여기선 비움.</summary>
public sealed class PhonicsResultStore : IResultStore
{
    private readonly DataDatabaseService _dataDb;

    /// <summary>화면 쪽이 이어 풀기 복구 때 넣는 현재 회차 스텝 목록(StepId 읽기용). 평소엔 비어 있음.</summary>
    public System.Collections.Generic.IReadOnlyList<PhonicsStep> Steps { get; set; } = System.Array.Empty<PhonicsStep>();

    public PhonicsResultStore(DataDatabaseService dataDb)
    {
        _dataDb = dataDb;
    }

    public string Module => "PHONICS";

    /// <summary>
    /// Returns null when the student has no unfinished row for this unit.
    /// </summary>
    public async Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo)
    {
        var found = await _dataDb.GetIncompletePhonicsResultAsync(studentId, unitNo);
        if (found == null) return null;
        // LAST_STEP_NO는 우리가 기록한 "다 푼 스텝" 수 — 보수적으로 스텝 수를 넘지 않게(바깥 어긋남 방지)
        var lastStepNo = System.Math.Clamp(found.Value.lastStepNo, 0, Steps.Count);
        return new IncompleteRow(found.Value.resultId, found.Value.inning, lastStepNo);
    }

    public async Task<int> MaxCompletedInningAsync(int studentId, int unitNo)
    {
        var innings = await _dataDb.GetPhonicsUnitInningsAsync(studentId);
        // A unit with no completed inning reports 0.
        return innings.TryGetValue(unitNo, out var inning) ? inning : 0;
    }

    public Task<long> StartRowAsync(int studentId, int unitNo, int inning) =>
        _dataDb.StartPhonicsResultAsync(studentId, unitNo, inning);

    public async Task<(int inning, int journeyNo)> ReadInningAsync(long resultId, int studentId)
    {
        var inning = await _dataDb.GetPhonicsResultInningAsync(resultId);
        var journeyNo = await _dataDb.GetJourneyNoAsync(studentId, Module);
        return (inning, journeyNo);
    }

    /// <summary>
    /// lastStepNo is a count of finished steps; Take tolerates a value past Steps.Count and passes
    /// every step id.
    /// </summary>
    public Task PrepareResumeAsync(long resultId, int lastStepNo)
    {
        // 이미 푼 앞쪽 lastStepNo개 스텝의 StepId를 넘긴다
        var stepIds = Steps.Take(lastStepNo).Select(s => s.StepId).ToList();
        return _dataDb.PreparePhonicsResumeAsync(resultId, stepIds);
    }

    public Task MarkStepAsync(long resultId, int stepNo) => _dataDb.MarkPhonicsStepPassedAsync(resultId, stepNo);

    /// <summary>
    /// body is not stored here, since the outbox builds the upload body from the database.
    /// </summary>
    public Task CompleteAsync(long resultId, int durationSec, ResultBody body) =>
        _dataDb.CompletePhonicsResultAsync(resultId, durationSec);

    /// <summary>PHONICS 행 → RESULT_UID(타블릿+서버 전역). 학생 답안은 이걸로 색인.</summary>
    public Task<string> ResultUidAsync(long resultId) => _dataDb.EnsureResultUidAsync("DATA_PHONICS_RESULT", resultId);
}
