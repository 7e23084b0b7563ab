/*
 * Runs chunked translation writing. Each sentence is split into English chunks with matching
 * answer chunks, the student fills one input per chunk, and Enter moves from chunk to chunk. Enter
 * on a sentence's last chunk sends all of its inputs to the IReadingTranslateScorer, stores each
 * returned score and grade step on its chunk, and averages them on the sentence. After a
 * one-second pause, focus moves to the next sentence, or CanComplete is set after the last one.
 * Focus changes are requested through ChunkInput.FocusRequested, and _isProcessing blocks further
 * Enter presses while a scoring call is awaited.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Learning.Kit.Audio.Scoring;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

public class ReadingStep3_2WriteViewModel : BaseViewModel
{
    private readonly IReadingTranslateScorer _scorer;
    /// <summary>
    /// Set for the whole scoring step, including the awaited call and the delay, so Enter presses
    /// that arrive in that time are ignored.
    /// </summary>
    private bool _isProcessing;
    private bool _canComplete;

    public ObservableCollection<SentenceWriteItem> Sentences { get; } = new();

    public bool CanComplete
    {
        get => _canComplete;
        private set => SetProperty(ref _canComplete, value);
    }

    public RelayCommand CompleteCommand { get; }
    public System.Action? OnNextRequested { get; set; }

    public ReadingStep3_2WriteViewModel(System.Collections.Generic.List<ReadingSentence> sentences, IReadingTranslateScorer scorer)
    {
        _scorer = scorer;
        foreach (var s in sentences.OrderBy(x => x.QueNo))
            Sentences.Add(new SentenceWriteItem(s));

        CompleteCommand = new RelayCommand(() => OnNextRequested?.Invoke(), () => true);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task OnChunkEnterPressedAsync(ChunkInput chunk)
    {
        if (_isProcessing) return;
        // A blank chunk is flagged and focus stays on it.
        if (string.IsNullOrWhiteSpace(chunk.StudentInput))
        {
            chunk.IsEmpty = true;
            return;
        }
        chunk.IsEmpty = false;

        // The owning sentence is found by membership, and a chunk that belongs to no sentence is
        // ignored.
        var sentence = Sentences.FirstOrDefault(s => s.Chunks.Contains(chunk));
        if (sentence == null) return;

        // ChunkIdx counts from 1. With 3 chunks, Enter on chunk 2 gives 3 <= 3 and moves focus to
        // chunk 3, while Enter on chunk 3 gives 4 > 3 and falls through to scoring.
        var nextIdx = chunk.ChunkIdx + 1;
        if (nextIdx <= sentence.Chunks.Count)
        {
            var next = sentence.Chunks.First(c => c.ChunkIdx == nextIdx);
            next.RequestFocus();
            return;
        }

        _isProcessing = true;
        try
        {
            // Earlier chunks may still be blank; the first blank one is flagged and focused, and
            // nothing is scored.
            var hasEmpty = sentence.Chunks.FirstOrDefault(c => string.IsNullOrWhiteSpace(c.StudentInput));
            if (hasEmpty != null)
            {
                hasEmpty.IsEmpty = true;
                hasEmpty.RequestFocus();
                return;
            }

            var engChunks = sentence.Chunks.Select(c => c.EngChunk).ToList();
            var ansChunks = sentence.AnsChunks.ToList();
            var stuChunks = sentence.Chunks.Select(c => c.StudentInput).ToList();

            // Chunk texts, answer chunks and student inputs are passed as parallel lists in chunk
            // order.
            var scores = await _scorer.ScoreSentenceAsync(sentence.SentenceId, engChunks, ansChunks, stuChunks);

            // Scores are applied by position, and the shorter of the two lists bounds the loop; a
            // chunk with no matching score keeps its previous values.
            for (var i = 0; i < scores.Count && i < sentence.Chunks.Count; i++)
            {
                var c = sentence.Chunks[i];
                c.Score      = scores[i].Score;
                c.GradeStep  = scores[i].GradeStep;
                c.IsScored   = true;
            }

            sentence.RecalculateAverage();
            sentence.IsScored = true;

            // Focus moves only after this one-second wait, and _isProcessing stays set during it.
            await Task.Delay(1000);

            var idx = Sentences.IndexOf(sentence);
            if (idx < Sentences.Count - 1)
            {
                var nextSentence = Sentences[idx + 1];
                if (nextSentence.Chunks.Count > 0)
                    nextSentence.Chunks[0].RequestFocus();
            }
            else
            {
                CanComplete = true;
            }
        }
        finally
        {
            // Runs on the blank-chunk return and also if the scorer throws, so later Enter presses
            // are not blocked for good.
            _isProcessing = false;
        }
    }
}

/// <summary>
/// One sentence in the writing step, holding its chunk inputs, its answer chunks and the average of
/// its chunk scores.
/// </summary>
public class SentenceWriteItem : BaseViewModel
{
    private bool _isScored;
    private double _averageScore;

    public int SentenceId { get; }
    public string EngText { get; }
    public string KorText { get; }
    public ObservableCollection<ChunkInput> Chunks { get; } = new();
    public string[] AnsChunks { get; }
    /// <summary>
    /// Rebuilt on each enumeration and paired by position. With 3 chunks and 2 answer chunks, the
    /// third row gets an empty AnsChunk.
    /// </summary>
    public System.Collections.Generic.IEnumerable<ChunkResultRow> ChunkResults
        => System.Linq.Enumerable.Select(Chunks, (c, i) => new ChunkResultRow
        {
            ChunkIdx     = c.ChunkIdx,
            EngChunk     = c.EngChunk,
            StudentInput = c.StudentInput,
            AnsChunk     = i < AnsChunks.Length ? AnsChunks[i] : "",
            Score        = c.Score,
            GradeStep    = c.GradeStep
        });

    public bool IsScored
    {
        get => _isScored;
        set => SetProperty(ref _isScored, value);
    }

    public double AverageScore
    {
        get => _averageScore;
        private set => SetProperty(ref _averageScore, value);
    }

    public SentenceWriteItem(ReadingSentence src)
    {
        SentenceId  = src.SentenceId;
        EngText     = src.EngText;
        KorText     = src.KorText;
        var engChunks = src.GetEngChunks();
        var korChunks = src.GetKorChunks();
        // Answer chunks are matched to Chunks by array position, not by ChunkIdx.
        AnsChunks = korChunks;

        for (var i = 0; i < engChunks.Length; i++)
            Chunks.Add(new ChunkInput { ChunkIdx = i + 1, EngChunk = engChunks[i] });
    }

    public void RecalculateAverage()
    {
        if (Chunks.Count == 0) { AverageScore = 0; return; }
        // Scores of 100, 50 and 0 average to 50; an empty sentence is set to 0 because Average
        // throws on an empty sequence.
        AverageScore = Chunks.Average(c => c.Score);
    }
}

public class ChunkInput : BaseViewModel
{
    private string _studentInput = "";
    private bool _isEmpty;
    private bool _isScored;
    private int _score;
    private string _gradeStep = "";

    public int ChunkIdx { get; init; }
    public string EngChunk { get; init; } = "";

    public string StudentInput
    {
        get => _studentInput;
        set
        {
            SetProperty(ref _studentInput, value);
            // Typing into a chunk that was flagged empty clears the flag.
            if (IsEmpty) IsEmpty = false;
        }
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        set => SetProperty(ref _isEmpty, value);
    }

    public bool IsScored
    {
        get => _isScored;
        set => SetProperty(ref _isScored, value);
    }

    public int Score
    {
        get => _score;
        set => SetProperty(ref _score, value);
    }

    public string GradeStep
    {
        get => _gradeStep;
        set => SetProperty(ref _gradeStep, value);
    }

    public event System.EventHandler? FocusRequested;

    /// <summary>
    /// Handlers receive the chunk as sender, so they can tell which input should take focus.
    /// </summary>
    public void RequestFocus() => FocusRequested?.Invoke(this, System.EventArgs.Empty);
}

/// <summary>
/// A read-only snapshot row pairing one chunk's input with its answer chunk and score.
/// </summary>
public class ChunkResultRow
{
    public int    ChunkIdx     { get; init; }
    public string EngChunk     { get; init; } = "";
    public string StudentInput { get; init; } = "";
    public string AnsChunk     { get; init; } = "";
    public int    Score        { get; init; }
    public string GradeStep    { get; init; } = "";
}
