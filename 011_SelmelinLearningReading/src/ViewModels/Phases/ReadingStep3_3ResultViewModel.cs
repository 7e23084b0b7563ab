/*
 * Summarizes the finished writing step. The constructor gathers every chunk of the given sentences
 * once and computes the average score and the counts of chunks scoring exactly 100, 50 and 0.
 * These totals are computed once and do not update if chunk scores change later. CompleteCommand
 * invokes OnNextRequested.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

public class ReadingStep3_3ResultViewModel : BaseViewModel
{
    public ObservableCollection<SentenceWriteItem> Sentences { get; }

    public double AverageScore { get; }
    public int FullScoreCount { get; }
    public int HalfScoreCount { get; }
    public int ZeroScoreCount { get; }
    public int TotalChunkCount { get; }

    public RelayCommand CompleteCommand { get; }
    public System.Action? OnNextRequested { get; set; }

    public ReadingStep3_3ResultViewModel(System.Collections.Generic.IEnumerable<SentenceWriteItem> sentences)
    {
        Sentences = new ObservableCollection<SentenceWriteItem>(sentences);

        var allChunks = Sentences.SelectMany(s => s.Chunks).ToList();
        TotalChunkCount = allChunks.Count;

        // Average throws on an empty sequence, so with no chunks all values are set to 0 instead.
        if (TotalChunkCount > 0)
        {
            AverageScore    = allChunks.Average(c => c.Score);
            // Scores of 100, 50, 0 and 75 give an average of 56.25, one chunk in each bucket and a
            // total of 4; a 75 counts only toward the total.
            FullScoreCount  = allChunks.Count(c => c.Score == 100);
            HalfScoreCount  = allChunks.Count(c => c.Score == 50);
            ZeroScoreCount  = allChunks.Count(c => c.Score == 0);
        }
        else
        {
            AverageScore   = 0;
            FullScoreCount = 0;
            HalfScoreCount = 0;
            ZeroScoreCount = 0;
        }

        CompleteCommand = new RelayCommand(() => OnNextRequested?.Invoke(), () => true);
    }

    public Task InitializeAsync() => Task.CompletedTask;
}
