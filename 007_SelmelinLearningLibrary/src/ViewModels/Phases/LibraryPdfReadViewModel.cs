/*
 * Tracks a reader's progress through one unit's sentences shown on a PDF page. Sentence clicks
 * arrive by id through SentenceCommand or NotifySentenceClicked, and each distinct id is counted
 * once. The next step is allowed only after that count reaches the sentence total. The sentences
 * are also exposed as a JSON string carrying their audio timings, and leaving is handed back to
 * the owner through OnNextRequested and the exit action.
 */
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Text.Json;

namespace Selmelin.Learning.Library.ViewModels.Phases
{
    public class LibraryPdfReadViewModel : BaseViewModel
    {
        private readonly ReadingUnit _unit;
        private readonly List<ReadingSentence> _sentences;
        private readonly string? _pdfUrl;
        private readonly string? _audioUrl;

        /// <summary>
        /// A signed URL passed to the constructor wins, then the unit's own URL, then an empty
        /// string; blank signed URLs were already turned into null, so they fall through.
        /// </summary>
        public string PdfUrl => _pdfUrl ?? _unit.PdfUrl ?? "";
        public string AudioUrl => _audioUrl ?? _unit.AudioUrl ?? "";
        public string SentencesJson { get; }
        public IReadOnlyList<ReadingSentence> Sentences => _sentences;
        public int TotalSentences => _sentences.Count;
        private int _clickedCount;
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
        /// <summary>
        /// With zero sentences this is already true, which is why CanSave also requires
        /// TotalSentences &gt; 0.
        /// </summary>
        public bool IsAllSentencesClicked => _clickedCount >= TotalSentences;
        public bool CanSave => IsAllSentencesClicked && TotalSentences > 0;
        public System.Action? OnNextRequested { get; set; }
        private readonly System.Collections.Generic.HashSet<int> _clickedSentenceIds = new();


        public LibraryPdfReadViewModel(
            ReadingUnit unit,
            List<ReadingSentence> sentences,
            string? signedPdfUrl = null,
            string? signedAudioUrl = null,
            System.Action? exit = null)
        {
            _unit = unit;
            _sentences = sentences;
            _pdfUrl = string.IsNullOrWhiteSpace(signedPdfUrl) ? null : signedPdfUrl;
            _audioUrl = string.IsNullOrWhiteSpace(signedAudioUrl) ? null : signedAudioUrl;
            SentencesJson = BuildSentencesJson(sentences);
            ExitCommand = new RelayCommand(() => exit?.Invoke());
            SentenceCommand = new RelayCommand<int>(NotifySentenceClicked);
            NextCommand = new RelayCommand(NotifySaveTriggered);
        }

        public ICommand ExitCommand { get; }
        public ICommand SentenceCommand { get; }
        public ICommand NextCommand { get; }

        public Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        public void NotifySentenceClicked(int sentenceId)
        {
            // Add returns false for an id already seen, so repeat clicks never raise the count;
            // clicks on ids 7, 7, 9 give ClickedCount 2.
            if (_clickedSentenceIds.Add(sentenceId))
            {
                ClickedCount = _clickedSentenceIds.Count;
            }
        }

        public void NotifySaveTriggered()
        {
            // Does nothing until every sentence is clicked, and nothing if no OnNextRequested
            // handler is set.
            if (!CanSave) return;
            OnNextRequested?.Invoke();
        }

        private static string BuildSentencesJson(List<ReadingSentence> sentences)
        {
            // Missing audio timings are written as 0, so such a sentence serializes with start 0
            // and end 0.
            return System.Text.Json.JsonSerializer.Serialize(
                sentences.Select(s => new
                {
                    id = s.SentenceId,
                    text = NormalizeForJson(s.EngText),
                    start = s.AudioStart ?? 0,
                    end = s.AudioEnd ?? 0
                })
            );
        }

        /// <summary>
        /// "\r\n" is replaced first so a Windows line break becomes one space, not two.
        /// </summary>
        private static string NormalizeForJson(string s)
            => s.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
    }
}
