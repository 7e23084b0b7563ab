/*
 * Runs one syntax-writing study session for the current student by swapping CurrentPhaseViewModel
 * between a unit list, study, exam, review and result screens. InitializeAsync loads the pace, the
 * restudy flag and the unit range, then shows the unit list. Each unit's start button calls
 * StartUnitFlowAsync, which opens a learning scope once and loads that unit's sentences. The
 * phases then chain through their OnNextRequested callbacks, and each phase's results are matched
 * to its sentence list by index. ShowResultAsync stores scores, logs and mastery, and its close
 * callback returns to the unit list until every unit in range has a result for today, after which
 * OnSessionCompleted leaves for the shell.
 */
using Microsoft.Extensions.DependencyInjection;

using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Academy.Services.Network.ApiClients;
using Selmelin.WPF.Academy.ViewModels.Academy.Syntax.Phases;
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Academy.Views.Academy;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Syntax;

/// <summary>
/// 영작마스터(SYNTAX) 학습 오케스트레이터.
/// 5단계 Phase 전환: SessionStart → Study → Exam → Review → Result
/// </summary>
public class SyntaxLearningViewModel : BaseViewModel
{
    /// <summary>
    /// Used only by OnSessionCompleted, to get the shell view model at the moment of navigation.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly SessionService _session;
    private readonly SyntaxSessionService _syntaxSession;
    private readonly ScoringService _scoringService;
    private readonly NavigationService _navigation;
    private readonly DataDatabaseService _dataDb;
    private readonly ContentDatabaseService _contentDb;
    private readonly ResultSyncService _resultSync;
    private readonly AppHeaderViewModel _headerVm;
    private readonly LearningSessionApiClient _sessionClient;
    private readonly AcademyContext _academyContext;
    /// <summary>
    /// Created when the first unit is started and kept across later units; OnSessionCompleted
    /// completes it and sets it back to null.
    /// </summary>
    private LearningSessionScope? _scope;

    /// <summary>
    /// Assigned by ShowSessionStartAsync or a phase method; it stays unassigned if InitializeAsync
    /// ends early because the unit is missing.
    /// </summary>
    private BaseViewModel _currentPhaseViewModel = null!;
    public AppHeaderViewModel HeaderVm => _headerVm;
    public BaseViewModel CurrentPhaseViewModel
    {
        get => _currentPhaseViewModel;
        set => SetProperty(ref _currentPhaseViewModel, value);
    }

    // ── 현재 세션 상태 ──────────────────────────────────────────
    public int CurrentUnitId { get; private set; }
    public int CurrentCourseId { get; private set; }
    /// <summary>
    /// Replaced from the database in InitializeAsync and passed on only to MarkUnitStudiedAsync.
    /// </summary>
    private int _pace = 1;
    /// <summary>
    /// Inclusive list of unit ids from the current unit to the range end, e.g. 5 and 7 give [5, 6,
    /// 7]; the unit list, CheckAndAdvanceAsync and ReturnToIntroOrCompleteAsync all loop over it.
    /// </summary>
    private List<int> _unitIds = new();
    public List<SyntaxSentence> CurrentStudySentences { get; private set; } = new();
    public List<SyntaxSentence> CurrentExamSentences { get; private set; } = new();
    public List<SyntaxReviewSentence> CurrentReviewSentences { get; private set; } = new();
    /// <summary>
    /// Filled in LoadAndStartAsync from palette level 1 and handed unchanged to every phase view
    /// model.
    /// </summary>
    public List<(string Color, string Label)> CurrentPalette { get; private set; } = new();

    /// <summary>
    /// Results stay in memory, with entry i belonging to sentence i of CurrentExamSentences or
    /// CurrentReviewSentences; they stay null until that phase's next callback runs.
    /// </summary>
    private IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult>? _examResults;
    private IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult>? _reviewResults;
    /// <summary>
    /// True when the SYNTAX unit was already studied today; CheckAndAdvanceAsync sends the inverse
    /// as isFirstStudyToday.
    /// </summary>
    private bool _isRestudy;

