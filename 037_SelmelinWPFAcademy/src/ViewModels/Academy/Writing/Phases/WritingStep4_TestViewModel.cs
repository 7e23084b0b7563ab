/*
 * Runs the automatic writing test, one question at a time. Initialize turns the exam sentence
 * lines into an ordered question list and a per-question set of accepted English answers. Each
 * SubmitAsync scores the current input through ScoringService, writes a log row, adds to the
 * running totals and moves to the next question. After the last question, CompleteTestAsync stores
 * the rounded average score and signals the next step through OnNextRequested. Initialize must run
 * before SubmitAsync, because the submit and completion paths dereference _unit.
 */
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Enums;
using Selmelin.WPF.Common.Helpers;
using Selmelin.WPF.Common.Helpers.Parsers;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Log;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases;

#region [내부 자료구조: 테스트 전용]

internal sealed class SentenceGroup
{
    public int QueNo { get; init; }
    public string KorText { get; init; } = "";
    public required List<LineCandidate> Lines { get; init; }
    /// <summary>
    /// Returns the first candidate whose LineNo is 1, or null when no candidate has that number.
    /// </summary>
    public LineCandidate? Line1 => Lines.FirstOrDefault(l => l.LineNo == 1);
}

internal sealed class LineCandidate
{
    public int SentenceId { get; init; }
    public int LineNo { get; init; }
    public required List<EngToken> Tokens { get; init; }
    public int TokenIndex { get; set; }
    public bool IsAlive { get; set; } = true;

    /// <summary>
    /// Yields null once TokenIndex reaches Tokens.Count, which is also exactly when IsCompleted
    /// turns true; a negative index also gives null but does not count as completed.
    /// </summary>
    public EngToken? CurrentToken
        => TokenIndex >= 0 && TokenIndex < Tokens.Count ? Tokens[TokenIndex] : null;

    public bool IsCompleted => TokenIndex >= Tokens.Count;
}

internal sealed class ModuleState
{
    public required string Word { get; init; }
    public int LinePosition { get; init; }
    public int CurrentModuleNo { get; set; } = 1;
    public required List<ModulePath> AlivePaths { get; set; }

    /// <summary>
    /// True only when exactly one path is left; an empty AlivePaths list counts as not confirmed.
    /// </summary>
    public bool IsConfirmed => AlivePaths.Count == 1;
}

internal sealed class ModulePath
{
    public required string WordRepl { get; init; }
    public required List<string> Words { get; init; }

    public bool IsInline => WordRepl == "";

    /// <summary>
    /// Uses a 1-based module number: with Words ["a","b"], WordAt(2) gives "b", while WordAt(0) or
    /// WordAt(3) gives null.
    /// </summary>
    public string? WordAt(int moduleNo)
    {
        if (moduleNo < 1 || moduleNo > Words.Count)
            return null;
        return Words[moduleNo - 1];
    }
}

#endregion

#region [4단계: 자동 테스트]

public class WritingStep4_TestViewModel : BaseViewModel
{
    private readonly ScoringService _scoring;
    private readonly DataDatabaseService _dataDb;

    private WritingUnit? _unit;
    private int _studentId;
    private long _resultId;

    private List<WritingSentenceLine> _questions = new();                  // LineNo==1 출제 문장들
    private Dictionary<int, List<string>> _answersByQueNo = new();         // QueNo → 영어 정답 후보들
    private int _currentIndex;
    private int _scoreSum;
    private int _correctCount;

    private string _userInput = "";
    private string _unitImageUrl = "";
    private bool _isSubmitting;

    /// <summary>마지막 문장 완료 후 다음 단계로 이동 요청(5단계).</summary>
    public Action? OnNextRequested { get; set; }

    public WritingStep4_TestViewModel(ScoringService scoring, DataDatabaseService dataDb)
    {
        _scoring = scoring ?? throw new ArgumentNullException(nameof(scoring));
        _dataDb = dataDb ?? throw new ArgumentNullException(nameof(dataDb));
    }

    /// <summary>화면 진입 시 1회 호출. 문제 목록·이미지 URL을 받아 상태를 초기화한다.</summary>
    public void Initialize(WritingUnit unit, int studentId, long resultId, List<WritingSentenceLine> examSentences, string unitImageUrl)
    {
        _unit = unit ?? throw new ArgumentNullException(nameof(unit));
        _studentId = studentId;
        _resultId = resultId;

        _questions = examSentences.Where(s => s.LineNo == 1).OrderBy(s => s.QueNo).ToList();
        // Answer candidates stay in LineNo order, and blank EngText values are dropped, so a
        // question's candidate list can end up empty.
        _answersByQueNo = examSentences
            .GroupBy(s => s.QueNo)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(s => s.LineNo).Select(s => s.EngText).Where(t => !string.IsNullOrWhiteSpace(t)).ToList());

        _unitImageUrl = unitImageUrl;
        // All counters and the input are reset here, so calling Initialize again restarts the test
        // from the first question.
        _currentIndex = 0;
        _scoreSum = 0;
        _correctCount = 0;
        UserInput = "";
        IsSubmitting = false;
        RaiseStateChanged();

