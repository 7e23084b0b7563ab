/*
 * Turns chapter texts into a flat list of rows and plays each sentence's slice of chapter audio
 * through the passed-in playback delegates. When there is more than one chapter, a heading row
 * goes before each chapter's lines. Single-line play and play-all share one cancellation source:
 * each new play cancels the previous one and stops audio before it starts, so only one playback
 * runs at a time. Play-all walks the playable rows in order, highlights each one and waits between
 * them; pressing it again calls Stop. ShowCurrent lets an outside player move the highlight by
 * sentence index.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 원문을 다시 듣기 — 줄마다 원어민 발음을 따로 들을 수 있다. '전체 듣기'는 줄을
/// 차례로 읊고, 한 번 더 누르면 멈춘다. 음성이 없는 줄은 원문만 보인다.
/// </summary>
public sealed class PortfolioPracticeViewModel : BaseViewModel
{
    /// <summary>줄 사이 쉬는 시간 [ms] — 따라 말할 틈.</summary>
    private const int PlayAllGapMs = 600;

    /// <summary>
    /// Receives the chapter audio bytes, the row's Start and End, and the token; cancellation ends
    /// it, and PlayRowAsync logs any other exception.
    /// </summary>
    private readonly Func<byte[], double, double, CancellationToken, Task> _playSegment;
    private readonly Action _stopAudio;
    /// <summary>
    /// Token source of the playback running now; Restart replaces it and Stop cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _isPlayingAll;

    public ObservableCollection<PortfolioPracticeRow> Rows { get; } = [];

    public PortfolioPracticeViewModel(
        IReadOnlyList<PortfolioChapterText> texts,
        string title, string chapterText, string levelText,
        Brush coverFill, ImageSource? picture,
        Func<byte[], double, double, CancellationToken, Task> playSegment,
        Action stopAudio, Action exit)
    {
        Title = title;
        ChapterText = chapterText;
        LevelText = levelText;
        CoverFill = coverFill;
        Picture = picture;
        _playSegment = playSegment;
        _stopAudio = stopAudio;

        // 챕터가 여럿이면 제목 줄로 가른다 — 한 챕터면 머리를 두지 않는다.
        foreach (var c in texts)
        {
            // The count is checked against all chapters, so one chapter yields only line rows and
            // several chapters yield a heading before each.
            if (texts.Count > 1)
            {
                Rows.Add(PortfolioPracticeRow.Head(c.Title));
            }
            foreach (var f in c.Lines)
            {
                // Every line of a chapter gets the same audio array; only the line's Start and End
                // choose the part that is played.
                Rows.Add(PortfolioPracticeRow.Line(f, c.Audio));
            }
        }

        PlayLineCommand = new RelayCommand<PortfolioPracticeRow>(row =>
        {
            // The property pattern rejects both null and heading rows.
            if (row is { IsHead: false })
            {
                // Not awaited; PlayRowAsync catches its own exceptions, so nothing escapes
                // unobserved.
                _ = PlayOneAsync(row);
            }
        });
        // Enabled only while at least one row reports CanPlay.
        PlayAllCommand = new RelayCommand(() => { _ = TogglePlayAllAsync(); }, () => HasAudio);
        ExitCommand = new RelayCommand(() => { Stop(); exit(); });
    }

    public string Title { get; }
    public string ChapterText { get; }
    public string LevelText { get; }
    public Brush CoverFill { get; }
    public ImageSource? Picture { get; }

    /// <summary>문장 수 — 제목 줄을 뺀다.</summary>
    public int SentenceCount => Rows.Count(r => !r.IsHead);
    public bool HasAudio => Rows.Any(r => r.CanPlay);

    public bool IsPlayingAll
    {
        get => _isPlayingAll;
        private set
        {
            SetProperty(ref _isPlayingAll, value);
            // PlayAllText is derived from this flag, so the button label changes with it.
            OnPropertyChanged(nameof(PlayAllText));
        }
    }

    public string PlayAllText => IsPlayingAll ? "멈추기" : "전체 듣기";

    public RelayCommand<PortfolioPracticeRow> PlayLineCommand { get; }
    public RelayCommand PlayAllCommand { get; }
    public RelayCommand ExitCommand { get; }

    private async Task PlayOneAsync(PortfolioPracticeRow row)
    {
        // Cancels a running play-all loop. That loop's finally skips its reset because its token
        // is cancelled, so the flag is cleared on the next line.
        var ct = Restart();
        IsPlayingAll = false;
        MarkCurrent(row);
        await PlayRowAsync(row, ct);
    }

    private async Task TogglePlayAllAsync()
    {
        if (IsPlayingAll)
        {
            Stop();
            return;
        }
        var ct = Restart();
        IsPlayingAll = true;
        try
        {
            // Snapshot of the playable rows, so the loop is unaffected if Rows changes during an
            // await.
            foreach (var row in Rows.Where(r => r.CanPlay).ToList())
            {
                // Checked before each row so a cancel between rows stops without marking the next
                // one.
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                MarkCurrent(row);
                await PlayRowAsync(row, ct);
                // Delay with the token throws OperationCanceledException on cancel, which the
                // catch below swallows.
                await Task.Delay(PlayAllGapMs, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // A cancelled run leaves the flag alone, because whoever cancelled it has already set
            // the flag. Example: Stop, then a quick second play-all; the first loop's finally may
            // run after the new run sets true and must not undo it.
            if (!ct.IsCancellationRequested)
            {
                IsPlayingAll = false;
            }
        }
    }

    private async Task PlayRowAsync(PortfolioPracticeRow row, CancellationToken ct)
    {
        // Heading rows have no audio, start or end, and a line without all three is silently
        // skipped.
        if (row.Audio is not { } audio || row.Start is not { } s || row.End is not { } e)
        {
            return;
        }
        try
        {
            await _playSegment(audio, s, e, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Warn($"[포트폴리오] 연습 문장 재생 실패 — 재생기 (문장 {row.No})", ex);
        }
    }

    private CancellationToken Restart()
    {
        // The old token is cancelled before the audio stops, so the awaiting loop sees
        // cancellation rather than a normal finish.
        _cts?.Cancel();
        StopAudio();
        _cts = new CancellationTokenSource();
        return _cts.Token;
    }

    private void MarkCurrent(PortfolioPracticeRow row)
    {
        foreach (var r in Rows)
        {
            // A null row matches nothing and clears every highlight.
            r.IsCurrent = ReferenceEquals(r, row);
        }
    }

    private void StopAudio()
    {
        try
        {
            _stopAudio();
        }
        catch (Exception e)
        {
            AppLog.Warn("[포트폴리오] 재생 멈춤 실패 — 재생기", e);
        }
    }

    /// <summary>외부 재생기가 문장을 강조하도록 — 문장 순번(0 시작·제목 줄 제외).</summary>
    public void ShowCurrent(int sentenceIndex)
    {
        // Heading rows are skipped, so index 0 is the first sentence even after a chapter heading.
        // An out-of-range index gives null and clears the highlight.
        MarkCurrent(Rows.Where(r => !r.IsHead).ElementAtOrDefault(sentenceIndex));
    }

    public void Stop()
    {
        _cts?.Cancel();
        StopAudio();
        IsPlayingAll = false;
    }
}

/// <summary>
/// 원문 한 줄 — 영어 문장 + 줄별 발음 버튼. 챕터가 여럿이면 앞에 제목 줄(IsHead)이
/// 끼어든다.
/// </summary>
public sealed partial class PortfolioPracticeRow : BaseViewModel
{
    private bool _isCurrent;

    private PortfolioPracticeRow() { }

    /// <summary>
    /// A heading row has no audio, start or end, so PlayRowAsync never plays it.
    /// </summary>
    public static PortfolioPracticeRow Head(string text)
        => new() { IsHead = true, HeadText = text };

    public static PortfolioPracticeRow Line(PortfolioLine line, byte[]? audio)
        => new()
        {
            No = line.No,
            Eng = line.Eng,
            Start = line.Start,
            End = line.End,
            Audio = audio,
        };

    /// <summary>챕터 제목 줄 — 음성을 가지지 않는다.</summary>
    public bool IsHead { get; private init; }

    /// <summary>제목 줄의 글.</summary>
    public string HeadText { get; private init; } = "";

    public int No { get; private init; }

    public string NoText => $"{No}";

    public string Eng { get; private init; } = "";

    public double? Start { get; private init; }
    public double? End { get; private init; }
    public byte[]? Audio { get; private init; }

    /// <summary>지금 읽는 줄.</summary>
    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetProperty(ref _isCurrent, value);
    }
}
