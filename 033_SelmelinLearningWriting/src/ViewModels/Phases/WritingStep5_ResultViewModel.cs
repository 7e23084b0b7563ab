/*
 * Fills the step-5 results table for one finished test. InitializeAsync reads the result row by id
 * for the header score and correct/total text. It then adds one row per answer log in the order
 * returned, joined to the unit's line-1 study sentences by SentenceId. Any failure is logged,
 * leaving whatever was filled before it; NextCommand only forwards to OnNextRequested.
 */
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Selmelin.Learning.Writing.ViewModels.Phases
{
    /// <summary>
    /// Step 5 — 시험 결과표 페이지. Front(KOR=텍스트) → 학생 답안(STUDENT_ANSWER) → 정답여부(IS_CORRECT) → 5점 환산 점수(SCORE/20).
    ///
    /// 데이터: writing_sentences.KOR_TEXT / ENG_TEXT (라인 1)
    ///         STUDENT_ANSWER_LOG.IS_CORRECT / SCORE (0~100, /20 환산), STUDENT_ANSWER / GRADING_SOURCE
    ///
    /// 네비: 다음 → OnNextRequested
    /// </summary>
    public class WritingStep5_ResultViewModel : BaseViewModel
    {
        private readonly DataDatabaseService _dataDb;
        private readonly ContentDatabaseService _contentDb;
        private WritingUnit _unit = null!;

        public Action? OnNextRequested { get; set; }

        // 시험 결과의 UI 헤더 표시용 점수
        private int _writeScoreFirst;
        public int WriteScoreFirst
        {
            get => _writeScoreFirst;
            private set => SetProperty(ref _writeScoreFirst, value);
        }

        private string _correctCountText = "";
        public string CorrectCountText
        {
            get => _correctCountText;
            private set => SetProperty(ref _correctCountText, value);
        }

        public ObservableCollection<WritingTestResultRow> Rows { get; } = new();

        public WritingStep5_ResultViewModel(DataDatabaseService dataDb, ContentDatabaseService contentDb)
        {
            _dataDb    = dataDb    ?? throw new ArgumentNullException(nameof(dataDb));
            _contentDb = contentDb ?? throw new ArgumentNullException(nameof(contentDb));
            // With no callback assigned, the command does nothing.
            NextCommand = new RelayCommand(() => { OnNextRequested?.Invoke(); return Task.CompletedTask; });
        }

        public async Task InitializeAsync(long resultId, WritingUnit unit)
        {
            _unit = unit ?? throw new ArgumentNullException(nameof(unit));
            try
            {
                // 1) 헤더 통계 (RESULT.SCORE_FIRST / CORRECT_COUNT / TOTAL_COUNT)
                var resultRow = await _dataDb.GetWritingResultByIdAsync(resultId);
                // A missing result returns early, leaving the header at its defaults and no rows.
                if (resultRow is null) return;

                // A null first score is shown as 0.
                WriteScoreFirst = resultRow.WriteScoreFirst ?? 0;
                CorrectCountText = $"{resultRow.WriteCorrectCount} / {resultRow.WriteTotalCount}";

                // 2) 답안 로그 (STUDENT_ANSWER_LOG)
                var logs = await _dataDb.GetWritingLogsByResultIdAsync(resultId);

                // 3) Front 텍스트 (writing_sentences.KOR_TEXT — 라인 1) 매칭
                var sentences = await _contentDb.GetWritingSentencesByUnitAsync(_unit.UnitId, "STUDY");
                // ToDictionary throws on a duplicate SentenceId among line-1 rows. The catch then
                // logs it, with the header already set but no rows added.
                var bySentenceId = sentences
                    .Where(s => s.LineNo == 1)
                    .ToDictionary(s => s.SentenceId);  // SENTENCE_ID 기준 (라인 1만)

                int rowNo = 1;
                // Row numbers follow log order starting at 1, independent of SentenceId.
                foreach (var log in logs)
                {
                    // A log with no matching sentence still produces a row, with empty Korean and
                    // English text.
                    bySentenceId.TryGetValue(log.SentenceId, out var s);
                    // Score divides the 0–100 value by 20 and rounds away from zero, so 50 becomes
                    // 3, 70 becomes 4, and 100 becomes 5.
                    Rows.Add(new WritingTestResultRow
                    {
                        RowNo         = rowNo++,
                        IsCorrect     = log.IsCorrect == 1,
                        KorText       = s?.KorText ?? "",
                        // ENG_TEXT의 [ ] 구분은 해석용 — 화면에선 제거
                        EngText       = (s?.EngText ?? "").Replace("[", "").Replace("]", ""),
                        StudentAnswer = string.IsNullOrWhiteSpace(log.StudentAnswer) ? "(미입력)" : log.StudentAnswer,
                        Score         = (int)Math.Round(log.Score / 20.0, MidpointRounding.AwayFromZero), // 100점 환산을 5점으로
                        GradingSource = log.GradingSource,
                    });
                }
            }
            catch (Exception ex)
            {
                Selmelin.WPF.Common.Services.System.AppLog.Warn("[ERROR] WritingStep5 InitializeAsync 실패", ex);
            }
        }

        /// <summary>
        /// This is empty until InitializeAsync has set the unit.
        /// </summary>
        public string UnitTitle => _unit?.UnitTitle ?? "";

        public RelayCommand NextCommand { get; }
    }
}
