/*
 * Runs the listening and writing page of the phonics final test. Questions are sorted by number
 * and their sounds are preloaded in the background. Each question is shown either as a blank to
 * fill from shuffled spelling choices or as a word to type. The Next command grades the answer
 * through the scoring client, falling back to a case-insensitive exact match, and writes a
 * per-question log. It then pauses and shows the next question, or raises OnCompleted after the
 * last one. SetQuestions must run before OnViewLoaded, and one cancellation source, cancelled in
 * Dispose, ends all pending preloading, pauses, grading and playback.
 */
using System.Collections.ObjectModel;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Network;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 파닉스 수료 테스트 — 쓰기 페이지(소리 듣기).
/// 빈칸 단어(WordMask)와 보기가 있는 문항은 빈칸에 들어갈 철자 보기를 고르게 하고,
/// 나머지는 소리만 듣고 키보드로 단어를 쓴다.
/// 정답은 철자 채점 창구로 채점하고, 채점 창구가 실패하면 완전 일치로 대체하며, 문항마다 기록을 남긴다.
/// 채점이 끝나야 다음으로 넘어간다.
/// </summary>
public class PhonicsFinalTestWriteViewModel : PhonicsFinalTestPageBase
{
    /// <summary>
    /// Both pauses wait on the shared token, so disposing the view model ends them with a
    /// cancellation that the callers swallow.
    /// </summary>
    private const int PauseBeforeSoundMs = 500;
    private const int PauseBetweenQuestionsMs = 400;

    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly SessionService _session;
    private readonly DataDatabaseService _dataDb;
    private readonly IGptClient _scoringClient;
    private readonly LogService _log;
    /// <summary>
    /// Shared by background preloading, pauses, grading and playback, and cancelled only in
    /// Dispose.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Id of the result row that logs attach to; zero or less makes SaveLogAsync skip writing.
    /// </summary>
    private long _resultId;
    /// <summary>
    /// Guards OnViewLoaded so a second call cannot restart the first question.
    /// </summary>
    private bool _viewReady;
    /// <summary>
    /// Set while SubmitAndAdvanceAsync runs, so repeated Next clicks during grading or the pause do
    /// not submit the same question twice.
    /// </summary>
    private bool _isMoving;
    private List<PhonicsFinalTestQuestion> _questions = new();
    /// <summary>
    /// Stays -1 until the first question is shown; PlayCurrentSoundAsync returns at once for any
    /// index outside the list, so Replay does nothing before then.
    /// </summary>
    private int _index = -1;

    /// <summary>WordMask 앞조각(빈칸 앞 글자).</summary>
    private string _maskBefore = "";

    /// <summary>WordMask 뒷조각.</summary>
    private string _maskAfter = "";

    /// <summary>빈칸에 앉은 글자 — 고른 보기의 철자.</summary>
    private string _blankText = "";

    /// <summary>쓰기 답안 입력값 — 바뀔 때마다 다음 버튼 가능 여부를 다시 따진다.</summary>
    private string _typedAnswer = "";

    /// <summary>상단 지시 문구.</summary>
    private string _direction = "소리를 듣고 알맞게 쓰세요.";

    /// <summary>
    /// True when the current question has both WordMask and Choices; decides whether BlankText or
    /// TypedAnswer is taken as the answer.
    /// </summary>
    private bool _isChoiceMode;

    public ObservableCollection<PhonicsFinalTestChoice> Choices { get; } = new();
    public Action? OnCompleted { get; set; }
    public Action? OnExitRequested { get; set; }
    /// <summary>쓰기 답안대에 포커스를 주는 훅(화면 코드비하인드가 처리함).</summary>
    public Action? FocusAnswerBox { get; set; }

    public RelayCommand ExitCommand { get; }
    public RelayCommand ReplayCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand<PhonicsFinalTestChoice> SelectChoiceCommand { get; }

    public bool IsChoiceMode
    {
        get => _isChoiceMode;
        set => SetProperty(ref _isChoiceMode, value);
    }

    public string MaskBefore
    {
        get => _maskBefore;
        set => SetProperty(ref _maskBefore, value);
    }

