/*
 * Backs the final result screen of the speaking pass. It scores the recorded answers, pairs each
 * answer with its pattern to build display rows, and plays a pattern's audio on request. The
 * constructor computes the totals once, builds Rows, and wires NextCommand to the OnNextRequested
 * callback, which the owner sets in order to move on. Playing audio gets a signed URL from the CDN
 * service, loads the bytes through the audio cache, and hands them to the player.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Selmelin.Learning.Writing.ViewModels.Phases
{
    public class WritingStep6_ResultViewModel : BaseViewModel
    {
        private readonly IReadOnlyList<WritingPatternSpeaking> _patterns;
        private readonly IReadOnlyList<WritingPatternSpeakingResult> _results;
        private readonly WritingUnit _unit;
        private readonly ICdnService _cdn;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;

        /// <summary>
        /// If this is left null, NextCommand does nothing.
        /// </summary>
        public System.Action? OnNextRequested { get; set; }

        public string UnitTitle => _unit.UnitTitle ?? "";
        public int CorrectCount { get; }
        public int TotalCount { get; }
        public ObservableCollection<WritingStep6_ResultRow> Rows { get; } = new();
        public int Score { get; }
        public string ScoreLabel => $"{Score}점";
        public string SummaryLabel => $"정답 {CorrectCount} / {TotalCount}";

        public ICommand NextCommand { get; }
        public ICommand PlayMp3Command { get; }

        public WritingStep6_ResultViewModel(
            IReadOnlyList<WritingPatternSpeaking> patterns,
            IReadOnlyList<WritingPatternSpeakingResult> results,
            WritingUnit unit,
            ICdnService cdn,
            IAudioCache audioCache,
            IAudioPlayer audioPlayer)
        {
            _patterns = patterns ?? throw new System.ArgumentNullException(nameof(patterns));
            _results = results ?? throw new System.ArgumentNullException(nameof(results));
            _unit = unit ?? throw new System.ArgumentNullException(nameof(unit));
            _cdn = cdn;
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;

            // Counts and score are computed once here and do not change after construction.
            TotalCount = _results.Count;
            CorrectCount = _results.Count(r => r.IsCorrect);
            // Score is the percentage of correct answers rounded by Math.Round, which rounds
            // halves to even. For example, 2 of 3 gives 66.67 and becomes 67, while 1 of 8 gives
            // 12.5 and becomes 12. No results gives 0 instead of dividing by zero.
            Score = TotalCount > 0 ? (int)System.Math.Round((double)CorrectCount / TotalCount * 100) : 0;

            BuildRows();

            NextCommand = new RelayCommand(() =>
            {
                OnNextRequested?.Invoke();
                return Task.CompletedTask;
            });
            PlayMp3Command = new RelayCommand<WritingStep6_ResultRow?>(async row =>
            {
                if (row != null) await PlayMp3Async(row);
            });
        }

        private void BuildRows()
        {
            // ToDictionary throws if two patterns share a PatternId, so pattern ids must be
            // unique.
            var patternMap = _patterns.ToDictionary(p => p.PatternId);
            // Rows follow the results' Index order but are renumbered from 1, so gaps in Index, or
            // an Index that starts elsewhere, do not show on screen.
            var orderedResults = _results.OrderBy(r => r.Index).ToList();

            for (int i = 0; i < orderedResults.Count; i++)
            {
                var result = orderedResults[i];
                // A result whose pattern is missing still gets a row, with empty sentences and no
                // audio key.
                patternMap.TryGetValue(result.PatternId, out var pattern);

                Rows.Add(new WritingStep6_ResultRow
                {
                    Index = i + 1,
                    PatternId = result.PatternId,
                    SentenceKo = pattern?.SentenceKo ?? "",
                    SentenceEn = pattern?.SentenceEn ?? "",
                    AudioClipKey = pattern?.AudioClipUrl ?? "",
                    RecognizedText = string.IsNullOrEmpty(result.RecognizedText) ? "(인식 실패)" : result.RecognizedText,
                    IsCorrect = result.IsCorrect
                });
            }
        }

        private async Task PlayMp3Async(WritingStep6_ResultRow row)
        {
            // Rows without an audio key, such as those with no matching pattern, are skipped
            // silently.
            if (string.IsNullOrWhiteSpace(row.AudioClipKey)) return;
            try
            {
                string url = await _cdn.GetSignedUrlAsync(row.AudioClipKey);
                if (string.IsNullOrEmpty(url)) return;
                // The clip is preloaded into the cache and then read back as bytes; nothing plays
                // if the cache returns no bytes.
                await _audioCache.PreloadAsync(url);
                byte[]? bytes = _audioCache.GetCachedBytes(url);
                if (bytes != null && bytes.Length > 0)
                    await _audioPlayer.PlayAsync(bytes);
            }
            catch (System.Exception ex)
            {
                // Any failure is logged as a warning and swallowed, so the command does not pass
                // the error on to the view.
                AppLog.Warn($"[Step6_Result] mp3 재생 실패 — pattern_id={row.PatternId}", ex);
            }
        }
    }

    public class WritingStep6_ResultRow
    {
        public int Index { get; init; }
        public int PatternId { get; init; }
        public string SentenceKo { get; init; } = "";
        public string SentenceEn { get; init; } = "";
        public string AudioClipKey { get; init; } = "";
        public string RecognizedText { get; init; } = "";
        public bool IsCorrect { get; init; }

        /// <summary>
        /// Display values derived from IsCorrect for the view to bind to.
        /// </summary>
        public string CorrectMark => IsCorrect ? "✓" : "✗";
        public string MarkColor => IsCorrect ? "#7ED321" : "#E74C3C";
    }
}
