/*
 * Drives the speaking page of the phonics final test. SetQuestions sorts the questions by
 * QuestionNo and builds the step indicator; OnViewLoaded shows the first one once; each question
 * becomes per-letter cube specs that the view shows with a "?" face and is then asked to roll.
 * RecordCommand records for up to eight seconds, saves the WAV through the recording store, logs
 * the question with an empty answer and the file name, and moves on, firing OnCompleted after the
 * last one. _isMoving and the command's CanExecute allow one recording at a time, and the shared
 * CancellationTokenSource, cancelled on Dispose, ends the pending delay.
 */
using System.IO;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Phonics.Services;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 파닉스 수료 테스트 — 말하기 페이지. 단어를 주사위로 굴려 보여 주고 학생이 읽는 소리를 녹음한다.
/// 녹음은 문항마다 과정 폴더에 보관하고, 채점은 선생님이 하므로 정답 여부는 비워 기록한다.
/// </summary>
public class PhonicsFinalTestSpeakViewModel : PhonicsFinalTestPageBase
{
    /// <summary>
    /// Gap between placing the cubes and rolling them.
    /// </summary>
    private const int PauseBeforeRollMs = 500;
    /// <summary>
    /// Recording cap passed to the recorder.
    /// </summary>
    private const int MaxRecordSeconds = 8;

    private readonly IAudioRecorder _recorder;
    private readonly PhonicsFinalTestRecordingStore _recordings;
    private readonly SessionService _session;
    private readonly DataDatabaseService _dataDb;
    private readonly LogService _log;
    /// <summary>
    /// One source for the page's lifetime; after Dispose cancels it, the delay and recorder calls
    /// that use it see a cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private long _courseId;
    private long _resultId;
    private List<PhonicsFinalTestQuestion> _questions = new();
    private int _index = -1;
    /// <summary>
    /// Keeps a repeated Loaded event from restarting the test.
    /// </summary>
    private bool _viewReady;
    private bool _isMoving;

    public PhonicsFinalTestSpeakViewModel(IAudioRecorder recorder, PhonicsFinalTestRecordingStore recordings,
        SessionService session, DataDatabaseService dataDb, LogService log)
    {
        _recorder = recorder;
        _recordings = recordings;
        _session = session;
        _dataDb = dataDb;
        _log = log;
        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
        // Disabled until the first question is shown (_index starts at -1) and while a question is
        // being recorded or advanced.
        RecordCommand = new RelayCommand(async () => await RecordAndAdvanceAsync(), () => !_isMoving && _index >= 0);
    }

    public Action? OnCompleted { get; set; }
    public Action? OnExitRequested { get; set; }
    /// <summary>
    /// View callbacks; when they are null, that step is skipped and the question still becomes
    /// recordable.
    /// </summary>
    public Func<IReadOnlyList<PhonicsCubeSpec>, Task>? SetWordCubesAsync { get; set; }
    public Func<IReadOnlyList<int>, bool, Task>? RollCubesAsync { get; set; }
    public RelayCommand ExitCommand { get; }
    public RelayCommand RecordCommand { get; }

    private bool _isRecording;
    public bool IsRecording { get => _isRecording; set => SetProperty(ref _isRecording, value); }

    private string _direction = "단어를 소리 내어 읽으세요.";
    public string Direction { get => _direction; set => SetProperty(ref _direction, value); }

    public void SetQuestions(long courseId, long resultId, int level, string courseTitle,
        IReadOnlyList<PhonicsFinalTestQuestion> questions)
    {
        _courseId = courseId;
        _resultId = resultId;
        // Question numbers 3, 1, 2 become the order 1, 2, 3, and the step count equals the
        // question count.
        _questions = questions.OrderBy(q => q.QuestionNo).ToList();
        CourseTitle = $"코스 {level} · {courseTitle}";
        BuildSteps(_questions.Count);
    }

