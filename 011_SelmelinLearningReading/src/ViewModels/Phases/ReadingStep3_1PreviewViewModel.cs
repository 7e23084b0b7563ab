/*
 * Shows sentences in QueNo order with their translations hidden. RevealCommand uncovers one item
 * at a time and then rechecks whether every item is uncovered, which sets CanGoNext. NextCommand
 * hands control back through OnNextRequested.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

public class ReadingStep3_1PreviewViewModel : BaseViewModel
{
    private bool _canGoNext;

    public ObservableCollection<PreviewItem> Items { get; } = new();

    public bool CanGoNext
    {
        get => _canGoNext;
        private set => SetProperty(ref _canGoNext, value);
    }

    public RelayCommand<PreviewItem> RevealCommand { get; }
    public RelayCommand NextCommand { get; }

    public System.Action? OnNextRequested { get; set; }

    public ReadingStep3_1PreviewViewModel(System.Collections.Generic.IEnumerable<ReadingSentence> sentences)
    {
        foreach (var s in sentences.OrderBy(x => x.QueNo))
            Items.Add(new PreviewItem { SentenceId = s.SentenceId, EngText = s.EngText, KorText = s.KorText });

        RevealCommand = new RelayCommand<PreviewItem>(item =>
        {
            // A null item or one that is already revealed is ignored, so the recheck only runs on
            // a real change.
            if (item == null || item.IsRevealed) return;
            item.IsRevealed = true;
            UpdateCanGoNext();
        });

        NextCommand = new RelayCommand(() => OnNextRequested?.Invoke(), () => true);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    private void UpdateCanGoNext()
    {
        // All returns true for an empty list, so the Count check keeps CanGoNext false when there
        // are no sentences.
        CanGoNext = Items.Count > 0 && Items.All(i => i.IsRevealed);
    }
}

/// <summary>
/// One previewed sentence. Only IsRevealed can change after construction, and it raises change
/// notifications.
/// </summary>
public class PreviewItem : BaseViewModel
{
    private bool _isRevealed;

    public int SentenceId { get; init; }
    public string EngText { get; init; } = "";
    public string KorText { get; init; } = "";

    public bool IsRevealed
    {
        get => _isRevealed;
        set => SetProperty(ref _isRevealed, value);
    }
}
