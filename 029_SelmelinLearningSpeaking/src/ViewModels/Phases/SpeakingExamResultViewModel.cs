/*
 * Turns self-graded speaking results into a result screen: a list of rows ordered worst grade
 * first, counts per grade with proportional bar widths, an optional points badge and per-row
 * native-audio playback. The constructor builds every row and every count once, so the counts
 * never change afterwards. Close and points buttons only raise the CloseRequested and
 * PointsRequested callbacks set by the owner. SetAwardedPoints is called later to reveal the
 * points. Tapping a row's play command resolves a signed CDN URL and publishes it through
 * NativeAudioUrl.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Speaking.ViewModels.Phases
{
    /// <summary>결과 한 줄(원본 + 표시용 파생값).</summary>
    public class SpeakingResultRow
    {
        public required SpeakingSentence Sentence { get; init; }

        /// <summary>0=못했어요 1=비슷해요 2=맞았어요.</summary>
        public int Grade { get; init; }

        /// <summary>
        /// Set by the view model when the sentence id appears in the newSentenceIds passed to its
        /// constructor.
        /// </summary>
        public bool IsNew { get; init; }

        /// <summary>
        /// En and Ko fall back to an empty string when the sentence text is null, so bindings never
        /// receive null.
        /// </summary>
        public string En => Sentence.SentenceEn ?? "";

        public string Ko => Sentence.SentenceKo ?? "";

        /// <summary>한눈에: ○ △ ✕.</summary>
        public string Mark => Grade switch { 2 => "○", 1 => "△", _ => "✕" };

        /// <summary>결과 텍스트: 맞았어요 비슷해요 틀렸어요.</summary>
        public string ResultText => Grade switch { 2 => "맞았어요", 1 => "비슷해요", _ => "틀렸어요" };

        /// <summary>새 문장/복습.</summary>
        public string KindText => IsNew ? "새 문장" : "복습";

        /// <summary>
        /// Settable rather than init-only because the view model creates the command after the row
        /// exists, so the lambda can capture that row.
        /// </summary>
        public ICommand? PlayCommand { get; set; }
    }

    /// <summary>세션 끝 결과 화면 VM. 셀프채점 결과는 Activity에서 변환 후 주입.</summary>
    public class SpeakingExamResultViewModel : BaseViewModel
    {
        private readonly ICdnService? _cdn;
        private string? _nativeAudioUrl;

        public Action? CloseRequested { get; set; }

        public string UnitLabel { get; }

        public ObservableCollection<SpeakingResultRow> Rows { get; } = new ObservableCollection<SpeakingResultRow>();

        public int OkCount { get; }

        public int MidCount { get; }

        public int NoCount { get; }

        public int TotalCount { get; }

        /// <summary>
        /// Star widths make each bar segment proportional to its count; for example, 6, 3 and 1
        /// give a 6:3:1 split of the bar.
        /// </summary>
        public GridLength OkStar => new GridLength(OkCount, GridUnitType.Star);

        public GridLength MidStar => new GridLength(MidCount, GridUnitType.Star);

        public GridLength NoStar => new GridLength(NoCount, GridUnitType.Star);

        public string TotalLabel => $"전체 {TotalCount}문장";
        private int? _awardedPoints;

        public int Score { get; }

        /// <summary>지급된 포인트(예 6). null/0이면 숨김.</summary>
        public string PointsSuffix => (_awardedPoints.HasValue && _awardedPoints.Value > 0)
            ? $"＋{_awardedPoints}P" : "";

        public bool HasPoints => _awardedPoints.HasValue && _awardedPoints.Value > 0;

        public string? NativeAudioUrl
        {
            get => _nativeAudioUrl;
            private set => SetProperty(ref _nativeAudioUrl, value);
        }

        public ICommand CloseCommand { get; }
        public ICommand PointsCommand { get; }

        /// <summary>포인트 받기 요청.</summary>
        public Action? PointsRequested { get; set; }

        public SpeakingExamResultViewModel(IReadOnlyList<SpeakingExamResult> results, int score, int unitNo = 0,
            IReadOnlyCollection<int>? newSentenceIds = null, ICdnService? cdn = null)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            _cdn = cdn;
            Score = score;
            UnitLabel = unitNo > 0 ? $"Unit {unitNo}" : "";
            var newIds = newSentenceIds?.ToHashSet() ?? new HashSet<int>();
            // Sorting by grade puts ✕ rows first, then △, then ○. The original index is the
            // tie-breaker, so rows with the same grade keep their input order.
            foreach (var (r, i) in results.Select((r, i) => (r, i)).OrderBy(x => x.r.SelfGrade).ThenBy(x => x.i))
            {
                var row = new SpeakingResultRow
                {
                    Sentence = r.Sentence,
                    Grade = r.SelfGrade,
                    IsNew = newIds.Contains(r.Sentence.SentenceId),
                };
                // Each command plays its own row's sentence through PlayAsync.
                row.PlayCommand = new RelayCommand(() => PlayAsync(row.Sentence));
                Rows.Add(row);
            }
            TotalCount = Rows.Count;
            // Only grades 0, 1 and 2 are counted here. A row with any other grade still shows ✕
            // and counts in TotalCount, but in none of the three counts.
            OkCount = Rows.Count(x => x.Grade == 2);
            MidCount = Rows.Count(x => x.Grade == 1);
            NoCount = Rows.Count(x => x.Grade == 0);
            CloseCommand = new RelayCommand(() => { CloseRequested?.Invoke(); return Task.CompletedTask; });
            PointsCommand = new RelayCommand(() => { PointsRequested?.Invoke(); return Task.CompletedTask; });
        }

        /// <summary>결과 보상 적용 뒤 포인트 반영 — Activity에서 호출.</summary>
        public void SetAwardedPoints(int points)
        {
            // Only PointsSuffix and HasPoints depend on the points, so only they are re-announced.
            // Zero or a negative value keeps the badge hidden.
            _awardedPoints = points;
            OnPropertyChanged(nameof(PointsSuffix));
            OnPropertyChanged(nameof(HasPoints));
        }

        private async Task PlayAsync(SpeakingSentence sentence)
        {
            // Playback is silently skipped when no CDN service was injected or the sentence has no
            // clip path.
            if (_cdn == null || string.IsNullOrWhiteSpace(sentence.VideoClipUrl)) return;
            try
            {
                var url = await _cdn.GetSignedUrlAsync(sentence.VideoClipUrl);
                // Setting null, waiting briefly, then setting the URL makes the binding see a
                // change even when the same row is tapped twice in a row.
                NativeAudioUrl = null;
                await Task.Delay(30);
                NativeAudioUrl = url;
            }
            catch (Exception ex)
            {
                // A failed URL lookup is only logged, and NativeAudioUrl keeps its previous value.
                AppLog.Warn("[ExamResult] 듣기 실패", ex);
            }
        }
    }
}
