/*
 * Builds the result screen for a list of pattern results. Totals and a rounded percentage score
 * are fixed in the constructor, and each result becomes a display row joined to its pattern by
 * pattern id. The next command only raises OnNextRequested for the owner. The play command fetches
 * a signed URL for a row's clip, loads it through the audio cache and plays the bytes, ignoring
 * any failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases;

public class WritingStep6_ResultViewModel : BaseViewModel
{
    private readonly IReadOnlyList<WritingPatternSpeaking> _patterns;
    private readonly IReadOnlyList<WritingPatternSpeakingResult> _results;
    private readonly WritingUnit _unit;
    private readonly CdnService _cdn;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;

    /// <summary>
    /// Set by the owner; the next command does nothing while it is null.
    /// </summary>
    public Action? OnNextRequested { get; set; }

    public string UnitTitle => _unit.UnitTitle ?? "";
    public int CorrectCount { get; }
    public int TotalCount { get; }
    public int Score { get; }
    public string ScoreLabel => $"{Score}점";
    public string SummaryLabel => $"정답 {CorrectCount} / {TotalCount}";

    public ObservableCollection<WritingStep6_ResultRow> Rows { get; } = new();

    public ICommand NextCommand { get; }
    public ICommand PlayMp3Command { get; }

    public WritingStep6_ResultViewModel(
        IReadOnlyList<WritingPatternSpeaking> patterns,
        IReadOnlyList<WritingPatternSpeakingResult> results,
        WritingUnit unit,
        CdnService cdn,
        IAudioCache audioCache,
        IAudioPlayer audioPlayer)
    {
        _patterns   = patterns   ?? throw new ArgumentNullException(nameof(patterns));
        _results    = results    ?? throw new ArgumentNullException(nameof(results));
        _unit       = unit       ?? throw new ArgumentNullException(nameof(unit));
        _cdn        = cdn;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;

        TotalCount   = _results.Count;
        CorrectCount = _results.Count(r => r.IsCorrect);
        // For example, 7 of 10 gives 70 and 2 of 3 gives 67. Math.Round rounds halves to even, so
        // 1 of 8 (12.5) gives 12, and an empty list gives 0.
        Score        = TotalCount > 0 ? (int)Math.Round(CorrectCount / (double)TotalCount * 100) : 0;

        BuildRows();

        NextCommand = new RelayCommand(() =>
        {
            OnNextRequested?.Invoke();
            return Task.CompletedTask;
        });
        PlayMp3Command = new RelayCommand<WritingStep6_ResultRow>(async row =>
        {
            if (row != null) await PlayMp3Async(row);
        });
    }

    private void BuildRows()
    {
        // 패턴 문장 lookup (pattern_id → 한글/영문/클립 key)
        var pMap = _patterns.ToDictionary(p => p.PatternId);

        // 화면 index 1~10 (_results는 Index 순 보장되지만 정렬 안전)
        var ordered = _results.OrderBy(r => r.Index).ToList();
        // Rows are numbered 1..n by sorted position, not by r.Index, so gaps in Index disappear.
        // Building the pattern map with ToDictionary throws on a duplicate PatternId.
        for (int i = 0; i < ordered.Count; i++)
        {
            var r = ordered[i];
            // A result whose pattern is missing gets empty sentence and clip fields, and an empty
            // clip makes playback a no-op.
            pMap.TryGetValue(r.PatternId, out var p);
            Rows.Add(new WritingStep6_ResultRow
            {
                Index          = i + 1,
                PatternId      = r.PatternId,
                SentenceKo     = p?.SentenceKo ?? "",
                SentenceEn     = p?.SentenceEn ?? "",
                AudioClipKey   = p?.AudioClipUrl ?? "",
                RecognizedText = string.IsNullOrEmpty(r.RecognizedText) ? "(인식 실패)" : r.RecognizedText,
                IsCorrect      = r.IsCorrect,
            });
        }
    }

    private async Task PlayMp3Async(WritingStep6_ResultRow row)
    {
        // Rows without a clip key return before any network call.
        if (string.IsNullOrWhiteSpace(row.AudioClipKey)) return;
        try
        {
            var url = await _cdn.GetSignedUrlAsync(row.AudioClipKey);
            // No URL, or no cached bytes after preloading, means a silent return without playback.
            if (string.IsNullOrEmpty(url)) return;
            await _audioCache.PreloadAsync(url);
            var bytes = _audioCache.GetCachedBytes(url);
            if (bytes is { Length: > 0 })
                await _audioPlayer.PlayAsync(bytes);
        }
        catch { /* 재생 실패는 조용히 */ }
    }
}

/// <summary>
/// Init-only row for one result; the mark and its colour derive from IsCorrect alone.
/// </summary>
public class WritingStep6_ResultRow
{
    public int    Index          { get; init; }
    public int    PatternId      { get; init; }
    public string SentenceKo     { get; init; } = "";
    public string SentenceEn     { get; init; } = "";
    public string AudioClipKey   { get; init; } = "";
    public string RecognizedText { get; init; } = "";
    public bool   IsCorrect      { get; init; }

    public string CorrectMark => IsCorrect ? "✓" : "✗";
    public string MarkColor   => IsCorrect ? "#7ED321" : "#E74C3C";
}
