using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Speaking.Phases
{
    /// <summary>
    /// 스피킹 Step 3 Exam 결과 화면 전용 ViewModel.
    ///
    /// 입력  : 문항별 Exam 결과 (상황·답변·인식·일치율·O/X) 와 점수
    /// 출력  : 결과 행 목록, "확인" 버튼 → CloseRequested 콜백
    /// </summary>
    public class SpeakingExamResultViewModel : BaseViewModel
    {

        /// <summary>"확인" 버튼 클릭 시 호출되는 콜백.</summary>
        public Action? CloseRequested { get; set; }

        /// <summary>정답 수</summary>
        public int CorrectCount { get; }

        /// <summary>전체 문항 수</summary>
        public int TotalCount { get; }

        /// <summary>채점 요약 레이블 (예: "7 / 10 정답")</summary>
        public string ScoreLabel => $"{CorrectCount} / {TotalCount} 정답";

        /// <summary>서버 계산 점수</summary>
        public int Score { get; }

        /// <summary>점수 표시 레이블 (예: "7 점")</summary>
        public string ScoreText => $"{Score} 점";

        /// <summary>문항별 행 목록 (UI 의존성 제거 — 데이터 컬렉션만 노출)</summary>
        public ObservableCollection<SpeakingExamResultRow> Rows { get; } = new();

        // ── 커맨드 ─────────────────────────────────────────────
        public ICommand CloseCommand { get; }

        public SpeakingExamResultViewModel(IReadOnlyList<SpeakingExamResult> results, int score)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));

            TotalCount   = results.Count;
            // IsCorrect comes from the exam result itself, while Score is computed by the server,
            // so the two can disagree. For example, 7 of 10 correct can sit beside a score of 0
            // when the server call failed.
            CorrectCount = results.Count(r => r.IsCorrect);
            Score        = score;

            // 행 데이터 구성 (NO | 상황 | 답변 | 인식 | 결과 | 일치율)
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                Rows.Add(new SpeakingExamResultRow
                {
                    No               = i + 1,
                    SituationQuestion = r.Sentence.SituationQuestion ?? "",
                    AnswerEn          = r.Sentence.SentenceEn        ?? "",
                    RecognizedText    = r.RecognizedText             ?? "",
                    MatchRatePercent  = r.MatchRatePercent,
                    IsCorrect         = r.IsCorrect
                });
            }

            // CloseRequested is read at click time, so it can be assigned after construction, as
            // the learning view model does.
            CloseCommand = new RelayCommand(() =>
            {
                CloseRequested?.Invoke();
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }
    }

    /// <summary>Exam 결과 화면의 단일 행 데이터 모델</summary>
    public class SpeakingExamResultRow
    {
        public int    No                { get; init; }
        public string SituationQuestion { get; init; } = "";
        public string AnswerEn          { get; init; } = "";
        public string RecognizedText    { get; init; } = "";
        public int    MatchRatePercent  { get; init; }
        public bool   IsCorrect         { get; init; }

        /// <summary>✅ 또는 ❌</summary>
        public string ResultMark         => IsCorrect ? "✅" : "❌";
        /// <summary>
        /// Prints the stored integer with a percent sign, for example 85 becomes 85%.
        /// </summary>
        public string MatchRateLabel     => $"{MatchRatePercent}%";
    }
}
