/*
 * Runs the review phase, in which the student splits each sentence into chunks, tags every chunk
 * with a component code and types a slash-separated Korean translation. Loading a sentence
 * flattens its English chunks into one single-cell group per word and fetches the accepted Korean
 * answers. OnComponentClick merges the selected cells into one locked, labeled group and records a
 * StudentChunk. OnConfirmAsync checks that every word is locked and the input is not blank. It
 * then scores the structure with JudgeSentence and the translation with ScoringService, averages
 * the two ratios, stores the result, and after a pause loads the next sentence or calls
 * OnNextRequested.
 */
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.ObjectModel;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Syntax.Phases
{
    public class SyntaxReviewViewModel : BaseViewModel
    {
        private readonly SyntaxSessionService _syntaxSession;
        private readonly ScoringService _scoringService;
        private readonly List<SyntaxReviewSentence> _sentences;
        private readonly int _courseId;
        /// <summary>
        /// One entry per confirmed sentence, in sentence order; exposed read-only through Results.
        /// </summary>
        private readonly List<SyntaxSessionService.SyntaxSentenceResult> _results = new();
        private int _currentSentenceIdx;

        private string[] _currentSentenceWords = Array.Empty<string>();
        /// <summary>
        /// Chunks the student has tagged for the current sentence, in tagging order; cleared on
        /// each sentence load and handed to JudgeSentence on confirm.
        /// </summary>
        private readonly List<SyntaxSessionService.StudentChunk> _currentStudentChunks = new();
        /// <summary>
        /// Number of chunks in the answer key; it caps how many Korean chunk scores count and is
        /// the denominator of the translation ratio.
        /// </summary>
        private int _expectedChunkCount;
        private List<SyntaxKorAnswer> _currentKorAnswers = new();
        /// <summary>
        /// Set when scoring starts and cleared only after the next sentence has loaded, so clicks
        /// during the feedback delay are ignored; after the last sentence it stays set.
        /// </summary>
        private bool _isAdvancing;

        /// <summary>
        /// Invoked once the last sentence has been confirmed and its feedback delay has passed.
        /// </summary>
        public Action? OnNextRequested { get; set; }

        public ObservableCollection<SyntaxChunkGroup> ChunkGroups { get; } = new();
        public ObservableCollection<SyntaxComponentButton> ComponentButtons { get; } = new();

        public IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult> Results => _results;

        private string _sentenceProgress = "";
        public string SentenceProgress
        {
            get => _sentenceProgress;
            private set => SetProperty(ref _sentenceProgress, value);
        }

        private string _statusText = "";
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        private string _koreanInput = "";
        public string KoreanInput
        {
            get => _koreanInput;
            set => SetProperty(ref _koreanInput, value);
        }

        public RelayCommand<SyntaxWordCell> WordClickCommand { get; }
        public RelayCommand<SyntaxComponentButton> ComponentClickCommand { get; }
        public RelayCommand ConfirmCommand { get; }

        public SyntaxReviewViewModel(
            List<SyntaxReviewSentence> sentences,
            int courseId,
            List<(string Code, string Label)> palette,
            SyntaxSessionService syntaxSession,
            ScoringService scoringService)
        {
            _sentences = sentences;
            _courseId = courseId;
            _syntaxSession = syntaxSession;
            _scoringService = scoringService;

            foreach ((string code, string label) in palette)
                ComponentButtons.Add(new SyntaxComponentButton { Code = code, Label = label });

            WordClickCommand = new RelayCommand<SyntaxWordCell>(OnWordClick);
            ComponentClickCommand = new RelayCommand<SyntaxComponentButton>(OnComponentClick);
            ConfirmCommand = new RelayCommand(async () => await OnConfirmAsync());
        }

        /// <summary>
        /// Must be awaited before any interaction; with an empty sentence list, the lookup of the
        /// first sentence throws.
        /// </summary>
        public async Task InitializeAsync()
        {
            _currentSentenceIdx = 0;
            await LoadCurrentSentenceAsync();
        }

        /// <summary>
        /// English chunk boundaries are discarded when the words are flattened, so the student must
        /// find the chunks; e.g. chunks "The boy" and "runs" become three single-cell groups with
        /// WordIndex 0, 1 and 2.
        /// </summary>
        private async Task LoadCurrentSentenceAsync()
        {
            SyntaxReviewSentence sentence = _sentences[_currentSentenceIdx];

            SentenceProgress = $"{_currentSentenceIdx + 1} / {_sentences.Count}";
            StatusText = "구문을 분석하고 한글 해석을 \"/\" 로 구분해 입력한 뒤 확인을 누르세요.";
            KoreanInput = "";

            string[] engChunks = sentence.GetEngChunks();
            var wordList = new List<string>();
            foreach (string chunk in engChunks)
            {
                // RemoveEmptyEntries drops repeated spaces, so word indices stay contiguous.
                string[] words = chunk.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                wordList.AddRange(words);
            }
            _currentSentenceWords = [.. wordList];
            // The expected count comes from the syntax chunks, not the English chunks.
            _expectedChunkCount = sentence.GetSyntaxChunks().Length;

            ChunkGroups.Clear();
            for (int i = 0; i < _currentSentenceWords.Length; i++)
            {
                var cell = new SyntaxWordCell { WordIndex = i, Text = _currentSentenceWords[i] };
                var group = new SyntaxChunkGroup();
                group.Cells.Add(cell);
                ChunkGroups.Add(group);
            }

            // Tags from the previous sentence are dropped before the Korean answers for this
            // sentence id are fetched.
            _currentStudentChunks.Clear();
            _currentKorAnswers = await _syntaxSession.LoadReviewKoreanAnswersAsync(sentence.SentenceId);
        }

        /// <summary>
        /// Cells are returned in on-screen group order, which need not be WordIndex order once
        /// groups have been merged.
        /// </summary>
        private IEnumerable<SyntaxWordCell> AllCells => ChunkGroups.SelectMany(g => g.Cells);

        /// <summary>
        /// Only unlocked cells toggle, and clicks during the feedback delay are ignored.
        /// </summary>
        private void OnWordClick(SyntaxWordCell? cell)
        {
            if (cell is null) return;
            if (cell.IsLocked) return;
            if (_isAdvancing) return;
            cell.IsSelected = !cell.IsSelected;
        }

        private void OnComponentClick(SyntaxComponentButton? btn)
        {
            if (btn is null) return;
            if (_isAdvancing) return;

            // The selection may be non-contiguous; ordering by WordIndex keeps the recorded
            // indices ascending.
            List<SyntaxWordCell> selected = AllCells
                .Where(c => c.IsSelected && !c.IsLocked)
                .OrderBy(c => c.WordIndex)
                .ToList();

            if (selected.Count == 0)
            {
                StatusText = "단어를 먼저 선택하세요.";
                return;
            }

            var wordIndices = selected.Select(c => c.WordIndex).ToList();

            _currentStudentChunks.Add(new SyntaxSessionService.StudentChunk
            {
                WordIndices = wordIndices,
                ComponentCode = btn.Code
            });

            // Locking takes these cells out of later selections and counts them toward
            // AllWordsLocked.
            foreach (SyntaxWordCell cell in selected)
            {
                cell.IsSelected = true;
                cell.IsLocked = true;
                cell.FixedLabel = btn.Code;
            }

            // Every group that holds a selected cell is removed, and one merged group goes where
            // the first of them was; e.g. groups [The][boy][runs] with The and runs selected
            // become [The runs][boy].
            int insertIdx = -1;
            var groupsToRemove = new List<int>();
            var selectedSet = new HashSet<SyntaxWordCell>(selected);
            for (int g = 0; g < ChunkGroups.Count; g++)
            {
                if (ChunkGroups[g].Cells.Any(c => selectedSet.Contains(c)))
                {
                    if (insertIdx == -1) insertIdx = g;
                    groupsToRemove.Add(g);
                }
            }
            // Removing from the highest index down keeps the stored indices valid, and insertIdx
            // is the lowest removed index, so it is still in range afterwards.
            for (int r = groupsToRemove.Count - 1; r >= 0; r--)
                ChunkGroups.RemoveAt(groupsToRemove[r]);

            var newGroup = new SyntaxChunkGroup { IsLocked = true, Label = btn.Code };
            foreach (SyntaxWordCell cell in selected)
                newGroup.Cells.Add(cell);
            ChunkGroups.Insert(insertIdx, newGroup);

            StatusText = AllWordsLocked()
                ? "구문 분석 완료. 한글 해석 입력 후 확인을 누르세요."
                : $"청크 {_currentStudentChunks.Count} 입력";
        }

        /// <summary>
        /// Validation failures only update StatusText and leave _isAdvancing clear, so the student
        /// can correct the input and confirm again.
        /// </summary>
        private async Task OnConfirmAsync()
        {
            if (_isAdvancing) return;

            if (!AllWordsLocked())
            {
                StatusText = "구문 분석을 먼저 완료하세요.";
                return;
            }

            if (string.IsNullOrWhiteSpace(KoreanInput))
            {
                StatusText = "한글 해석을 입력하세요.";
                return;
            }

            _isAdvancing = true;

            SyntaxReviewSentence sentence = _sentences[_currentSentenceIdx];
            // JudgeSentence takes a SyntaxSentence, so the review record's fields are copied into
            // one.
            var sentenceModel = new SyntaxSentence
            {
                SentenceId = sentence.SentenceId,
                UnitId = sentence.UnitId,
                TagCode = sentence.TagCode,
                EngText = sentence.EngText,
                EngChunk = sentence.EngChunk,
                KorText = sentence.KorText,
                KorChunk = sentence.KorChunk,
                SyntaxChunk = sentence.SyntaxChunk,
                IsActive = sentence.IsActive,
                CreatedDt = sentence.CreatedDt
            };

            SyntaxSessionService.SyntaxSentenceResult result = _syntaxSession.JudgeSentence(sentenceModel, _currentStudentChunks);

            // Each slash-separated piece is trimmed and empty pieces are kept; e.g. "a / b /"
            // gives "a", "b" and "".
            string[] korInputChunks = KoreanInput.Split('/').Select(s => s.Trim()).ToArray();
            List<SyntaxSessionService.SyntaxKorChunkResult> korResults = await _scoringService.JudgeSentenceAsync(
                courseId: _courseId,
                unitId: sentence.UnitId,
                sentenceId: sentence.SentenceId,
                mode: "REVIEW",
                maxChunkCount: _expectedChunkCount,
                engChunks: sentence.GetEngChunks(),
                korAnswers: _currentKorAnswers,
                korInputChunks: korInputChunks);

            // Each Korean chunk score is out of 100; e.g. an expected count of 3 with scores 100,
            // 50 and 0 gives 150 / 300 = 0.5. Results past the expected count are ignored, and a
            // count of zero yields 0 instead of 0/0.
            double korScoreRatio = _expectedChunkCount > 0
                ? korResults.Take(_expectedChunkCount).Sum(r => r.Score) / (_expectedChunkCount * 100.0)
                : 0.0;

            result.KorChunkResults = korResults;
            result.KorScoreRatio = korScoreRatio;
            // Structure and translation weigh equally; e.g. a structure ratio of 0.8 and a
            // translation ratio of 0.5 combine to 0.65.
            result.CombinedScoreRatio = result.ScoreRatio * 0.5 + korScoreRatio * 0.5;
            _results.Add(result);

            StatusText = result.CombinedScoreRatio >= 1.0
                ? "정답! (구문 100%, 해석 100%)"
                : $"점수 {result.CombinedScoreRatio:P0} (구문 {result.ScoreRatio:P0}, 해석 {korScoreRatio:P0})";

            // Keeps the score feedback on screen for 1.5 seconds before the board changes.
            await Task.Delay(1500);

            _currentSentenceIdx++;
            if (_currentSentenceIdx < _sentences.Count)
            {
                await LoadCurrentSentenceAsync();
                _isAdvancing = false;
            }
            else
            {
                OnNextRequested?.Invoke();
            }
        }

        /// <summary>
        /// Also true when there are no cells, so a sentence with no words can be confirmed.
        /// </summary>
        private bool AllWordsLocked()
        {
            foreach (SyntaxWordCell cell in AllCells)
                if (!cell.IsLocked) return false;
            return true;
        }
    }
}
