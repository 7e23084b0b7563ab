/*
 * Tracks a sentence-by-sentence reading pass over one unit. The constructor serializes the
 * sentences to JSON, which is exposed next to PdfUrl and AudioUrl. Callers report each sentence
 * click and the save action back to this class. Clicks are counted by distinct sentence id, and
 * NotifySaveTriggered invokes OnNextRequested only once the count reaches the number of sentences.
 */
using Selmelin.WPF.Common.Models.Content.Reading;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

public class ReadingStep2_1ReadViewModel : BaseViewModel
{
    private readonly ReadingUnit _unit;
    private readonly List<ReadingSentence> _sentences;
    /// <summary>
    /// A set, so a repeated click on the same sentence does not count twice; for example, ids 5, 5,
    /// 7 give a count of 2.
    /// </summary>
    private readonly HashSet<int> _clickedSentenceIds = [];
    private int _clickedCount;

    public string PdfUrl    => _unit.PdfUrl ?? "";
    public string AudioUrl  => _unit.AudioUrl ?? "";
    public string SentencesJson { get; }
    public int TotalSentences   => _sentences.Count;

    public int ClickedCount
    {
        get => _clickedCount;
        private set
        {
            SetProperty(ref _clickedCount, value);
            OnPropertyChanged(nameof(ProgressDisplay));
            OnPropertyChanged(nameof(IsAllSentencesClicked));
            OnPropertyChanged(nameof(CanSave));
        }
    }

    public string ProgressDisplay => $"{_clickedCount} / {TotalSentences}";
    public bool IsAllSentencesClicked => _clickedCount >= TotalSentences;
    /// <summary>
    /// With no sentences, 0 &gt;= 0 would count as all clicked, so the extra check keeps saving
    /// blocked.
    /// </summary>
    public bool CanSave => IsAllSentencesClicked && TotalSentences > 0;

    public System.Action? OnNextRequested { get; set; }

    public ReadingStep2_1ReadViewModel(ReadingUnit unit, List<ReadingSentence> sentences)
    {
        _unit      = unit;
        _sentences = sentences;

        SentencesJson = BuildSentencesJson(sentences);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public void NotifySentenceClicked(int sentenceId)
    {
        if (_clickedSentenceIds.Add(sentenceId))
            ClickedCount = _clickedSentenceIds.Count;
    }

    public void NotifySaveTriggered()
    {
        if (!CanSave) return;
        OnNextRequested?.Invoke();
    }

    private static string BuildSentencesJson(List<ReadingSentence> sentences)
    {
        // Each entry carries id, engText, startTime and endTime, and a missing audio time is
        // written as 0.
        var items = sentences.Select(s => new
        {
            id         = s.SentenceId,
            engText    = NormalizeForJson(s.EngText),
            startTime  = s.AudioStart ?? 0,
            endTime    = s.AudioEnd   ?? 0
        });
        return JsonSerializer.Serialize(items);
    }

    /// <summary>
    /// "\r\n" is replaced first, so a Windows line break becomes one space rather than two.
    /// </summary>
    private static string NormalizeForJson(string s) =>
        s.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
}
