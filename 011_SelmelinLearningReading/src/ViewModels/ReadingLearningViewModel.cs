using System.Diagnostics;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Reading.Services;
using Selmelin.Learning.Reading.ViewModels.Phases;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Navigation;

namespace Selmelin.Learning.Reading.ViewModels;

// === ReadingLearningViewModel 시작 ===
/// <summary>
/// Reading 학습 메인 컨테이너 ViewModel
/// 각 Step별로 등장하는 ViewModel을 관리하며, 단계 이동 권한 및 init/resume 처리를 담당한다.
/// </summary>
public class ReadingLearningViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly SessionService _session;
    private readonly NavigationService _navigation;
    private readonly DataDatabaseService _dataDb;
    private readonly ContentDatabaseService _contentDb;
    private readonly IReadingTranslateScorer _scorer;
    private readonly IWordMeaningScorer _wordScorer;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly ISoundEffectPlayer _soundEffects;
    private readonly IAudioRecorder _recorder;
    private readonly IReadingListenScorer _listenScorer;
    private readonly ReadingSyntaxRule _syntaxRule;
    private readonly ScoringService _scoringService;
    private readonly ReadingSyntaxNarrator _narrator;
    private readonly ILearningHost _host;
    private readonly ReadingResultStore _store;
    private LearningTicket? _ticket;
    private List<SyntaxSentence>? _step6ExamSentences;
    private int _step6Level = 1;

    /// <summary>Set by the entrance before initialization, so the clock covers the whole opening.</summary>
    public Stopwatch? EntryClock { get; set; }

    /// <summary>An extra (bonus) unit from the READING key, or null for the regular lesson.</summary>
    public ExtraUnit? Extra { get; set; }

    // === CurrentPhaseViewModel 시작 ===
    private BaseViewModel? _currentPhaseViewModel;
    public BaseViewModel? CurrentPhaseViewModel
    {
        get => _currentPhaseViewModel;
        set => SetProperty(ref _currentPhaseViewModel, value);
    }
    // === CurrentPhaseViewModel 끝 ===

    // === CurrentUnitId 시작 ===
    public int CurrentUnitId { get; private set; }
    // === CurrentUnitId 끝 ===

    // === CurrentCourseId 시작 ===
    public int CurrentCourseId { get; private set; }
    // === CurrentCourseId 끝 ===

    // === CurrentResultId 시작 ===
    public long CurrentResultId { get; private set; }
    // === CurrentResultId 끝 ===

    // === CurrentUnit 시작 ===
    public ReadingUnit? CurrentUnit { get; private set; }
    // === CurrentUnit 끝 ===

    // === ReadingLearningViewModel 생성자 시작 ===
    public ReadingLearningViewModel(
        IServiceProvider services,
        SessionService session,
        NavigationService navigation,
        DataDatabaseService dataDb,
        ContentDatabaseService contentDb,
        IReadingTranslateScorer scorer,
        IWordMeaningScorer wordScorer,
        IAudioCache audioCache,
        IAudioPlayer audioPlayer,
        ISoundEffectPlayer soundEffects,
        IAudioRecorder recorder,
        IReadingListenScorer listenScorer,
        ReadingSyntaxRule syntaxRule,
        ScoringService scoringService,
        ReadingSyntaxNarrator narrator,
        ILearningHost host,
        ReadingResultStore store)
    {
        _services = services;
        _session = session;
        _navigation = navigation;
        _dataDb = dataDb;
        _contentDb = contentDb;
        _scorer = scorer;
        _wordScorer = wordScorer;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _soundEffects = soundEffects;
        _recorder = recorder;
        _listenScorer = listenScorer;
        _syntaxRule = syntaxRule;
        _scoringService = scoringService;
        _narrator = narrator;
        _host = host;
        _store = store;
    }

    public void StopAudio()
    {
        _audioPlayer.Stop();
        _narrator.Cancel();
    }
    // === ReadingLearningViewModel 생성자 끝 ===

    // === InitializeAsync 시작 ===
    /// <summary>
    /// 초기화 진입점. DB에서 진행 상태(Step)를 읽어 보내주어야 할 화면(Phase) VM을 결정한다.
    /// 기존에 완료하지 않고 나간(reading_results가 P 상태인) 경우에도 해당 지점부터 resume한다.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Starts from the saved progress row; a step of 0 or 1 shows the start screen, and 2 to 6
        // resume directly at that step's first screen.
        int studentId = _session.CurrentStudent.StudentId;
        (int unitId, int currentStep, _) = await _dataDb.GetReadingProgressAsync(studentId);
        CurrentUnitId = unitId;

        CurrentUnit = await _contentDb.GetReadingUnitByIdAsync(CurrentUnitId);
        // A missing unit ends the session at once and returns to the menu, so no result row is
        // created for it.
        if (CurrentUnit == null)
        {
            OnSessionCompleted();
            return;
        }
        CurrentCourseId = CurrentUnit.BookId;

        // === 재응시/이어하기: 미완료 결과(P)가 있으면 그것을 재사용, 없으면 새로 생성 ===
        // 과거 완료(F) 레코드와 무관하게 진행중 레코드만 재사용한다.
        var existing = await _dataDb.GetLatestIncompleteReadingResultAsync(studentId, CurrentUnitId);
        // Only an in-progress result is reused, so a resumed lesson keeps writing its scores and
        // logs into the same row instead of opening a second one.
        if (existing != null)
        {
            CurrentResultId = existing.ResultId;
        }
        else
        {
            int academyId = await _dataDb.GetAcademyIdAsync();
            CurrentResultId = await _dataDb.InsertReadingResultStartedAsync(studentId, academyId, CurrentCourseId, CurrentUnitId);
        }

        // 저장된 current_step에 따라 시작 지점 결정 (step <= 1 은 시작지점)
        if (currentStep <= 1)
        {
            // The start screen appears only for a step of 1 or lower, and its start button enters
            // step 0, which falls through to Step 1.
            await ShowSessionStartAsync();
        }
        else
        {
            await JumpToStepAsync(currentStep);
        }
    }
    // === InitializeAsync 끝 ===

    // === ShowSessionStartAsync 시작 ===
    private async Task ShowSessionStartAsync()
    {
        var startVm = new Phases.ReadingSessionStartViewModel
        {
            OnStartRequested = () => JumpToStepAsync(0)
        };
        await startVm.InitializeAsync(CurrentUnitId, _contentDb);
        // currentStep 0(시작지점)일 때의 중립 헤더로 통일
        await UpdateHeaderContextAsync(false);
        CurrentPhaseViewModel = startVm;
    }
    // === ShowSessionStartAsync 끝 ===

    // === JumpToStepAsync 시작 ===
    private async Task JumpToStepAsync(int currentStep)
    {
        // === 세션 시작(최초 1회) 시작 ===
        if (_ticket == null)
        {
            // The session is started with the host once, on the first jump; it finds the result row
            // made by InitializeAsync through the store, and OnSessionCompleted ends it.
            int sid = _session.CurrentStudent?.StudentId ?? 0;
            if (sid > 0)
            {
                _store.BookId = CurrentCourseId;
                _ticket = await _host.StartAsync(_store, new LearningSlot
                {
                    Module = "READING",
                    UnitNo = CurrentUnitId,
                    IsExtra = Extra != null,
                    ExtraId = Extra?.ExtraId ?? 0
                });
            }
        }
        // === 세션 시작(최초 1회) 끝 ===

        switch (currentStep)
        {
            // === Read & Look Up (Step 2 통합) 시작 ===
            case 2: // 2_1 Read 화면
                await ShowStep2_1ReadAsync();
                break;
            // === Read & Look Up (Step 2 통합) 끝 ===
            case 3: // Step 3 구문 독해
                await ShowStep3PreviewAsync();
                break;
            case 4: // Step 4 Listen
                await ShowStep4ListenAsync();
                break;
            case 5: // Step 5 Fill
                await ShowStep5FillAsync();
                break;
            case 6: // Step 6 Practice
                await ShowStep6PracticeAsync();
                break;
            // Any step value not listed, including 0, 1 and out-of-range values, restarts at Step
            // 1 instead of failing.
            default:
                // 0, 1 및 그 외의 코드인 경우 기본적으로 Step 1부터 시작
                await ShowStep1Async();
                break;
        }
    }
    // === JumpToStepAsync 끝 ===

    // === ShowStep1Async 시작 ===
    private async Task ShowStep1Async()
    {
        var wordsData = await _contentDb.GetReadingWordsByUnitAsync(CurrentUnitId);
        var words = wordsData.ToList();

        // With no words or no sentences, Step 1 cannot run, so the whole session ends rather than
        // skipping ahead to Step 2.
        if (words.Count == 0)
        {
            OnSessionCompleted();
            return;
        }

        var sentencesData = await _contentDb.GetReadingSentencesByUnitAsync(CurrentUnitId);
        var sentences = sentencesData.ToList();

        if (sentences.Count == 0)
        {
            OnSessionCompleted();
            return;
        }

        var vm = new ReadingStep1_1PassageViewModel(sentences, words, _audioCache, _audioPlayer, _recorder, _wordScorer);

        vm.OnNextRequested = () =>
        {
            // The completion task is discarded because the callback is synchronous; any exception
            // is swallowed inside CompleteStep1Async.
            _ = CompleteStep1Async(vm.FirstRoundScore);
        };

        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(true);
        CurrentPhaseViewModel = vm;
    }
    // === ShowStep1Async 끝 ===

    // === CompleteStep1Async 시작 ===
    /// <summary>
    /// Step 1 완료 시 첫 번째 라운드 점수를 step1_score 컬럼에 저장하고,
    /// progress 를 step 2로 올리고 Step 2로 진행한다.
    /// 탈락 여부와 관계없이 무조건 점수 저장 후 Step 2로 자동 진입한다.
    /// </summary>
    private async Task CompleteStep1Async(int score)
    {
        // Save failures are swallowed so the student always moves on; progress may then stay at
        // step 1 and a later resume repeats Step 1.
        try
        {
            // The score is written before progress moves to 2, so a crash between the two writes
            // resumes at Step 1 with the score already stored.
            await _dataDb.UpdateReadingStep1ScoreAsync(CurrentResultId, score);
            await _dataDb.UpdateReadingProgressAsync(_session.CurrentStudent.StudentId, CurrentUnitId, 2);
        }
        catch (Exception)
        {
        }

        // Step 2 opens even when both writes failed.
        await ShowStep2_1ReadAsync();
    }
    // === CompleteStep1Async 끝 ===

    // === ShowStep2_1ReadAsync 시작 ===
    /// <summary>
    /// Step 2 첫 번째 화면: Read & Look Up (문단 통독 + 직독직해)
    /// 문장별로 원문 + 직독 + 해석 3줄을 한 카드에 묶어 스크롤로 읽는다.
    /// 다 읽으면 이 화면에서 Step 3으로 전환된다.
    /// </summary>
    private async Task ShowStep2_1ReadAsync()
    {
        // A resume that jumps straight here needs CurrentUnit, which InitializeAsync has already
        // checked; the check also guards a direct call.
        if (CurrentUnit == null)
        {
            OnSessionCompleted();
            return;
        }

        var sentences = await _contentDb.GetReadingSentencesByUnitAsync(CurrentUnitId);
        if (sentences.Count == 0)
        {
            OnSessionCompleted();
            return;
        }
        var vm = new ReadingStep2_1ReadViewModel(CurrentUnit, sentences);
        vm.OnNextRequested = async () => await CompleteStep2Async();
        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(true);

        CurrentPhaseViewModel = vm;
    }
    // === ShowStep2_1ReadAsync 끝 ===

    // === CompleteStep2Async 시작 ===
    /// <summary>
    /// Step 2-1 완료 시 통과(is_step2_passed) 컬럼 업데이트 후 Step 3으로 진행한다.
    /// </summary>
    private async Task CompleteStep2Async()
    {
        try
        {
            // Step 2 has no score, only a pass flag, and passing is recorded as soon as the
            // student finishes reading.
            await _dataDb.UpdateReadingStep2PassedAsync(CurrentResultId);
            await _dataDb.UpdateReadingProgressAsync(_session.CurrentStudent.StudentId, CurrentUnitId, 3);

            // === [Read & Look Up 로그 저장] 시작 ===
            var logs = new List<ReadingLogEntry>
            {
                new ReadingLogEntry
                {
                    // One synthetic log row marks the read-through as done, always counted as
                    // correct with a score of 100.
                    StepType = "READ",
                    ItemId = CurrentUnitId, // step2 는 개별 문항이 없으므로 unit_id 로 기록
                    StudentInput = null,
                    IsCorrect = true,
                    Score = 100
                }
            };
            await _dataDb.InsertReadingLogsAsync(CurrentResultId, _session.CurrentStudent.StudentId, logs);
            // === [Read & Look Up 로그 저장] 끝 ===
        }
        catch (Exception)
        {
        }

        // Step 3 always follows, even if the pass flag or log failed to save.
        await ShowStep3PreviewAsync();
    }
    // === CompleteStep2Async 끝 ===

    // === ShowStep3PreviewAsync 시작 ===
    /// <summary>
    /// Step 3 첫 번째 화면: 구문 독해 (Preview)
    /// </summary>
    private async Task ShowStep3PreviewAsync()
    {
        var sentencesData = await _contentDb.GetReadingSentencesByUnitAsync(CurrentUnitId);
        var sentences = sentencesData.ToList();

        if (sentences.Count == 0)
        {
            OnSessionCompleted();
            return;
        }

        var previewVm = new ReadingStep3_1PreviewViewModel(sentences);
        // The list fetched here is kept in the closure, so the write screen uses the same
        // sentences as the preview without reading them again.
        previewVm.OnNextRequested = async () => await ShowStep3WriteAsync(sentences);

        await previewVm.InitializeAsync();
        // Preview and result screens use the neutral header, while input screens pass true to show
        // the learning header.
        await UpdateHeaderContextAsync(false);

        CurrentPhaseViewModel = previewVm;
    }
    // === ShowStep3PreviewAsync 끝 ===

    // === ShowStep3WriteAsync 시작 ===
    /// <summary>
    /// Step 3 두 번째 화면: 구문 독해 입력
    /// </summary>
    private async Task ShowStep3WriteAsync(IReadOnlyList<ReadingSentence> sentences)
    {
        var writeVm = new ReadingStep3_2WriteViewModel(sentences.ToList(), _scorer);
        // The write screen's own Sentences are passed on because they carry the chunk scores and
        // inputs that the student filled in.
        writeVm.OnNextRequested = async () => await ShowStep3WriteResultAsync(writeVm.Sentences);

        await writeVm.InitializeAsync();
        await UpdateHeaderContextAsync(true);

        CurrentPhaseViewModel = writeVm;
    }
    // === ShowStep3WriteAsync 끝 ===

    // === ShowStep3WriteResultAsync 시작 ===
    /// <summary>
    /// Step 3 세 번째 화면: 구문 독해 결과 및 피드백
    /// </summary>
    private async Task ShowStep3WriteResultAsync(IEnumerable<SentenceWriteItem> sentences)
    {
        var resultVm = new ReadingStep3_3ResultViewModel(sentences);
        // The same sentence items feed both the result screen and the saved score, so what is
        // shown matches what is stored.
        resultVm.OnNextRequested = async () => await CompleteStep3Async(sentences);

        await resultVm.InitializeAsync();
        await UpdateHeaderContextAsync(false);

        CurrentPhaseViewModel = resultVm;
    }
    // === ShowStep3WriteResultAsync 끝 ===

    // === CompleteStep3Async 시작 ===
    /// <summary>
    /// Step 3 완료 시 step3 점수(전체 평균) 컬럼 업데이트 후 Step 4 로 진행한다.
    /// </summary>
    private async Task CompleteStep3Async(IEnumerable<SentenceWriteItem> sentences)
    {
        try
        {
            // The step score averages every chunk across all sentences, not the per-sentence
            // averages. For example, chunks of 100, 50 and 0 in one sentence and a single 100 in
            // another give 62.5, stored as 62.
            var sentenceList = sentences.ToList();
            double average = 0;
            var allChunks = sentenceList.SelectMany(s => s.Chunks).ToList();
            // With no chunks at all, the stored score is 0 and no division by zero occurs.
            if (allChunks.Count > 0) average = allChunks.Average(c => c.Score);

            // Math.Round uses banker's rounding by default, so an average of 62.5 becomes 62 and
            // 63.5 becomes 64.
            await _dataDb.UpdateReadingStep3ScoreAsync(CurrentResultId, (int)Math.Round(average));

            var logs = sentenceList.Select(s => new ReadingLogEntry
            {
                StepType = "KOR_EXAM",
                ItemId = s.SentenceId,
                StudentInput = string.Join(" / ", s.Chunks.Select(c => c.StudentInput)),
                IsCorrect = Math.Abs(s.AverageScore - 100.0) < 0.01,
                Score = (int)Math.Round(s.AverageScore)
            }).ToList();
            await _dataDb.InsertReadingLogsAsync(CurrentResultId, _session.CurrentStudent.StudentId, logs);
            // Progress moves to 4 only after the score and logs are saved, so any failure above
            // leaves progress at 3 and a resume repeats Step 3.
            await _dataDb.UpdateReadingProgressAsync(_session.CurrentStudent.StudentId, CurrentUnitId, 4);
        }
        catch (Exception)
        {
        }

        await ShowStep4ListenAsync();
    }
    // === CompleteStep3Async 끝 ===

    /// <summary>
    /// Step 4 첫 번째 화면: 듣고따라말하기 (Listen and Shadow)
    /// 마지막에 Continue 를 누르면 결과 화면으로 이동한다.
    /// </summary>
    private async Task ShowStep4ListenAsync()
    {
        if (CurrentUnit == null)
        {
            OnSessionCompleted();
            return;
        }

        var sentences = await _contentDb.GetReadingSentencesByUnitAsync(CurrentUnitId);
        if (sentences.Count == 0)
        {
            OnSessionCompleted();
            return;
        }
        var vm = new ReadingStep4_1ListenViewModel(CurrentUnit, sentences, _audioCache, _audioPlayer, _soundEffects, _recorder, _listenScorer);

        // Continue saves the scores first and then shows the result screen, while Skip only moves
        // progress forward and opens Step 5.
        vm.OnNextRequested = async () => await ShowStep4ResultAsync(vm.Sentences);
        vm.OnSkipRequested = async () =>
        {
            await CompleteStep4Async(vm.Sentences, true);
            await ShowStep5FillAsync();
        };

        // Shown before initialization, which skips to Step 5 when the unit has no audio.
        await UpdateHeaderContextAsync(true);
        CurrentPhaseViewModel = vm;
        await vm.InitializeAsync();
    }

    /// <summary>
    /// Step 4 두 번째 화면: 듣고따라말하기 결과
    /// </summary>
    private async Task ShowStep4ResultAsync(IEnumerable<SentenceListenItem> sentences)
    {
        var vmList = sentences.ToList();
        // Scores and progress are saved before the result screen is built, so leaving from the
        // result screen still resumes at Step 5.
        await CompleteStep4Async(vmList, false);

        var resultVm = new ReadingStep4_2ResultViewModel(vmList);
        resultVm.OnNextRequested = async () => await ShowStep5FillAsync();

        await resultVm.InitializeAsync();
        await UpdateHeaderContextAsync(false);

        CurrentPhaseViewModel = resultVm;
    }
    // === ShowStep4ResultAsync 끝 ===

    // === CompleteStep4Async 시작 ===
    /// <summary>
    /// Step 4 완료 시 step4 점수(평균) 업데이트 및 step5로 진행한다.
    /// </summary>
    private async Task CompleteStep4Async(IList<SentenceListenItem> sentences, bool isSkipped)
    {
        try
        {
            if (isSkipped)
            {
                // A skip stores no Step 4 score or logs and only moves progress to 5.
                await _dataDb.UpdateReadingProgressAsync(_session.CurrentStudent.StudentId, CurrentUnitId, 5);
                return;
            }

            // Only sentences the student actually recorded are counted, so unrecorded ones neither
            // lower the average nor add log rows. With no recorded sentences, the stored score is
            // 0 and no log rows are added.
            var scoredItems = sentences.Where(s => s.IsScored).ToList();
            double average = 0;
            if (scoredItems.Count > 0)
            {
                average = scoredItems.Average(s => s.Score);
            }
            await _dataDb.UpdateReadingStep4ScoreAsync(CurrentResultId, (int)Math.Round(average));

            var logs = scoredItems.Select(s => new ReadingLogEntry
            {
                StepType = "READ_ALONG",
                ItemId = s.SentenceId,
                StudentInput = s.StudentInput,
                IsCorrect = s.Score == 100,
                Score = s.Score
            }).ToList();
            await _dataDb.InsertReadingLogsAsync(CurrentResultId, _session.CurrentStudent.StudentId, logs);

            await _dataDb.UpdateReadingProgressAsync(_session.CurrentStudent.StudentId, CurrentUnitId, 5);
        }
        catch (Exception)
        {
        }
    }
    // === CompleteStep4Async 끝 ===

    // === ShowStep5FillAsync 시작 ===
    /// <summary>
    /// Step 5 첫 번째 화면: 문법 카드 강의
    /// Content DB에서 단원의 문법 카드를 조회한다.
    /// </summary>
    private async Task ShowStep5FillAsync()
    {
        // === [그래머 카드 조회] Content DB에서 카드 조회 시작 ===
        ReadingGrammarCard? card = null;
        // A failed card lookup is treated like a missing card, so the grammar test still gets its
        // chance.
        try
        {
            card = await _contentDb.GetReadingGrammarCardAsync(CurrentUnitId);
        }
        catch (Exception)
        {
        }

        // 문법 카드가 없으면 시험 화면(Step 5-2)으로 바로 진입
        if (card == null)
        {
            // Without a card, the lecture is skipped; the test screen reads the card again and
            // will then skip on to Step 6.
            await ShowStep5_2GrammarTestAsync();
            return;
        }
        // === [그래머 카드 조회] Content DB에서 카드 조회 끝 ===

        var vm = new ReadingStep5_1FillViewModel(card, _audioCache, _audioPlayer, _soundEffects);
        vm.OnNextRequested = async () => await ShowStep5_2GrammarTestAsync();

        // Shown before initialization, which goes on to the test when the card has no audio.
        await UpdateHeaderContextAsync(true);
        CurrentPhaseViewModel = vm;
        await vm.InitializeAsync();
    }

    /// <summary>
    /// Step 5 두 번째 화면: 문법 최종 테스트
    /// </summary>
    private async Task ShowStep5_2GrammarTestAsync()
    {
        // === [문법 카드 및 시험 문항 조회] Content DB ===
        ReadingGrammarCard? card = null;
        try
        {
            // The card is read again here because this method is also entered directly when the
            // lecture is skipped.
            card = await _contentDb.GetReadingGrammarCardAsync(CurrentUnitId);
        }
        catch (Exception)
        {
        }

        // Without a card, the test has no questions, so Step 5 is completed with no score and the
        // step5 column keeps whatever it held before.
        if (card == null)
        {
            // 카드가 없으면 점수 없이 완료 처리로 바로 건너뜀
            await CompleteStep5_2Async(null);
            return;
        }

        var questions = new List<ReadingGrammarTestQuestion>();
        try
        {
            questions = await _contentDb.GetReadingGrammarTestQuestionsAsync(card.CardId);
        }
        catch (Exception)
        {
        }

        // 문항이 2개 미만이면 점수 없이 완료 처리
        if (questions.Count < 2)
        {
            await CompleteStep5_2Async(null);
            return;
        }

        var vm = new ReadingStep5_2GrammarTestViewModel(questions, _soundEffects);
        // === [OnCompletedRequested] 결과 화면으로 이동하지 않고 바로 완료 처리 시작 ===
        vm.OnCompletedRequested = async (score) => await CompleteStep5_2Async(score);
        // === [OnCompletedRequested] 결과 화면으로 이동하지 않고 바로 완료 처리 끝 ===

        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(true);

        CurrentPhaseViewModel = vm;
    }

    /// <summary>
    /// Step 5-2 완료 시 점수 업데이트 및 Step 6으로 이동 (결과 화면 없음)
    /// </summary>
    private async Task CompleteStep5_2Async(int? score)
    {
        try
        {
            // A null score leaves the step5 column untouched but still moves progress to 6.
            if (score.HasValue)
            {
                await _dataDb.UpdateReadingStep5ScoreAsync(CurrentResultId, score.Value);
            }
            // step 6으로 진행
            await _dataDb.UpdateReadingProgressAsync(_session.CurrentStudent.StudentId, CurrentUnitId, 6);
        }
        catch (Exception)
        {
        }

        // Step 6 opens even when the writes above failed.
        await ShowStep6PracticeAsync();
    }
    // === ShowStep5FillAsync 끝 ===

    // === ShowStep6PracticeAsync 시작 ===
    /// <summary>
    /// Step 6 첫 번째 화면: 직독직해 (문장 배열)
    /// </summary>
    private async Task ShowStep6PracticeAsync()
    {
        var sentences = new List<SyntaxSentence>();
        try
        {
            // A failed sentence lookup is handled like an empty unit and ends Step 6 with no
            // score.
            sentences = await _contentDb.GetReadingSyntaxSentencesAsync(CurrentUnitId);
        }
        catch (Exception)
        {
        }

        if (sentences.Count == 0)
        {
            // 직독직해 문장이 없으면 Step 6 완전 종료
            await CompleteStep6Async(null, null);
            return;
        }

        // 학습 시작(Study) 단계에서는 첫 번째 문장만 가져오도록 제한
        var studySentences = sentences.Take(1).ToList();
        
        // 시험(Exam) 단계에서는 첫 번째 문장(index 0)을 제외한 나머지 문장만 가져옴
        var examSentences = sentences.Skip(1).ToList();

        // 나머지 문장이 없다면(문장이 1개 뿐이라면) 바로 완료 처리
        if (examSentences.Count == 0)
        {
            await CompleteStep6Async(null, null);
            return;
        }

        // 시험 문장 목록을 저장해 두어 결과 처리 시 활용 (첫 문장 제외됨)
        _step6ExamSentences = examSentences;

        // The demo sentence's pattern picks the syntax level and unit whose guide lines it follows;
        // the exam uses the same level, so both screens show the same buttons.
        var match = ReadingSyntaxGuideRule.MatchUnit(studySentences[0].GetSyntaxChunks());
        _step6Level = match.Level;
        var guide = ReadingSyntaxGuideRule.ForReading(match, await _syntaxRule.GetCourseUnitsAsync(match.Level));
        var langColors = _syntaxRule.GetDemoPalette(_step6Level);
        var studyVm = new ReadingStep6_1SyntaxDemoViewModel(studySentences, CurrentUnit?.UnitTitle ?? "", CurrentCourseId,
            CurrentUnitId, guide, langColors, _narrator);
        studyVm.OnNextRequested = () => { _ = ShowStep6ExamAsync(); };

        await UpdateHeaderContextAsync(true);

        CurrentPhaseViewModel = studyVm;
        // The demo plays on its own; awaiting it would hold the screen until it ends.
        _ = studyVm.InitializeAsync();
    }

    /// <summary>
    /// Step 6 두 번째 화면: 직독직해 배열 시험 (SyntaxPractice 패턴)
    /// </summary>
    private async Task ShowStep6ExamAsync()
    {
        // The field is empty when a resume lands on the exam without first passing through the
        // study screen; that case finishes Step 6 with no score.
        if (_step6ExamSentences == null || _step6ExamSentences.Count == 0)
        {
            await CompleteStep6Async(null, null);
            return;
        }

        var langColors = _syntaxRule.GetDemoPalette(_step6Level);
        var examVm = new ReadingStep6_2SyntaxExamViewModel(_step6ExamSentences, CurrentCourseId, langColors,
            _syntaxRule.LoadKoreanAnswersAsync, _scoringService, _step6Level, CurrentUnit?.UnitTitle);
        examVm.OnNextRequested = () =>
        {
            var results = examVm.Results;
            _ = ShowStep6ResultAsync(results);
        };

        await examVm.InitializeAsync();
        await UpdateHeaderContextAsync(true);

        CurrentPhaseViewModel = examVm;
    }

    /// <summary>
    /// Step 6 결과 화면 (SyntaxPractice 패턴)
    /// </summary>
    private async Task ShowStep6ResultAsync(IReadOnlyList<ReadingSyntaxRule.ReadingSyntaxSentenceResult> examResults)
    {
        // Guards against a null field, so the loop below simply produces no inputs.
        if (_step6ExamSentences == null) _step6ExamSentences = new List<SyntaxSentence>();

        var inputs = new List<ReadingSyntaxResultInput>();
        for (int i = 0; i < examResults.Count; i++)
        {
            // Results and exam sentences are paired by index, and any extra results beyond the
            // sentence list are dropped.
            if (i >= _step6ExamSentences.Count) break;
            var s = _step6ExamSentences[i];
            inputs.Add(new ReadingSyntaxResultInput
            {
                SentenceId = s.SentenceId,
                EngText = s.EngText,
                EngChunk = s.EngChunk,
                KorChunk = s.KorChunk,
                SyntaxChunk = s.SyntaxChunk,
                TagCode = s.TagCode,
                ListType = "-",
                StepType = 1,
                Result = examResults[i]
            });
        }

        // CombinedScoreRatio is a ratio from 0 to 1, so multiplying by 100 gives a percentage. For
        // example, ratios of 1.0 and 0.5 give 75.
        double avgRaw = examResults.Count > 0
            ? examResults.Average(r => r.CombinedScoreRatio) * 100.0
            : 0;

        var subtitle = CurrentUnit != null
            ? $"[STEP 6] {CurrentUnit.UnitTitle}"
            : $"[STEP 6] Unit {CurrentUnitId}";

        var resultVm = new ReadingStep6_3SyntaxResultViewModel(subtitle, inputs, avgRaw, null, avgRaw);
        resultVm.OnCloseRequested = () =>
        {
            // The same average shown on screen is rounded and stored as the step6 score once the
            // result screen is closed.
            int finalScore = (int)Math.Round(avgRaw);
            _ = CompleteStep6Async(finalScore, examResults);
        };

        await UpdateHeaderContextAsync(false);
        CurrentPhaseViewModel = resultVm;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Step 6 완료 시 점수와 로그 처리 후 세션 종료
    /// </summary>
    private async Task CompleteStep6Async(int? score, IReadOnlyList<ReadingSyntaxRule.ReadingSyntaxSentenceResult>? examResults)
    {
        try
        {
            // Logs are written only when there is a score, so the no-sentence and single-sentence
            // paths store no logs.
            if (score.HasValue)
            {
                await _dataDb.UpdateReadingStep6ScoreAsync(CurrentResultId, score.Value);

                // 로그 저장 (SYNTAX StepType 사용)
                if (examResults != null && examResults.Count > 0 && _step6ExamSentences != null && _step6ExamSentences.Count > 0)
                {
                    var logs = BuildStep6Logs(examResults, _step6ExamSentences);
                    await _dataDb.InsertReadingLogsAsync(CurrentResultId, _session.CurrentStudent.StudentId, logs);
                }
            }

            // The result is marked complete before progress resets to 0, so the next start creates
            // a new result row instead of resuming this one.
            if (_ticket != null)
                await _host.CompleteAsync(new ResultBody { Score = score }, deferSync: true);
            else
                await _dataDb.MarkReadingResultCompletedAsync(CurrentResultId);

            // 대단원 완료: current_step 리셋 + is_done 최초 완료 시 1
            await _dataDb.UpdateReadingProgressAsync(_session.CurrentStudent.StudentId, CurrentUnitId, 0);
            // This is a separate try so that a failure to mark the unit studied does not skip
            // anything after it.
            try
            {
                int sid = _session.CurrentStudent.StudentId;
                await _dataDb.MarkUnitStudiedAsync(sid, "READING", true, 1);
            }
            catch (Exception)
            {
                // 진행 갱신 실패는 결과 등록 흐름을 막지 않음
            }
        }
        catch (Exception)
        {
        }

        // Sync runs outside the save block, so it is tried even if the local writes failed, and it
        // never blocks the return to the menu.
        try
        {
            // 결과를 서버에 동기화 (best-effort)
            await _host.SyncNowAsync();
        }
        catch (Exception)
        {
        }

        OnSessionCompleted();
    }

    // === BuildStep6Logs 시작 ===
    /// <summary>
    /// Step 6 로그 엔트리 리스트 빌드
    /// </summary>
    private static List<ReadingLogEntry> BuildStep6Logs(IReadOnlyList<ReadingSyntaxRule.ReadingSyntaxSentenceResult> examResults, IReadOnlyList<SyntaxSentence> sentences)
    {
        var logEntries = new List<ReadingLogEntry>();
        // Pairs results with sentences only up to the shorter list, so a count mismatch never
        // causes an index error.
        int count = Math.Min(examResults.Count, sentences.Count);

        for (int i = 0; i < count; i++)
        {
            var sentence = sentences[i];
            var res = examResults[i];
            double sentenceScore = res.CombinedScoreRatio * 100.0;
            // A sentence is correct only when both the English ordering and the Korean translation
            // are fully correct. A combined ratio alone does not decide it.
            bool isSentenceCorrect = res.ScoreRatio >= 1.0 && res.KorScoreRatio >= 1.0;

            string[] allWords = ExtractWords(sentence.EngChunk);
            var chunkEntries = new List<ReadingLogChunkEntry>();

            for (int c = 0; c < res.ChunkResults.Count; c++)
            {
                var cr = res.ChunkResults[c];
                // Korean chunk results can be fewer than syntax chunks; missing ones are logged as
                // not correct with a score of 0 and grade step WRONG.
                var kr = c < res.KorChunkResults.Count ? res.KorChunkResults[c] : null;

                string? studentWordsInput = null;
                if (cr.StudentWordIndices != null && cr.StudentWordIndices.Length > 0)
                {
                    var studentWords = cr.StudentWordIndices
                        .Where(idx => idx < allWords.Length)
                        .Select(idx => allWords[idx]);
                    studentWordsInput = string.Join(" ", studentWords);
                }

                chunkEntries.Add(new ReadingLogChunkEntry
                {
                    ChunkIdx = c,
                    ChunkCode = cr.AnswerCode,
                    StudentChunkWords = studentWordsInput,
                    SyntaxCorrect = cr.IsCorrect,
                    StudentKorInput = kr?.StudentInput,
                    KorCorrect = kr?.IsCorrect == true,
                    KorScore = kr?.Score ?? 0.0,
                    GradeStep = NormalizeGradeStep(kr?.GradeStep)
                });
            }

            // Empty Korean inputs stay as blank slots, so positions separated by " / " still line
            // up with chunk indices.
            string? sentenceKorInput = chunkEntries.Count > 0 ? string.Join(" / ", chunkEntries.Select(c => c.StudentKorInput ?? "")) : null;

            logEntries.Add(new ReadingLogEntry
            {
                StepType = "SYNTAX",
                ItemId = sentence.SentenceId,
                StudentInput = sentenceKorInput,
                IsCorrect = isSentenceCorrect,
                Score = (int)Math.Round(sentenceScore),
                Chunks = chunkEntries
            });
        }
        return logEntries;
    }
    // === BuildStep6Logs 끝 ===

    // === NormalizeGradeStep 시작 ===
    /// <summary>
    /// 채점 단계 표식 정규화.
    /// CACHE / ADMIN / MORPH / GPT_1 / GPT_2 / WRONG 중 하나만 인정한다.
    /// 화이트리스트에 없는 값은 모두 WRONG 으로 수렴시켜 쓰레기값/오타를 차단한다.
    /// </summary>
    private static string NormalizeGradeStep(string? raw)
    {
        // The comparison is ordinal, so case matters: "cache" becomes WRONG.
        if (string.IsNullOrWhiteSpace(raw)) return "WRONG";
        return AllowedGradeSteps.Contains(raw) ? raw : "WRONG";
    }
    private static readonly HashSet<string> AllowedGradeSteps = new(StringComparer.Ordinal)
    {
        "CACHE", "ADMIN", "MORPH", "GPT_1", "GPT_2", "WRONG"
    };
    // === NormalizeGradeStep 끝 ===

    // === ExtractWords 시작 ===
    /// <summary>
    /// 문장 원문에서 개별 단어 추출
    /// </summary>
    private static string[] ExtractWords(string engChunk)
    {
        if (string.IsNullOrWhiteSpace(engChunk)) return Array.Empty<string>();
        return engChunk.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(c => c.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToArray();
    }
    // === ExtractWords 끝 ===

    private async Task UpdateHeaderContextAsync(bool isLearning)
    {
        string courseName = await _contentDb.GetReadingCourseNameAsync(CurrentCourseId);
        _host.SetHeaderContext(courseName, CurrentUnit?.UnitTitle ?? "");
        _host.SetLearning(isLearning);
    }

    /// <summary>
    /// The method is async void because it is called from event-style paths; the outer try keeps
    /// any exception from reaching the dispatcher.
    /// </summary>
    private async void OnSessionCompleted()
    {
        try
        {
            try
            {
                // The session is left with the host so the header drops the learning state.
                if (_ticket != null)
                {
                    _host.StepLeft();
                    _host.SetLearning(false);
                    _ticket = null;
                }
            }
            catch (Exception) { }

            // The host refreshes the dashboard as it opens it, so the menu shows the updated progress.
            await _host.GoDashboardAsync();
        }
        catch (Exception)
        {
        }
    }
    // === ReadingLearningViewModel 끝 ===
}