    public void OnViewLoaded()
    {
        if (_viewReady) return;
        _viewReady = true;
        // With no questions the page completes at once without recording anything.
        if (_questions.Count == 0) { OnCompleted?.Invoke(); return; }
        _ = ShowQuestionAsync(0);
    }

    private async Task ShowQuestionAsync(int index)
    {
        _index = index;
        MoveToStep(index);
        var letters = PhonicsWordWithCubes(_questions[index].Question);
        if (SetWordCubesAsync != null) await SetWordCubesAsync(letters);
        // A cancelled delay returns without rolling or refreshing the record button.
        try { await Task.Delay(PauseBeforeRollMs, _cts.Token); }
        catch (OperationCanceledException) { return; }
        if (RollCubesAsync != null) await RollCubesAsync(Enumerable.Range(0, letters.Count).ToList(), true);
        // Re-evaluates CanExecute now that the cubes are placed and _index points at this
        // question.
        RecordCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Each cube starts with a "?" face and its real letter; IsVowel comes from ToneOf and sets the
    /// vowel color.
    /// </summary>
    private static List<PhonicsCubeSpec> PhonicsWordWithCubes(string word) =>
        PhonicsWordCubesViewModel.SplitLetters(word.Trim())
            .Select(l => new PhonicsCubeSpec
            {
                Letter = l,
                FrontText = "?",
                IsVowel = PhonicsWordSegment.ToneOf(l) == PhonicsSegmentTone.Vowel
            })
            .ToList();

    /// <summary>녹음 버튼 — 한 문항을 녹음해 보관·기록하고 다음 문항으로 간다.</summary>
    private async Task RecordAndAdvanceAsync()
    {
        // Guard and flag together stop a second press from starting a parallel recording.
        if (_isMoving || _index < 0) return;
        _isMoving = true;
        RecordCommand.RaiseCanExecuteChanged();
        try
        {
            var q = _questions[_index];
            IsRecording = true;
            // The page's token goes to the recorder, so disposing the page can reach a recording
            // in progress.
            var rec = await _recorder.RecordAsync(MaxRecordSeconds, ct: _cts.Token);
            IsRecording = false;

            var student = _session.CurrentStudent;
            string? fileName = null;
            // Saving needs both a successful recording and a current student; in any other case
            // only an info line is logged.
            if (rec.IsSuccess && student != null)
            {
                var saved = _recordings.SaveQuestion(student.StudentId, _courseId, q.QuestionNo, rec.WavData);
                // Only the file name is kept for the log row; it stays null when saving fails.
                if (saved.IsSaved) fileName = Path.GetFileName(saved.FilePath);
            }
            else
            {
                _log.Info($"[PhonicsFinalTestSpeak] 녹음 없음 — q{q.QuestionNo:00} {rec.ErrorMessage}");
            }

            // The row is skipped without a result id or student; the empty answer and the null
            // last argument leave grading to the teacher.
            if (_resultId > 0 && student != null)
            {
                try
                {
                    await _dataDb.InsertPhonicsFinalTestLogAsync(_resultId, student.StudentId, q.FinalTestId,
                        q.QuestionNo, q.QuestionType, q.Question, "", fileName, null);
                }
                catch (Exception ex)
                {
                    // A failed insert is logged and the test still advances.
                    _log.Error($"[PhonicsFinalTestSpeak] 문항 기록 실패 — q{q.QuestionNo:00}", ex);
                }
            }

            // On the last question, MarkAllDone and OnCompleted run instead of showing another
            // question.
            if (_index >= _questions.Count - 1)
            {
                MarkAllDone();
                OnCompleted?.Invoke();
                return;
            }
            // The next question is set up while _isMoving is still true, so the button stays
            // disabled through the cube roll.
            await ShowQuestionAsync(_index + 1);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on success, cancellation and error alike, re-enabling recording.
            IsRecording = false;
            _isMoving = false;
            RecordCommand.RaiseCanExecuteChanged();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling before disposing stops any pending delay or recording that still holds
            // the token.
            _cts.Cancel();
            _cts.Dispose();
        }
        base.Dispose(disposing);
    }
}