    public string MaskAfter
    {
        get => _maskAfter;
        set => SetProperty(ref _maskAfter, value);
    }

    public string BlankText
    {
        get => _blankText;
        set => SetProperty(ref _blankText, value);
    }

    /// <summary>쓰기 모드에서 학생이 입력 중인 답.</summary>
    public string TypedAnswer
    {
        get => _typedAnswer;
        set
        {
            SetProperty(ref _typedAnswer, value);
            // Re-evaluating on every keystroke lets Next enable as soon as non-whitespace text
            // appears.
            NextCommand.RaiseCanExecuteChanged();
        }
    }

    public string Direction
    {
        get => _direction;
        set => SetProperty(ref _direction, value);
    }

    private bool _isLastQuestion;

    /// <summary>마지막 문항인지 여부.</summary>
    public bool IsLastQuestion
    {
        get => _isLastQuestion;
        set => SetProperty(ref _isLastQuestion, value);
    }

    public PhonicsFinalTestWriteViewModel(
        IAudioCache audioCache,
        IAudioPlayer audioPlayer,
        SessionService session,
        DataDatabaseService dataDb,
        IGptClient scoringClient,
        LogService log)
    {
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _session = session;
        _dataDb = dataDb;
        _scoringClient = scoringClient;
        _log = log;

        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
        ReplayCommand = new RelayCommand(async () => await PlayCurrentSoundAsync());
        // The CanExecute check does not refresh by itself, so every change that affects HasAnswer
        // calls RaiseCanExecuteChanged.
        NextCommand = new RelayCommand(async () => await SubmitAndAdvanceAsync(), HasAnswer);
        SelectChoiceCommand = new RelayCommand<PhonicsFinalTestChoice>(SelectChoice);
    }

    /// <summary>
    /// 뷰 생성 직후 호출 — 문항을 번호순으로 받아 진행 단계를 만든 뒤 문항 소리를 백그라운드에서 미리 받는다.
    /// </summary>
    public void SetQuestions(long resultId, int level, string courseTitle,
        IReadOnlyList<PhonicsFinalTestQuestion> questions)
    {
        _resultId = resultId;
        // Sorting by QuestionNo keeps the question index and the step index built by BuildSteps in
        // line.
        _questions = questions.OrderBy(q => q.QuestionNo).ToList();
        CourseTitle = $"코스 {level} · {courseTitle}";
        BuildSteps(_questions.Count);

        var ct = _cts.Token;
        // Questions without a sound file yield an empty path and are left out of preloading.
        var paths = _questions.Select(SoundPath).Where(p => p.Length > 0).ToList();
        // Not awaited; the token is checked before each file, so preloading stops between files
        // once the page is disposed.
        _ = Task.Run(async () =>
        {
            foreach (var path in paths)
            {
                if (ct.IsCancellationRequested) return;
                await _audioCache.PreloadAsync(path, ct);
            }
        }, ct);
    }

    /// <summary>코드비하인드가 화면 로드 후 한 번 호출 — 첫 문항을 보여주고 소리를 낸다.</summary>
    public void OnViewLoaded()
    {
        if (_viewReady) return;
        _viewReady = true;
        // With no questions the page completes at once without showing anything.
        if (_questions.Count == 0)
        {
            OnCompleted?.Invoke();
            return;
        }
        // Not awaited, so the pause and the first sound run after this method returns.
        _ = ShowQuestionAsync(0);
    }