    // ── 생성자 ──────────────────────────────────────────────────

    public SyntaxLearningViewModel(
        IServiceProvider services,
        SessionService session,
        SyntaxSessionService syntaxSession,
        ScoringService scoringService,
        NavigationService navigation,
        DataDatabaseService dataDb,
        ContentDatabaseService contentDb,
        ResultSyncService resultSync,
        AppHeaderViewModel headerVm,
        LearningSessionApiClient sessionClient,
        AcademyContext academyContext)
    {
        _services = services;
        _session = session;
        _syntaxSession = syntaxSession;
        _scoringService = scoringService;
        _navigation = navigation;
        _dataDb = dataDb;
        _contentDb = contentDb;
        _resultSync = resultSync;
        _headerVm = headerVm;
        _sessionClient = sessionClient;
        _academyContext = academyContext;
    }

    // ── 초기화 ──────────────────────────────────────────────────

    public async Task InitializeAsync()
    {
        // A student must be logged in; the null-forgiving access throws NullReferenceException
        // otherwise.
        int studentId = _session.CurrentStudent!.StudentId;
        _pace = await _dataDb.GetUserLocPaceAsync(studentId, "SYNTAX");
        _isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "SYNTAX");

        // 학습 범위의 Unit 리스트 구성 (자동 진행하지 않음)
        var (currentUnit, unitEnd) = await _dataDb.GetUnitRangeToStudyAsync(studentId, "SYNTAX");
        // Count is end minus start plus one, so units 3 to 5 give three ids; an end exactly one
        // below the start gives an empty list, and a lower end makes Enumerable.Range throw.
        _unitIds = Enumerable.Range(currentUnit, unitEnd - currentUnit + 1).ToList();
        CurrentUnitId = currentUnit;

        var unit = await _syntaxSession.GetUnitAsync(CurrentUnitId);
        // A missing first unit ends the whole session before the unit list is ever shown.
        if (unit == null) { OnSessionCompleted(); return; }
        CurrentCourseId = unit.CourseId;

