using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    /// <summary>
    /// 리딩 Step 4-2 ViewModel — 듣고 따라해보기 결과
    /// 문장별 점수 + 전체 평균 + 구간별 문장 수
    /// </summary>
    public class ReadingStep4_2ResultViewModel : BaseViewModel
    {
        public ObservableCollection<SentenceListenItem> Sentences { get; }

        /// <summary>평균 점수 (0~99)</summary>
        public double AverageScore { get; }

        /// <summary>80점 이상 문장 수</summary>
        public int GoodCount { get; }
        /// <summary>50~79점 문장 수</summary>
        public int MidCount { get; }
        /// <summary>50점 미만 문장 수</summary>
        public int BadCount { get; }

        /// <summary>전체 문장 수</summary>
        public int TotalCount { get; }

        public RelayCommand CompleteCommand { get; }

        public System.Action? OnNextRequested { get; set; }

        public ReadingStep4_2ResultViewModel(IEnumerable<SentenceListenItem> sentences)
        {
            // Copies the items into a new collection but shares the SentenceListenItem objects
            // with Step 4-1.
            Sentences = new ObservableCollection<SentenceListenItem>(sentences);
            TotalCount = Sentences.Count;

            if (TotalCount > 0)
            {
                // Unscored sentences are left out of the average, so skipped sentences do not pull
                // it toward zero; with none scored the average stays 0.
                var scored = Sentences.Where(s => s.IsScored).ToList();
                if (scored.Count > 0)
                    AverageScore = scored.Average(s => s.Score);

                // Boundaries match SentenceListenItem.ScoreCategory; unscored items fall in no
                // bucket, so the three counts can sum to less than TotalCount.
                GoodCount = Sentences.Count(s => s.IsScored && s.Score >= 80);
                MidCount = Sentences.Count(s => s.IsScored && s.Score >= 50 && s.Score < 80);
                BadCount = Sentences.Count(s => s.IsScored && s.Score < 50);
            }

            CompleteCommand = new RelayCommand(() => OnNextRequested?.Invoke(), () => true);
        }

        public Task InitializeAsync()
        {
            // 결과 화면은 진입 직후 표시. 채점은 Step 4-1에서 완료됨.
            return Task.CompletedTask;
        }
    }
}