    private async Task ShowQuestionAsync(int index)
    {
        _index = index;
        var q = _questions[index];

        MoveToStep(index);
        IsLastQuestion = index == _questions.Count - 1;
        // Clearing both answers first keeps a leftover answer from the previous question from
        // enabling Next.
        TypedAnswer = "";
        BlankText = "";
        Choices.Clear();

        // A whitespace-only WordMask or Choices counts as missing, so such a question falls back
        // to typed mode.
        IsChoiceMode = !string.IsNullOrWhiteSpace(q.WordMask) && !string.IsNullOrWhiteSpace(q.Choices);
        if (IsChoiceMode)
        {
            // WordMask를 '_' 기준 앞뒤로 나눠 빈칸 자리를 만든다.
            var parts = q.WordMask.Split('_');
            // Only the first two pieces are used: for "c_t" MaskBefore is "c" and MaskAfter is
            // "t". A mask without '_' puts the whole word before the blank and leaves MaskAfter
            // empty.
            MaskBefore = parts.Length > 0 ? parts[0] : "";
            MaskAfter = parts.Length > 1 ? parts[1] : "";

            // Entries are trimmed and empty ones dropped, then ordering by a random key shuffles
            // them, so "a, e,,i" gives three choices in a random order.
            foreach (var letter in q.Choices.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                         .OrderBy(_ => Random.Shared.Next()).ToList())
                Choices.Add(new PhonicsFinalTestChoice { Text = letter });

            Direction = "소리를 듣고 빈칸에 알맞은 철자를 고르세요.";
        }
        else
        {
            MaskBefore = "";
            MaskAfter = "";
            Direction = "소리를 듣고 단어를 쓰세요.";
            FocusAnswerBox?.Invoke();
        }

        // The mode may have changed, which switches the branch HasAnswer checks, so Next is
        // re-evaluated here.
        NextCommand.RaiseCanExecuteChanged();

        // If the page is disposed during the pause or playback, the cancellation ends this method
        // silently.
        try
        {
            await Task.Delay(PauseBeforeSoundMs, _cts.Token);
            await PlayCurrentSoundAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>보기 칸 — 고른 한 칸만 선택 표시하고, 빈칸은 고른 철자로 보인다.</summary>
    private void SelectChoice(PhonicsFinalTestChoice? choice)
    {
        if (choice is null) return;
        // Compared by reference, so exactly one choice is marked even when two choices share the
        // same text.
        foreach (var c in Choices) c.IsSelected = ReferenceEquals(c, choice);
        BlankText = choice.Text;
        NextCommand.RaiseCanExecuteChanged();
    }

    private bool HasAnswer()
        => IsChoiceMode ? BlankText.Length > 0 : TypedAnswer.Trim().Length > 0;

    /// <summary>
    /// 다음 버튼. 채점과 기록이 끝나야 다음으로 넘어가고, 마지막 문항이면 완료한다.
    /// </summary>
    private async Task SubmitAndAdvanceAsync()
    {
        // Checked again here because the command can be invoked while a previous submission is
        // still running.
        if (_isMoving || !HasAnswer()) return;
        _isMoving = true;
        try
        {
            var q = _questions[_index];
            // The same trimmed value is both graded and logged.
            var answer = (IsChoiceMode ? BlankText : TypedAnswer).Trim();
            var isCorrect = await IsCorrectAsync(q, answer);

            // Awaited before moving on, but SaveLogAsync catches its own failures, so a failed
            // insert does not block progress.
            await SaveLogAsync(q, answer, isCorrect);

            // On the last question, every step is marked done and OnCompleted is raised without
            // the pause between questions.
            if (_index >= _questions.Count - 1)
            {
                MarkAllDone();
                _log.Info($"[PhonicsFinalTestWrite] 쓰기 {_questions.Count}문제 완료");
                OnCompleted?.Invoke();
                return;
            }

            await Task.Delay(PauseBetweenQuestionsMs, _cts.Token);
            // Awaited inside the try, so _isMoving stays set until the next question is shown and
            // its sound has finished, timed out or been skipped.
            await ShowQuestionAsync(_index + 1);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other errors are only logged; the finally block clears _isMoving, so Next can be
            // pressed again.
            _log.Error("[PhonicsFinalTestWrite] 문제 진행 오류", ex);
        }
        finally
        {
            _isMoving = false;
        }
    }

    /// <summary>
    /// 철자 채점. 기대 답은 Answer(비어 있으면 Question).
    /// 채점 창구가 실패하면 대소문자를 무시한 완전 일치로 대체한다.
    /// </summary>
    private async Task<bool> IsCorrectAsync(PhonicsFinalTestQuestion q, string answer)
    {
        // For example, with an empty Answer and Question "cat", the expected word is "cat".
        var expected = string.IsNullOrWhiteSpace(q.Answer) ? q.Question : q.Answer;
        try
        {
            var r = await _scoringClient.GradeEnglishWordAsync(null, expected, answer, _cts.Token);
            // Only a Success status is trusted; any other status is logged and falls through to
            // the exact match below.
            if (r.Status == GptResultStatus.Success)
                return r.IsCorrect;

            _log.Warning($"[PhonicsFinalTestWrite] 철자 채점 창구 실패 ({r.Status} {r.ErrorMessage}) — 완전 일치로 대체");
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a disposed page stops instead of grading locally; SubmitAndAdvanceAsync
            // swallows it.
            throw;
        }
        catch (Exception ex)
        {
            _log.Error("[PhonicsFinalTestWrite] 철자 채점 창구 오류 — 완전 일치로 대체", ex);
        }
        // Fallback example: " Cat " against "cat" is correct, while "cats" is not.
        return string.Equals(answer.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 문항 하나의 답과 채점 결과를 기록한다. 결과 번호나 현재 학생이 없으면 건너뛴다.
    /// </summary>
    private async Task SaveLogAsync(PhonicsFinalTestQuestion q, string answer, bool isCorrect)
    {
        var student = _session.CurrentStudent;
        // Grading and progress continue either way; only the log row is skipped.
        if (_resultId <= 0 || student is null) return;
        try
        {
            await _dataDb.InsertPhonicsFinalTestLogAsync(
                resultId: _resultId,
                studentId: student.StudentId,
                finalTestId: q.FinalTestId,
                questionNo: q.QuestionNo,
                category: q.QuestionType,
                word: q.Question,
                answer: answer,
                result: null,
                isCorrect: isCorrect);
        }
        catch (Exception ex)
        {
            _log.Error($"[PhonicsFinalTestWrite] 문항 기록 실패 — q{q.QuestionNo:00}", ex);
        }
    }

    /// <summary>
    /// An empty string marks a question with no sound, and both preloading and playback skip it.
    /// </summary>
    private static string SoundPath(PhonicsFinalTestQuestion q) =>
        string.IsNullOrWhiteSpace(q.SoundFile) ? "" : "audios/phonics/" + q.SoundFile;

    /// <summary>현재 문항 소리를 낸다 — 캐시 예열이 안 돼도 이 자리에서 받아서 낸다.
    /// 받지 못하면 건너뛰고, 재생이 8초를 넘기면 Stop으로 끊는다.</summary>
    private async Task PlayCurrentSoundAsync()
    {
        if (_index < 0 || _index >= _questions.Count) return;
        var path = SoundPath(_questions[_index]);
        if (path.Length == 0)
        {
            _log.Info($"[PhonicsFinalTestWrite] 음원 없음 — q{_questions[_index].QuestionNo:00}");
            return;
        }

        var ct = _cts.Token;
        try
        {
            // Preloading again covers a file the background loop has not reached yet; if the bytes
            // are still missing afterwards, the sound is skipped.
            await _audioCache.PreloadAsync(path, ct);
            var bytes = _audioCache.GetCachedBytes(path);
            if (bytes is null)
            {
                _log.Info($"[PhonicsFinalTestWrite] 음원을 받지 못했습니다 — {path}");
                return;
            }

            var playTask = _audioPlayer.PlayAsync(bytes, ct);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(8), ct);
            // Playback is raced against an 8-second delay; if the delay finishes first the player
            // is stopped, so a stuck sound cannot hold up the question flow.
            if (await Task.WhenAny(playTask, timeoutTask) != playTask)
                _audioPlayer.Stop();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Playback errors are logged as warnings and otherwise ignored, so a bad sound file
            // does not stop the test.
            AppLog.Warn($"[PhonicsFinalTestWrite] 재생 실패 — {path}", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first ends preloading, pauses, grading and playback that wait on the
            // token; the current sound is then stopped.
            _cts.Cancel();
            _cts.Dispose();
            _audioPlayer.Stop();
        }
        base.Dispose(disposing);
    }
}