        await ShowSessionStartAsync();
    }

    // ── 세션 시작 화면 ──────────────────────────────────────────

    private async Task ShowSessionStartAsync()
    {
        int studentId = _session.CurrentStudent!.StudentId;

        // 각 UnitId에 대해 당일 결과 존재 여부 확인
        var completedFlags = new List<bool>();
        // Runs one sequential database query per unit; a flag is true when that unit already has a
        // result for today.
        foreach (int unitId in _unitIds)
        {
            var pending = await _dataDb.GetTodaySyntaxResultAsync(studentId, unitId);
            completedFlags.Add(pending != null);
        }

        var vm = new SyntaxSessionStartViewModel();
        await vm.InitializeAsync(_unitIds, completedFlags, _contentDb);

        foreach (var item in vm.UnitItems)
        {
            // Copies the id now, so each button starts the unit it was built for, whatever the
            // item holds later.
            int capturedUnitId = item.UnitId;
            item.OnStartRequested = () => StartUnitFlowAsync(capturedUnitId);
        }

        // The header is set to non-learning before the unit list is shown.
        await UpdateHeaderContextAsync(false);
        CurrentPhaseViewModel = vm;
    }

    /// <summary>사용자가 특정 Unit의 "이 Unit 학습하기" 버튼을 눌렀을 때 실행</summary>
    private async Task StartUnitFlowAsync(int unitId)
    {
        CurrentUnitId = unitId;

        var unit = await _syntaxSession.GetUnitAsync(CurrentUnitId);
        // If the unit is not found, CurrentCourseId keeps its previous value.
        if (unit != null) CurrentCourseId = unit.CourseId;

        // Unit 학습 플로우 시작 시 Scope 아직 없으면 생성
        if (_scope == null)
        {
            _scope = new LearningSessionScope(_sessionClient);
            // Without a student id the scope object still exists but is never started or
            // registered, and later units skip this block because _scope is no longer null.
            int sid = _session.CurrentStudent?.StudentId ?? 0;
            if (sid > 0)
            {
                await _scope.StartAsync(_academyContext.Code, sid, "SYNTAX");
                _headerVm.RegisterLearningScope(_scope);
            }
        }
        
        await LoadAndStartAsync();
    }

    // ── 유닛 로드 & 학습 시작 ───────────────────────────────────

    private async Task LoadAndStartAsync()
    {
        int studentId = _session.CurrentStudent!.StudentId;

        // The palette level is fixed at 1 for every unit.
        CurrentPalette = _syntaxSession.GetLevelPalette(1);
        CurrentStudySentences = await _syntaxSession.LoadStudySentencesAsync(CurrentUnitId);
        CurrentExamSentences = await _syntaxSession.LoadExamSentencesAsync(CurrentUnitId);
        CurrentReviewSentences = await _syntaxSession.LoadReviewSentencesAsync(studentId, CurrentUnitId, 5);

        // No study sentences ends the whole session, not only this unit.
        if (CurrentStudySentences.Count == 0) { OnSessionCompleted(); return; }

        // 진행 상태를 조회해 이어서 시작
        var (savedUnitId, step) = await _dataDb.GetSyntaxProgressAsync(studentId);
        // The saved step resumes a half-finished unit of the same id: 2 or 3 goes to the exam,
        // because exam results are held only in memory, and anything else starts at study.
        switch (savedUnitId == CurrentUnitId ? step : 0)
        {
            case 2:
            case 3: await ShowExamAsync(); break;
            default: await ShowStudyAsync(); break;
        }
    }

    // ── Phase 전환 메서드 ──────────────────────────────────────

    private async Task ShowStudyAsync()
    {
        var vm = new SyntaxStudyViewModel(
            CurrentStudySentences, CurrentCourseId, CurrentPalette, _syntaxSession);

        // A failed progress write is swallowed so the student still reaches the exam.
        vm.OnNextRequested = async () =>
        {
            // STEP 2로 진행하기 전에 exam_step을 2로 갱신
            try
            {
                int sid = _session.CurrentStudent!.StudentId;
                // Step 2 makes a later LoadAndStartAsync for this unit resume at the exam.
                await _dataDb.UpdateSyntaxProgressAsync(sid, CurrentUnitId, 2);
            }
            catch (Exception)
            {
            }

            await ShowExamAsync();
        };

        // The phase is initialized and the header updated before it becomes visible.
        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowExamAsync()
    {
        // With no exam sentences the session ends, even though step 2 may already be saved.
        if (CurrentExamSentences.Count == 0) { OnSessionCompleted(); return; }

        var vm = new SyntaxExamViewModel(
            CurrentExamSentences, CurrentCourseId, CurrentPalette,
            _syntaxSession, _scoringService);

        vm.OnNextRequested = async () =>
        {
            // Keeps the exam view model's result list for ShowResultAsync and the mastery update.
            _examResults = vm.Results;
            // Step 3 is written only when a review follows; otherwise the saved step stays 2 and
            // ShowReviewAsync moves straight to the results.
            if (CurrentReviewSentences.Count > 0)
            {
                // STEP 3로 진행하기 전에 exam_step을 3으로 갱신
                try
                {
                    int sid = _session.CurrentStudent!.StudentId;
                    await _dataDb.UpdateSyntaxProgressAsync(sid, CurrentUnitId, 3);
                }
                catch (Exception)
                {
                }
            }
            await ShowReviewAsync();
        };

        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowReviewAsync()
    {
        if (CurrentReviewSentences.Count == 0)
        {
            await ShowResultAsync();
            return;
        }

        var vm = new SyntaxReviewViewModel(
            CurrentReviewSentences, CurrentCourseId, CurrentPalette, _syntaxSession, _scoringService);

        // The callback is synchronous, so ShowResultAsync is started and its task is discarded,
        // not awaited.
        vm.OnNextRequested = () =>
        {
            _reviewResults = vm.Results;
            _ = ShowResultAsync();
        };

        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    // ── 결과 저장 & 표시 ───────────────────────────────────────

    private async Task ShowResultAsync()
    {
        int studentId = _session.CurrentStudent!.StudentId;

        var unit = await _syntaxSession.GetUnitAsync(CurrentUnitId);
        // D2 pads the unit number, e.g. UnitNo 3 titled "Tense" gives "[03] Tense"; a missing unit
        // gives "Unit 12" for id 12.
        string unitTitle = unit != null ? $"[{unit.UnitNo:D2}] {unit.UnitTitle}" : $"Unit {CurrentUnitId}";

        var resultInputs = new List<SyntaxResultInput>();
        var logEntries = new List<SyntaxLogEntry>();

        // 시험 결과
        if (_examResults != null)
        {
            for (int i = 0; i < _examResults.Count; i++)
            {
                // Results with no matching sentence at the same index are skipped, so the inputs
                // and logs never hold more rows than there are sentences.
                var s = i < CurrentExamSentences.Count ? CurrentExamSentences[i] : null;
                if (s == null) continue;

                var r = _examResults[i];
                // Exam rows are marked with list type "-" and step 1; review rows use "REVIEW" and
                // step 2.
                resultInputs.Add(BuildResultInput(s, r, "-", 1));
                logEntries.Add(BuildLogEntry(
                    sentenceId: s.SentenceId, tagCode: s.TagCode,
                    r: r, allWords: ExtractWords(s.EngChunk),
                    listType: "-", stepType: 1));
            }
        }

        // 복습 결과
        if (_reviewResults != null)
        {
            for (int i = 0; i < _reviewResults.Count; i++)
            {
                var s = i < CurrentReviewSentences.Count ? CurrentReviewSentences[i] : null;
                if (s == null) continue;

                var r = _reviewResults[i];
                resultInputs.Add(BuildResultInputFromReview(s, r, "REVIEW", 2));
                logEntries.Add(BuildLogEntry(
                    sentenceId: s.SentenceId, tagCode: s.TagCode,
                    r: r, allWords: ExtractWords(s.EngChunk),
                    listType: "REVIEW", stepType: 2));
            }
        }

        double scoreFirstRaw = AvgScore(_examResults);
        // A null list makes the lifted comparison false, so a skipped or empty review gives a null
        // review score.
        double? scoreReviewRaw = _reviewResults?.Count > 0 ? AvgScore(_reviewResults) : null;
        // With a review the final score is the mean of both phases, e.g. exam 80 and review 90
        // give 85; without one it equals the exam score.
        double scoreFinalRaw = scoreReviewRaw.HasValue
            ? (scoreFirstRaw + scoreReviewRaw.Value) / 2.0
            : scoreFirstRaw;

        // Math.Round rounds halves to even, so 84.5 becomes 84 and 85.5 becomes 86.
        int scoreFirst = (int)Math.Round(scoreFirstRaw);
        int? scoreReview = scoreReviewRaw.HasValue ? (int)Math.Round(scoreReviewRaw.Value) : null;
        int scoreFinal = (int)Math.Round(scoreFinalRaw);
        int totalCount = resultInputs.Count;
        // A sentence counts as correct only when both its syntax ratio and its Korean ratio reach
        // 1.0; exam and review rows are counted together.
        int correctCount = resultInputs.Count(r =>
            r.Result.ScoreRatio >= 1.0d && r.Result.KorScoreRatio >= 1.0d);

        // DB 저장 (오늘 결과 있으면 UPDATE, 없으면 INSERT)
        try
        {
            // Only one result row is kept per unit per day: insert when none exists, overwrite
            // only a higher final score, and otherwise keep the old row. E.g. a stored 70 stays
            // when the new score is 65, yet this attempt's logs are still added under that row.
            var todayResult = await _dataDb.GetTodaySyntaxResultAsync(studentId, CurrentUnitId);
            long resultId;
            if (todayResult == null)
            {
                resultId = await _dataDb.InsertSyntaxResultAsync(
                    studentId, CurrentUnitId, scoreFirst, scoreReview, scoreFinal, totalCount, correctCount);
            }
            else if (scoreFinal > todayResult.ScoreFinal)
            {
                await _dataDb.UpdateSyntaxResultScoreAsync(
                    todayResult.ResultId, scoreFirst, scoreReview, scoreFinal, correctCount);
                resultId = todayResult.ResultId;
            }
            else
            {
                resultId = todayResult.ResultId;
            }

            await _dataDb.InsertSyntaxLogsAsync(resultId, studentId, logEntries);
            // Called without a step argument, unlike the phase transitions.
            await _dataDb.UpdateSyntaxProgressAsync(studentId, CurrentUnitId);
        }
        catch (Exception)
        {
        }

        // 마스터리 업데이트 및 다음 Unit 진행
        try
        {
            // Kept in its own try block, so a failed result save does not stop the mastery update
            // and unit advance.
            await UpdateMasteryAndAdvanceAsync(studentId, unit);
        }
        catch (Exception)
        {
        }

        // 로깅 동기화
        _resultSync.SyncWithImmediateRetryAsync();

        // Receives the unrounded scores, while the database gets the rounded ones.
        var vm = new SyntaxResultViewModel(
            unitTitle, resultInputs, scoreFirstRaw, scoreReviewRaw, scoreFinalRaw);
        // Closing either goes back to the unit list or ends the session, depending on today's
        // results.
        vm.OnCloseRequested = () => ReturnToIntroOrCompleteAsync();

        await UpdateHeaderContextAsync(isLearning: false);
        CurrentPhaseViewModel = vm;
    }

    // ── 마스터리 업데이트 & 진행 ────────────────────────────────

    private async Task UpdateMasteryAndAdvanceAsync(int studentId, SyntaxUnit? unit)
    {
        // 1) 신규 태그 mastery INSERT (방금 학습한 unit의 태그)
        if (unit != null && !string.IsNullOrWhiteSpace(unit.TagCode))
        {
            // The tag just studied starts at mastery 1, with its next review at current unit plus
            // interval, e.g. unit 10 and interval 3 give 13.
            int newInterval = await _syntaxSession.GetSyntaxReviewIntervalAsync(mastery: 1);
            int nextReviewUnitId = CurrentUnitId + newInterval;
            await _dataDb.InsertSyntaxMasteryAsync(studentId, unit.TagCode, CurrentUnitId, nextReviewUnitId);
        }

        // 2) 복습 완료 시 복습 대상 태그별 정답률 집계 → mastery 갱신
        if (_reviewResults != null && _reviewResults.Count > 0)
        {
            var dueTags = await _dataDb.GetSyntaxReviewDueTagsAsync(studentId, CurrentUnitId);
            // Expects due tags with distinct codes; a duplicate TagCode makes ToDictionary throw,
            // which the caller's catch absorbs.
            var masteryMap = dueTags.ToDictionary(t => t.TagCode, t => t.Mastery);

            // 복습 문장을 TagCode 기준으로 그룹핑하여 정답률 계산
            var tagStats = new Dictionary<string, (int Total, int Correct)>();
            for (int i = 0; i < _reviewResults.Count; i++)
            {
                var s = i < CurrentReviewSentences.Count ? CurrentReviewSentences[i] : null;
                if (s == null || string.IsNullOrWhiteSpace(s.TagCode)) continue;

                if (!tagStats.TryGetValue(s.TagCode, out var stat))
                    stat = (0, 0);
                stat.Total++;
                // A review sentence counts as correct here on its syntax ratio alone, unlike
                // correctCount, which also needs the Korean ratio.
                if (_reviewResults[i].ScoreRatio >= 1.0d) stat.Correct++;
                // The tuple is a copy, so the updated count must be written back or it is lost.
                tagStats[s.TagCode] = stat;
            }

            foreach (var (tagCode, (total, correct)) in tagStats)
            {
                bool success = _syntaxSession.JudgeTagSuccess(correct, total);
                // A tag with no due mastery row is treated as mastery 1.
                int currentMastery = masteryMap.TryGetValue(tagCode, out var m) ? m : 1;
                // Success raises mastery by one up to 4 (2 becomes 3, 4 stays 4); failure keeps
                // it, and the next review is scheduled from the resulting level.
                int newMastery = success ? Math.Min(currentMastery + 1, 4) : currentMastery;
                int interval = await _syntaxSession.GetSyntaxReviewIntervalAsync(newMastery);
                int nextReviewUnitId = CurrentUnitId + interval;
                await _dataDb.UpdateSyntaxMasteryAsync(studentId, tagCode, newMastery, nextReviewUnitId, CurrentUnitId);
            }
        }

        // 3) 다음 Unit 진행 (Study 완료 + Review 완료/없음)
        await CheckAndAdvanceAsync(studentId);
    }

    // ── ResultInput 빌더 ───────────────────────────────────────

    private static SyntaxResultInput BuildResultInput(
        SyntaxSentence s, SyntaxSessionService.SyntaxSentenceResult r, string listType, int stepType) =>
        new()
        {
            SentenceId = s.SentenceId,
            EngText = s.EngText,
            EngChunk = s.EngChunk,
            KorChunk = s.KorChunk,
            SyntaxChunk = s.SyntaxChunk,
            TagCode = s.TagCode,
            ListType = listType,
            StepType = stepType,
            Result = r,
        };

    /// <summary>
    /// Builds the same input as BuildResultInput from a review sentence, which is a separate type.
    /// </summary>
    private static SyntaxResultInput BuildResultInputFromReview(
        SyntaxReviewSentence s, SyntaxSessionService.SyntaxSentenceResult r, string listType, int stepType) =>
        new()
        {
            SentenceId = s.SentenceId,
            EngText = s.EngText,
            EngChunk = s.EngChunk,
            KorChunk = s.KorChunk,
            SyntaxChunk = s.SyntaxChunk,
            TagCode = s.TagCode,
            ListType = listType,
            StepType = stepType,
            Result = r,
        };

    /// <summary>SentenceResult → SyntaxLogEntry 변환. 청크별 답안 포함.</summary>
    private static SyntaxLogEntry BuildLogEntry(
        int sentenceId, string tagCode, SyntaxSessionService.SyntaxSentenceResult r, string[] allWords,
        string listType, int stepType)
    {
        // Ratios become percentages, e.g. 0.75 becomes 75.
        double syntaxScore = r.ScoreRatio * 100.0;
        double korScore = r.KorScoreRatio * 100.0;
        double sentenceScore = r.CombinedScoreRatio * 100.0;
        // Uses the same rule as correctCount in ShowResultAsync: both syntax and Korean must be
        // perfect.
        bool isCorrect = r.ScoreRatio >= 1.0d && r.KorScoreRatio >= 1.0d;

        var chunks = new List<SyntaxLogChunkEntry>();
        for (int ci = 0; ci < r.ChunkResults.Count; ci++)
        {
            var chunk = r.ChunkResults[ci];
            // The Korean result is matched by chunk index; when it is missing the chunk is logged
            // as not correct, scored 0 and graded WRONG.
            var korRes = ci < r.KorChunkResults.Count ? r.KorChunkResults[ci] : null;

            string? studentChunkWords = null;
            // Indices refer to the flattened word list from ExtractWords, e.g. words [I, am, a,
            // boy] with indices [2, 3] give "a boy"; indices past the end are dropped.
            if (chunk.StudentWordIndices is { Length: > 0 })
                studentChunkWords = string.Join(" ",
                    chunk.StudentWordIndices
                        .Where(idx => idx < allWords.Length)
                        .Select(idx => allWords[idx]));

            string step = korRes?.GradeStep ?? "WRONG";
            // A missing grade step, or any value outside this fixed set, is logged as WRONG.
            string gradeStep = step is "CACHE" or "ADMIN" or "MORPH" or "GPT_1" or "GPT_2" or "WRONG"
                ? step : "WRONG";

            chunks.Add(new SyntaxLogChunkEntry
            {
                ChunkIdx = ci,
                ChunkCode = chunk.AnswerCode,
                StudentChunkWords = studentChunkWords,
                SyntaxCorrect = chunk.IsCorrect,
                StudentKorInput = korRes?.StudentInput,
                KorCorrect = korRes?.IsCorrect ?? false,
                KorScore = korRes?.Score ?? 0.0d,
                GradeStep = gradeStep
            });
        }

        return new SyntaxLogEntry
        {
            SentenceId = sentenceId,
            ListType = listType,
            StepType = stepType,
            TagCode = tagCode,
            IsCorrect = isCorrect,
            SyntaxScore = syntaxScore,
            KorScore = korScore,
            SentenceScore = sentenceScore,
            Chunks = chunks
        };
    }

    // ── 헬퍼 ───────────────────────────────────────────────────

    private static string[] ExtractWords(string engChunk)
    {
        // Null, empty or blank chunk text yields no words, so every student index is dropped.
        if (string.IsNullOrWhiteSpace(engChunk)) return [];
        return engChunk.Split('/', StringSplitOptions.RemoveEmptyEntries)
                       .SelectMany(c => c.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                       .ToArray();
    }

    /// <summary>
    /// Averages CombinedScoreRatio as a percentage, e.g. 0.8 and 1.0 give 90; no results give 0.
    /// </summary>
    private static double AvgScore(IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult>? results)
        => results == null || results.Count == 0
            ? 0
            : results.Average(r => r.CombinedScoreRatio) * 100.0;

    /// <summary>
    /// Reloads the unit and course name on every call, so the header shows whatever CurrentUnitId
    /// and CurrentCourseId hold at that moment.
    /// </summary>
    private async Task UpdateHeaderContextAsync(bool isLearning)
    {
        var unit = await _syntaxSession.GetUnitAsync(CurrentUnitId);
        string courseName = await _contentDb.GetSyntaxCourseNameAsync(CurrentCourseId);
        _headerVm.SetContext(courseName, unit?.UnitTitle, isLearning);
    }

    /// <summary>
    /// Stops at the first unit without a result for today; only when every unit in range has one is
    /// the unit marked studied, with this session's pace.
    /// </summary>
    private async Task CheckAndAdvanceAsync(int studentId)
    {
        foreach (int unitId in _unitIds)
        {
            var todayResult = await _dataDb.GetTodaySyntaxResultAsync(studentId, unitId);
            if (todayResult == null) return; // 아직 학습하지 않은 Unit 존재
        }
        // 리스트 전체 학습 완료 → 다음 Unit 진행
        await _dataDb.MarkUnitStudiedAsync(studentId, "SYNTAX", isFirstStudyToday: !_isRestudy, pace: _pace);
    }

    /// <summary>
    /// Uses the same result check as CheckAndAdvanceAsync to pick between the unit list and the end
    /// of the session.
    /// </summary>
    private async Task ReturnToIntroOrCompleteAsync()
    {
        int studentId = _session.CurrentStudent!.StudentId;
        foreach (int unitId in _unitIds)
        {
            var todayResult = await _dataDb.GetTodaySyntaxResultAsync(studentId, unitId);
            if (todayResult == null)
            {
                // 아직 학습하지 않은 Unit 존재 → 소개 카드로 복귀
                await ShowSessionStartAsync();
                return;
            }
        }
        // 전부 완료 → 세션 종료
        OnSessionCompleted();
    }

    /// <summary>
    /// async void, so callers cannot await it; each of its two steps catches its own exceptions.
    /// </summary>
    private async void OnSessionCompleted()
    {
        try
        {
            // Completes the scope, removes it from the header and clears it, so a later start
            // would create a new one.
            if (_scope != null)
            {
                await _scope.CompleteAsync();
                _headerVm.ClearLearningScope();
                _scope = null;
            }
        }
        catch (Exception)
        {
        }

        try
        {
            // Refreshes the shell's current child before navigating to the shell view.
            var shellVm = _services.GetRequiredService<AcademyShellViewModel>();
            await shellVm.RefreshCurrentChildAsync();
            _navigation.Navigate(new AcademyShellView(shellVm));
        }
        catch (Exception)
        {
        }
    }
}
