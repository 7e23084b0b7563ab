using System.Text.Json;
using System.Threading.Tasks;

using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Word.Services;

/// <summary>
/// WordResultStore — Word 학습 결과(DATA_WORD_RESULT 행) Store.
///
/// SessionEngine 이 의존하는 IResultStore 의 DATA DB(DataDatabaseService) 어댑터:
///   - 이어하기(미완료 1건) / 회차(차수) 계산
///   - 학습 시작 행 생성(InsertWordResultStartAsync)
///   - RestoreProgressAsync 용 (inning, journeyNo) 복원
///   - 단계 통과 마킹(MarkWordPhasePassedAsync)
///   - 종료 저장(WordSessionService.SaveSessionAsync)
/// </summary>
public sealed class WordResultStore : IResultStore
{
    /// <summary>
    /// The store keeps per-session state (_inning and the public properties), so one instance
    /// serves one study session at a time.
    /// </summary>
    private readonly DataDatabaseService _dataDb;
    private readonly WordSessionService _wordSession;
    private readonly SessionService _session;

    public string Module => "WORD";

    /// <summary>학습 레벨. 이어하기/InsertWordResultStart 에 사용.</summary>
    public int Level { get; set; }
    /// <summary>그 회차의 신규단어 수 — InsertWordResultStart 의 new_word_count</summary>
    public int NewWordCount { get; set; }
    /// <summary>종료 시점 세션 스냅샷</summary>
    public WordSession? Current { get; set; }
    /// <summary>종료 시점 학습 위치</summary>
    public Selmelin.WPF.Common.Models.Domain.WordUserLoc? Loc { get; set; }

    /// <summary>
    /// SessionType: 이어하기 조회와 학습 시작 행 생성에 사용하는 세션 종류
    /// </summary>
    public string SessionType { get; set; } = "";

    public WordResultStore(
        DataDatabaseService dataDb,
        WordSessionService wordSession,
        SessionService session)
    {
        _dataDb = dataDb;
        _wordSession = wordSession;
        _session = session;
    }

    /// <summary>
    /// 학생·레벨·단원 미완료 세션 1건.
    /// Phase 계산: Step1_3 → 3, Step1_2 → 2, Step1_1 → 1, 없음 → 0
    /// </summary>
    public async Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo)
    {
        var r = await _dataDb.GetIncompleteWordResultAsync(
            studentId, Level, unitNo, SessionType);
        if (r == null) return null;

        var (resultId, inning, step1_1, step1_2, step1_3) = r.Value;
        // Highest passed step wins regardless of the lower flags, e.g. step1_1=0, step1_2=1,
        // step1_3=0 gives phase 2.
        int phase = step1_3 == 1 ? 3 : step1_2 == 1 ? 2 : step1_1 == 1 ? 1 : 0;
        // Remembered so ReadInningAsync returns the resumed inning without another query.
        _inning = inning;
        return new IncompleteRow(resultId, inning, phase);
    }

    /// <summary>완료된 차수 중 최대값. 없으면 0.</summary>
    public Task<int> MaxCompletedInningAsync(int studentId, int unitNo)
        => _dataDb.GetWordUnitMaxInningAsync(studentId, Level, unitNo);

    /// <summary>
    /// Defaults to 1 when neither FindIncompleteAsync nor StartRowAsync has run yet.
    /// </summary>
    private int _inning = 1;

    /// <summary>학습 시작: DATA_WORD_RESULT 행 생성, resultId 반환. (Level/NewWordCount 는 프로퍼티로)</summary>
    public Task<long> StartRowAsync(int studentId, int unitNo, int inning)
    {
        _inning = inning;
        return _dataDb.InsertWordResultStartAsync(
            studentId, Level, unitNo, SessionType, inning, NewWordCount);
    }

    /// <summary>RestoreProgressAsync 용: 현재 회차와 journey_no.</summary>
    public async Task<(int inning, int journeyNo)> ReadInningAsync(long resultId, int studentId)
    {
        // The resultId is not used; the inning comes from the last find or start call on this
        // instance.
        int inning = _inning;
        int journeyNo = await _dataDb.GetJourneyNoAsync(studentId, Module);
        return (inning, journeyNo);
    }

    /// <summary>WORD는 이어하기 전에 준비할 작업이 없다.</summary>
    public Task PrepareResumeAsync(long resultId, int lastStepNo) => Task.CompletedTask;

    /// <summary>Step stepNo(1~3) 통과 마킹.</summary>
    private static readonly string[] StepNames = { "step1_1", "step1_2", "step1_3" };
    /// <summary>
    /// Step numbers outside 1..3 are ignored silently, so an unknown step never writes a column
    /// name.
    /// </summary>
    public Task MarkStepAsync(long resultId, int stepNo)
        => (stepNo >= 1 && stepNo <= StepNames.Length)
            ? _dataDb.MarkWordPhasePassedAsync(resultId, StepNames[stepNo - 1])
            : Task.CompletedTask;

    /// <summary>
    /// 세션 종료 시 dataDb 저장 (WordSessionService.SaveSessionAsync).
    /// 프로퍼티 Current/Loc 와 현재 학생으로 저장하며, 스냅샷이나 학생이 없으면 건너뛴다.
    /// </summary>
    public Task CompleteAsync(long resultId, int durationSec, ResultBody body)
    {
        // Without a snapshot or location nothing is saved, so the result row is left as it was.
        if (Current == null || Loc == null) return Task.CompletedTask;
        // A missing current student maps to 0, which the next check treats as no student.
        int studentId = _session.CurrentStudent?.StudentId ?? 0;
        if (studentId <= 0) return Task.CompletedTask;

        return _wordSession.SaveSessionAsync(studentId, Current, Loc, durationSec);
    }

    /// <summary>학습 시작 시 생성된 DATA_WORD_RESULT 행의 result_uid(없으면 DB util이 생성)</summary>
    public Task<string> ResultUidAsync(long resultId)
        => _dataDb.EnsureResultUidAsync("DATA_WORD_RESULT", resultId);
}
