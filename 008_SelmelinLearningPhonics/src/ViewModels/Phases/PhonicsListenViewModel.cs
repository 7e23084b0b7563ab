/*
 * Runs the listening step. SetStepAsync loads the step's words, and OnViewLoaded starts one
 * background pass over them. For each word the pass shows the word split around its highlighted
 * piece, asks the view to pulse that piece and plays the word's sound, then pauses before the next
 * word. The pulse and the sound run side by side, and the loop waits until both have finished. A
 * cancelled pause ends the loop without completing; otherwise Complete runs after the last word.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>듣기 — 단어를 하나씩 보여 주고, 소리를 내며 빨간 조각을 깜빡인다.</summary>
public class PhonicsListenViewModel : PhonicsStepViewModelBase
{
    private const int PauseBetweenWordsMs = 700;
    private readonly ContentDatabaseService _contentDb;
    private List<PhonicsData> _words = new();
    private bool _started;

    public PhonicsListenViewModel(ContentDatabaseService contentDb, IAudioCache audioCache,
        IAudioPlayer audioPlayer, LogService log) : base(audioCache, audioPlayer, log) => _contentDb = contentDb;

    /// <summary>뷰가 주는 깜빡임 — 지금 단어의 빨간 조각을 한 번 울린다.</summary>
    public Func<Task>? PulseRedRequested { get; set; }

    private List<PhonicsWordSegment> _segments = new();
    public List<PhonicsWordSegment> Segments { get => _segments; set => SetProperty(ref _segments, value); }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        SetProgress(step, stepNo, totalSteps, "소리를 잘 듣고 따라하세요.");
        _words = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);
    }

    public void OnViewLoaded()
    {
        if (_started) return;
        _started = true;
        // The loop is started without awaiting it. SetStepAsync must have finished first;
        // otherwise _words is still empty, the loop runs zero times and the step completes at
        // once.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        for (var i = 0; i < _words.Count; i++)
        {
            CounterText = $"{i + 1} / {_words.Count}";
            Segments = SegmentsOf(_words[i].Word, _words[i].WordRed);
            // When the view has supplied no pulse callback, a finished task stands in, so only the
            // sound is awaited.
            var pulse = PulseRedRequested?.Invoke() ?? Task.CompletedTask;
            await Task.WhenAll(pulse, PlayAsync(PhonicsMediaPaths.WordSound(_words[i].Word)));
            if (!await PauseAsync(PauseBetweenWordsMs)) return;
        }
        Complete();
    }

    /// <summary>단어를 빨간 조각(red)의 앞·조각·뒤로 나눈다. 조각이 없으면 한 덩어리.</summary>
    public static List<PhonicsWordSegment> SegmentsOf(string word, string? red)
    {
        // The trimmed piece is searched for case-insensitively. For word "cake" and red " a ", "a"
        // is found at 1. A blank red, or a piece that is not in the word, gives -1 and a single
        // segment with no Tone set.
        var at = string.IsNullOrWhiteSpace(red) ? -1 : word.IndexOf(red.Trim(), StringComparison.OrdinalIgnoreCase);
        if (at < 0) return new() { new PhonicsWordSegment { Text = word } };
        var len = red!.Trim().Length;
        var list = new List<PhonicsWordSegment>();
        // Text before and after the piece is added only when it is non-empty. A piece at the start
        // or end of the word therefore gives two segments, and a piece equal to the whole word
        // gives one; "cake" with "a" gives "c", "a", "ke".
        if (at > 0) list.Add(new PhonicsWordSegment { Text = word[..at] });
        list.Add(new PhonicsWordSegment { Text = word.Substring(at, len), Tone = PhonicsWordSegment.ToneOf(red, at) });
        if (at + len < word.Length) list.Add(new PhonicsWordSegment { Text = word[(at + len)..] });
        return list;
    }
}
