/*
 * Runs a Korean-to-English writing test one question at a time. Initialize must come first: it
 * turns the line-1 rows into the ordered question list and groups every line's English text per
 * queNo as accepted answers. Each SubmitAsync grades the current input, logs it, adds to _scoreSum
 * and _correctCount, and advances _currentIndex. After the last question, CompleteTestAsync
 * averages the scores and keeps the better of the new and stored results. It then marks progress
 * step 5 and raises OnNextRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Writing.ViewModels.Phases
{
    /// <summary>
    /// Step 4 시험 — Front=KOR → 학생 영작 → 채점 → 진행도.
    /// 한국어 → 영어 단선 모드 (Step 2와 다름).
    ///
    /// 채점: <see cref="IWritingAnswerGrader"/> 사용.
    /// 누적 정답 점수 합 → AVG → RESULT 점수 갱신 후 Step5로 넘김.
    /// 정답 비교 대상: 같은 queNo의 writing_sentences 전체 라인 (어떤 문장을 인정할지는 채점기에 위임).
    /// </summary>
    public class WritingStep4_TestViewModel : BaseViewModel
    {
        private readonly IWritingAnswerGrader _scoring;
        private readonly DataDatabaseService _dataDb;
        private readonly StudentRecordApiClient _records;

        private List<WritingSentenceLine> _questions = new();
        private Dictionary<int, List<string>> _answersByQueNo = new();   // Step_QueNum → 같은 queNo 라인 전체 (채점 정답 비교 대상)
        private WritingUnit _unit = null!;
        private int _studentId;
        private long _resultId;
        private string _unitImageUrl = null!;

        private int _currentIndex;
        private int _scoreSum;
        private int _correctCount;

        public Action? OnNextRequested { get; set; }

        public WritingStep4_TestViewModel(IWritingAnswerGrader scoring, DataDatabaseService dataDb, StudentRecordApiClient records)
        {
            _scoring = scoring ?? throw new ArgumentNullException(nameof(scoring));
            _dataDb  = dataDb  ?? throw new ArgumentNullException(nameof(dataDb));
            _records = records;
        }

        public void Initialize(WritingUnit unit, int studentId, long resultId,
            List<WritingSentenceLine> examSentences, string unitImageUrl)
        {
            _unit = unit ?? throw new ArgumentNullException(nameof(unit));
            _studentId = studentId;
            _resultId = resultId;
            // Only line-1 rows become questions. A queNo with no line-1 row still gets an answer
            // list but is never asked.
            _questions = examSentences.Where(s => s.LineNo == 1).OrderBy(s => s.QueNo).ToList();
            _answersByQueNo = examSentences
                .GroupBy(s => s.QueNo)
                .ToDictionary(g => g.Key, g => g.OrderBy(s => s.LineNo).Select(s => s.EngText).Where(t => !string.IsNullOrWhiteSpace(t)).ToList());
            _unitImageUrl = unitImageUrl;
            // Resetting the cursor and totals here means a second Initialize call starts a fresh
            // test.
            _currentIndex = 0;
            _scoreSum = 0;
            _correctCount = 0;
            UserInput = "";
            IsSubmitting = false;

            RaiseStateChanged();

            // Step 4 진입 진도 마킹 — 백그라운드 실행, 실패해도 시험 진행
            Task.Run(async () =>
            {
                try
                {
                    await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 4, 0);
                }
                catch (Exception ex)
                {
                    Selmelin.WPF.Common.Services.System.AppLog.Warn("[ERROR] WritingStep4 진도 마킹 실패 (Step 진입)", ex);
                }
            });
        }

        public string UnitTitle => _unit?.UnitTitle ?? "";
        public string UnitImageUrl => _unitImageUrl;

        /// <summary>
        /// Becomes null once the index passes the last question, which turns later SubmitAsync
        /// calls into no-ops.
        /// </summary>
        private WritingSentenceLine? Current =>
            _currentIndex >= 0 && _currentIndex < _questions.Count ? _questions[_currentIndex] : null;

        public string CurrentKorText => Current?.KorText ?? "";
        /// <summary>
        /// Math.Min keeps the display at "N / N" after the final submit instead of showing N+1. No
        /// questions shows "0 / 0".
        /// </summary>
        public string Progress =>
            $"{Math.Min(_currentIndex + 1, _questions.Count)} / {_questions.Count}";
        /// <summary>
        /// An empty question list yields 0 instead of dividing by zero.
        /// </summary>
        public double ProgressRatio =>
            _questions.Count == 0 ? 0 : (double)Math.Min(_currentIndex + 1, _questions.Count) / _questions.Count;

        private string _userInput = "";
        public string UserInput { get => _userInput; set => SetProperty(ref _userInput, value); }

        // 제출 진행 중 플래그 — 제출이 두 번 들어와 _currentIndex가 2칸 점프하는 것 방지. 진행 중에는 입력 비활성.
        private bool _isSubmitting;
        public bool IsSubmitting
        {
            get => _isSubmitting;
            private set { SetProperty(ref _isSubmitting, value); OnPropertyChanged(nameof(IsInputEnabled)); }
        }
        public bool IsInputEnabled => !_isSubmitting;

        /// <summary>채점 + 답안 로그 INSERT + UI 진행 — DB는 fire-and-forget 아님, await</summary>
        public async Task SubmitAsync()
        {
            if (_isSubmitting) return;
            var q = Current;
            // This returns before the flag is set, so a finished test never locks the input.
            if (q is null) return;

            IsSubmitting = true;
            try
            {
                // 채점 정답 비교 대상 = 같은 queNo의 writing_sentences 전체 라인.
                var expectedAnswers = _answersByQueNo.TryGetValue(q.QueNo, out var alts)
                    ? alts : new List<string> { q.EngText };
                var result = await _scoring.ScoreWritingAnswerAsync(
                    _unit.CourseId, _unit.UnitId, q.SentenceId,
                    expectedAnswers, q.KorText,
                    _userInput ?? "", _studentId);

                // Any other source value, including null, is logged as "GPT".
                var source = result.GradingSource switch
                {
                    "CACHE" => "CACHE",
                    "ORIGIN" => "ORIGIN",
                    _ => "GPT",
                };
                // The log insert comes before the totals are updated. If it throws, the graded
                // score is not added, but the question still counts in the average's divisor.
                await _dataDb.InsertWritingLogAsync(_resultId, _studentId, q.SentenceId,
                    result.IsCorrect ? 1 : 0, result.Score, source, _userInput ?? "");

                _scoreSum += result.Score;
                if (result.IsCorrect) _correctCount++;
            }
            catch (Exception ex)
            {
                Selmelin.WPF.Common.Services.System.AppLog.Warn("[ERROR] WritingStep4 SubmitAsync 실패", ex);
                // 채점/로그 INSERT 실패해도 다음 문제로 진행 (학습 끊김 방지)
            }
            finally
            {
                IsSubmitting = false;
            }

            // This runs after finally whether grading failed or not, so input is cleared and the
            // index advances either way.
            UserInput = "";
            _currentIndex++;
            RaiseStateChanged();

            // Completion fires only on the submit that reaches the end, because later calls stop
            // at the null Current check.
            if (_currentIndex >= _questions.Count)
            {
                await CompleteTestAsync();
            }
        }

        private async Task CompleteTestAsync()
        {
            int total = _questions.Count;
            // The divisor is every question, including ones whose grading failed. Math.Round uses
            // round-half-to-even, so a sum of 165 over 2 questions gives 82.5, which becomes 82.
            int avg = total == 0 ? 0 : (int)Math.Round((double)_scoreSum / total);

            // 기존 점수(로컬 결과·서버 기록 중 큰 값)보다 높을 때만 점수 갱신, 아니면 완료 시각만 기록.
            try
            {
                // A larger remote score replaces the local one. For example, local 70 and remote
                // 85 give 85; an average of 80 then only touches the completion time. When neither
                // score exists, the average is always written.
                var (existingWrite, _) = await _dataDb.GetWritingResultScoresAsync(_studentId, _unit.UnitId);
                // The remote lookup shares the try block, so if it throws, neither the score
                // update nor the completion touch happens; the error is only logged.
                var remoteWrite = (await _records.GetUnitAsync(_studentId, "WRITING", null, _unit.UnitId)).Item2.WriteScore;
                if (remoteWrite is int remote && (existingWrite is null || remote > existingWrite.Value))
                    existingWrite = remote;

                if (existingWrite is null || avg > existingWrite.Value)
                    await _dataDb.UpdateWritingTestScoreAsync(_resultId, avg, total, _correctCount);
                else
                    await _dataDb.TouchWritingResultCompletedAtAsync(_studentId, _unit.UnitId);
            }
            catch (Exception ex)
            {
                Selmelin.WPF.Common.Services.System.AppLog.Warn("[ERROR] WritingStep4 RESULT UPDATE 실패", ex);
            }

            // Step4 완주 → Step5 진입 직전에 진도 마킹.
            try
            {
                // Progress is marked step 5 even if the result update failed, and OnNextRequested
                // is raised regardless of either outcome.
                await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 5, 0);
            }
            catch (Exception ex)
            {
                Selmelin.WPF.Common.Services.System.AppLog.Warn("[ERROR] WritingStep4 진도 마킹 실패 (Step 5 전환)", ex);
            }

            OnNextRequested?.Invoke();
        }

        /// <summary>
        /// Only the question-dependent properties are raised here; IsInputEnabled is notified from
        /// the IsSubmitting setter instead.
        /// </summary>
        private void RaiseStateChanged()
        {
            OnPropertyChanged(nameof(CurrentKorText));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(ProgressRatio));
        }
    }
}
