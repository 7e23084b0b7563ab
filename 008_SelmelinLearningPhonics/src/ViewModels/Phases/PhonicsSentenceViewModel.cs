/*
 * Runs the sentence-building step. SetStepAsync keeps the step's non-blank sentences, and
 * OnViewLoaded shows the first. Show empties Arranged and fills Tokens with the sentence's words
 * in random order. Each pick appends a word to Arranged. Once Arranged holds as many words as the
 * sentence, the attempt is judged: a wrong order clears Arranged; a right one plays the sentence
 * sound, pauses, and then shows the next sentence or completes.
 */
using System.Collections.ObjectModel;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>문장 만들기 — 섞인 낱말을 차례로 눌러 문장을 맞춘다. 틀리면 다시 놓는다.</summary>
public class PhonicsSentenceViewModel : PhonicsStepViewModelBase
{
    private const int PauseAfterSentenceMs = 600;
    private readonly ContentDatabaseService _contentDb;
    private List<PhonicsData> _sentences = new();
    /// <summary>
    /// The index is -1 until the first sentence is shown, and PickAsync ignores picks while it is
    /// negative.
    /// </summary>
    private int _index = -1;
    private bool _started;
    /// <summary>
    /// This is set while a full attempt is being judged, so taps during the sound or pause are
    /// dropped.
    /// </summary>
    private bool _judging;

    public PhonicsSentenceViewModel(ContentDatabaseService contentDb, IAudioCache audioCache,
        IAudioPlayer audioPlayer, LogService log) : base(audioCache, audioPlayer, log)
    {
        _contentDb = contentDb;
        // PickAsync is started without awaiting it, so a second tap can arrive while the first is
        // still playing its sound.
        PickCommand = new RelayCommand<string>(w => _ = PickAsync(w));
        // Reset empties only the chosen words. Tokens is never changed by picks, so every word
        // stays available to pick again.
        ResetCommand = new RelayCommand(() => Arranged.Clear());
    }

    public RelayCommand<string> PickCommand { get; }
    public RelayCommand ResetCommand { get; }
    public ObservableCollection<string> Tokens { get; } = new();
    public ObservableCollection<string> Arranged { get; } = new();

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        SetProgress(step, stepNo, totalSteps, "낱말을 순서대로 눌러 문장을 만드세요.");
        _sentences = (await _contentDb.GetPhonicsDataByStepAsync(step.StepId))
            .Where(s => !string.IsNullOrWhiteSpace(s.Word)).ToList();
    }

    public void OnViewLoaded()
    {
        if (_started) return;
        _started = true;
        if (_sentences.Count == 0) { Complete(); return; }
        Show(0);
    }

    private void Show(int index)
    {
        _index = index;
        CounterText = $"{index + 1} / {_sentences.Count}";
        Arranged.Clear();
        Tokens.Clear();
        // A fresh random key per word shuffles the order. A word that appears twice in the
        // sentence appears twice in Tokens.
        foreach (var t in Words(_sentences[index].Word).OrderBy(_ => Random.Shared.Next())) Tokens.Add(t);
    }

    private async Task PickAsync(string? word)
    {
        if (word is null || _judging || _index < 0) return;
        Arranged.Add(word);
        var target = Words(_sentences[_index].Word);
        if (Arranged.Count < target.Count) return;
        _judging = true;
        try
        {
            // The finally block resets _judging on this early return too.
            if (!Arranged.SequenceEqual(target)) { Arranged.Clear(); return; }
            await PlayAsync(PhonicsMediaPaths.SentenceWordSound(_sentences[_index].Word));
            if (!await PauseAsync(PauseAfterSentenceMs)) return;
            if (_index + 1 < _sentences.Count) Show(_index + 1);
            else Complete();
        }
        finally { _judging = false; }
    }

    private static List<string> Words(string sentence) =>
        sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