        // ★현재단계 여정 갱신: 4단계 테스트 시작(fire-and-forget)
        _ = Task.Run(async () => { try { await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 4, 0); } catch { } });
    }

    #region [화면 바인딩 — 출제]

    public string UnitTitle => _unit?.UnitTitle ?? "";

    /// <summary>영작하기 유닛 이미지 URL.</summary>
    public string UnitImageUrl => _unitImageUrl;

    /// <summary>현재 문제 LineNo==1의 문장</summary>
    private WritingSentenceLine? Current
        => _currentIndex >= 0 && _currentIndex < _questions.Count ? _questions[_currentIndex] : null;

    /// <summary>출제 문장 KOR_TEXT</summary>
    public string CurrentKorText => Current?.KorText ?? "";

    /// <summary>"3 / 15" 형식 진행 표시</summary>
    public string Progress => $"{Math.Min(_currentIndex + 1, _questions.Count)} / {_questions.Count}";

    /// <summary>프로그레스바(0.0~1.0)</summary>
    public double ProgressRatio => _questions.Count == 0 ? 0 : (double)Math.Min(_currentIndex + 1, _questions.Count) / _questions.Count;

    /// <summary>사용자 입력(TwoWay 바인딩).</summary>
    public string UserInput
    {
        get => _userInput;
        set => SetProperty(ref _userInput, value);
    }

    /// <summary>
    /// 채점 중 True. true면 입력창과 확인 버튼이 비활성화된다.
    /// </summary>
    public bool IsSubmitting
    {
        get => _isSubmitting;
        // IsInputEnabled is derived from this flag, so its change notification is raised here too.
        private set { SetProperty(ref _isSubmitting, value); OnPropertyChanged(nameof(IsInputEnabled)); }
    }

    public bool IsInputEnabled => !_isSubmitting;

    #endregion

    #region [채점]

    /// <summary>"확인" 버튼/엔터 → 채점(ScoringService) → DB 저장(INSTRUCTOR_WRITING_LOG) → 다음 문항 or 완료 처리</summary>
    public async Task SubmitAsync()
    {
        // Blocks a second submission while one is still being scored, for example when Enter and
        // the button fire together.
        if (_isSubmitting)
            return;
        var current = Current;
        // Current is null once every question is done, so any later submit does nothing.
        if (current == null)
            return;

        IsSubmitting = true;
        try
        {
            // 정답 후보들(영어 원문 기준)
            var expectedAnswers = _answersByQueNo.TryGetValue(current.QueNo, out var list) ? list : new List<string> { current.EngText };

            // A null UserInput is sent as an empty string, so the scorer always receives text.
            var result = await _scoring.ScoreWritingAnswerAsync(
                _unit!.CourseId,
                _unit!.UnitId,
                current.SentenceId,
                expectedAnswers,
                current.KorText,
                UserInput ?? "",
                _studentId,
                null);

            // 채점 출처: CACHE/ORIGIN/SYN 외에는 GPT로 기록한다.
            var gradingSource = result.GradingSource switch
            {
                "CACHE" => "CACHE",
                "ORIGIN" => "ORIGIN",
                "SYN" => "SYN",
                _ => "GPT"
            };
            // INSTRUCTOR_WRITING_LOG 상시 INSERT
            await _dataDb.InsertWritingLogAsync(_resultId, _studentId, current.SentenceId, result.IsCorrect == true ? 1 : 0, result.Score, gradingSource, UserInput ?? "");

            // Totals change only after both the scoring call and the log insert succeed. If either
            // throws, the catch swallows the error, and the question adds 0 points and is not
            // counted as correct.
            _scoreSum += result.Score;
            if (result.IsCorrect)
                _correctCount++;
        }
        catch
        {
            // 실패 문항은 0점으로 처리하고 진행한다.
        }
        finally { IsSubmitting = false; }

        // 성공/실패 무관하게 다음 문항으로 진행
        UserInput = "";
        // The index advances whether scoring succeeded or failed, so a failed question is never
        // asked again.
        _currentIndex++;
        RaiseStateChanged();

        // Completion starts on the submit that moves the index past the last question.
        if (_currentIndex >= _questions.Count)
            await CompleteTestAsync();
    }

    /// <summary>
    /// 테스트 완료 처리. 평균 점수를 저장하고 다음 단계로 이동을 요청한다.
    /// </summary>
    private async Task CompleteTestAsync()
    {
        int total = _questions.Count;
        // Divides by the number of questions, not by the number scored. Math.Round uses banker's
        // rounding here: totals of 165 over 2 questions give 82.5, which rounds to 82, while 250
        // over 3 gives 83.33, which rounds to 83.
        int avg = total == 0 ? 0 : (int)Math.Round((double)_scoreSum / total);

        // 기존 점수가 없거나 더 높을 때만 점수를 갱신하고, 아니면 완료 시각만 갱신한다.
        try
        {
            // Item1 of the returned tuple is read as the previously stored score; null means no
            // score exists yet.
            int? previousScore = (await _dataDb.GetWritingResultScoresAsync(_studentId, _unit!.UnitId)).Item1;
            // An average equal to the stored score does not overwrite it; only the completion time
            // is touched.
            if (!previousScore.HasValue || avg > previousScore.Value)
            {
                await _dataDb.UpdateWritingTestScoreAsync(_studentId, _unit!.UnitId, avg, total, _correctCount);
            }
            else
            {
                await _dataDb.TouchWritingResultCompletedAtAsync(_studentId, _unit!.UnitId);
            }
        }
        catch
        {
        }

        // ★현재단계 여정 갱신: 5단계(결과) 도달
        try { await _dataDb.UpdateWritingProgressAsync(_studentId, _unit!.UnitId, 5, 0); } catch { }
        // Raised even when the score or progress writes failed, because those errors are swallowed
        // above.
        OnNextRequested?.Invoke();
    }

    #endregion

    /// <summary>
    /// Notifies the views of only the three question-dependent display properties.
    /// </summary>
    private void RaiseStateChanged()
    {
        OnPropertyChanged(nameof(CurrentKorText));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(ProgressRatio));
    }
}

#endregion
