/*
 * Runs the guided study phase, walking the student through each sentence one answer-key chunk at a
 * time. The word board is flattened as in the review phase, but this view model also keeps each
 * chunk's word indices and component code, highlights the matching palette button and accepts
 * clicks only on that button. An exact match of the selected words locks and merges the chunk, and
 * after three misses the answer is revealed and locked anyway. Helper messages come from
 * SyntaxSessionService with fixed fallbacks, and OnNextRequested fires after the last chunk of the
 * last sentence.
 */
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.ObjectModel;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Syntax.Phases
{
    public class SyntaxStudyViewModel : BaseViewModel
    {
        private readonly SyntaxSessionService _syntaxSession;
        private readonly List<SyntaxSentence> _sentences;
        private readonly int _courseId;
        private int _currentSentenceIdx;
        /// <summary>
        /// Position in _chunkCodes and _chunkWordIndices for the current sentence.
        /// </summary>
        private int _currentChunkIdx;
        /// <summary>
        /// Wrong tries on the current chunk, reset to 0 when each chunk starts.
        /// </summary>
        private int _attemptCount;

        private string[] _currentSentenceWords = Array.Empty<string>();
        /// <summary>
        /// Answer key per chunk: the WordIndex values of its words, parallel to _chunkCodes.
        /// </summary>
        private int[][] _chunkWordIndices = Array.Empty<int[]>();
        private string[] _chunkCodes = Array.Empty<string>();

        /// <summary>
        /// Maps component codes to display names for the fallback messages; GetLabel returns the
        /// code itself for any code not listed.
        /// </summary>
        private static readonly Dictionary<string, string> ComponentLabels = new()
        {
            { "S", "주어" }, { "V", "동사" }, { "O", "목적어" },
            { "SC", "주격보어" }, { "OC", "목적격보어" }, { "M", "수식어" }
        };

        public Action? OnNextRequested { get; set; }

        public ObservableCollection<SyntaxChunkGroup> ChunkGroups { get; } = new();
        public ObservableCollection<SyntaxComponentButton> ComponentButtons { get; } = new();

        private string _sentenceProgress = "";
        public string SentenceProgress
        {
            get => _sentenceProgress;
            private set => SetProperty(ref _sentenceProgress, value);
        }

        private string _korText = "";
        public string KorText
        {
            get => _korText;
            private set => SetProperty(ref _korText, value);
        }

        private string _helperText = "";
        public string HelperText
        {
            get => _helperText;
            private set => SetProperty(ref _helperText, value);
        }

        private string _attemptText = "";
        public string AttemptText
        {
            get => _attemptText;
            private set => SetProperty(ref _attemptText, value);
        }

        private IEnumerable<SyntaxWordCell> AllCells => ChunkGroups.SelectMany(g => g.Cells);
        public RelayCommand<SyntaxWordCell> WordClickCommand { get; }
        public RelayCommand<SyntaxComponentButton> ComponentClickCommand { get; }

        public SyntaxStudyViewModel(List<SyntaxSentence> sentences, int courseId, List<(string Code, string Label)> palette, SyntaxSessionService syntaxSession)
        {
            _sentences = sentences;
            _courseId = courseId;
            _syntaxSession = syntaxSession;

            foreach ((string code, string label) in palette)
                ComponentButtons.Add(new SyntaxComponentButton { Code = code, Label = label });

            WordClickCommand = new RelayCommand<SyntaxWordCell>(OnWordClick);
            // The returned task is discarded, so the command returns before the answer check and
            // helper lookups finish.
            ComponentClickCommand = new RelayCommand<SyntaxComponentButton>(btn => _ = OnComponentClickAsync(btn));
        }

        public async Task InitializeAsync()
        {
            _currentSentenceIdx = 0;
            await LoadCurrentSentenceAsync();
        }

        /// <summary>
        /// Word indices come from one running counter across chunks; e.g. chunks "The boy" and
        /// "runs" give index sets {0,1} and {2}. Both chunk arrays are read with the same chunk
        /// index, so the syntax codes need one entry per English chunk.
        /// </summary>
        private async Task LoadCurrentSentenceAsync()
        {
            SyntaxSentence sentence = _sentences[_currentSentenceIdx];

            SentenceProgress = $"{_currentSentenceIdx + 1} / {_sentences.Count}";
            KorText = sentence.KorChunk;

            string[] engChunks = sentence.GetEngChunks();
            string[] syntaxChunks = sentence.GetSyntaxChunks();
            _chunkCodes = syntaxChunks;

            var wordList = new List<string>();
            var indicesList = new List<int[]>();
            int wordIdx = 0;
            foreach (string chunk in engChunks)
            {
                string[] words = chunk.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var indices = new List<int>();
                foreach (string w in words)
                {
                    wordList.Add(w);
                    indices.Add(wordIdx++);
                }
                indicesList.Add(indices.ToArray());
            }

            _currentSentenceWords = [.. wordList];
            _chunkWordIndices = [.. indicesList];

            ChunkGroups.Clear();
            for (int i = 0; i < _currentSentenceWords.Length; i++)
            {
                var cell = new SyntaxWordCell { WordIndex = i, Text = _currentSentenceWords[i] };
                var group = new SyntaxChunkGroup();
                group.Cells.Add(cell);
                ChunkGroups.Add(group);
            }

            // Palette marks are reset for each sentence so completion does not carry over.
            foreach (SyntaxComponentButton btn in ComponentButtons)
            {
                btn.IsCurrent = false;
                btn.IsCompleted = false;
            }

            _currentChunkIdx = 0;
            await StartCurrentChunkAsync();
        }

        private async Task StartCurrentChunkAsync()
        {
            _attemptCount = 0;
            UpdateAttemptText();

            string currentCode = _chunkCodes[_currentChunkIdx];
            // Prefers a matching button that is not yet completed; if every match is done, the
            // first one is reused and its completed mark cleared, so a code that repeats within
            // the sentence is highlighted again.
            SyntaxComponentButton? currentBtn = ComponentButtons.FirstOrDefault(b => b.Code == currentCode && !b.IsCompleted)
                ?? ComponentButtons.FirstOrDefault(b => b.Code == currentCode);
            if (currentBtn is not null)
                currentBtn.IsCompleted = false;
            foreach (SyntaxComponentButton btn in ComponentButtons)
                btn.IsCurrent = btn == currentBtn;

            // Locked cells keep IsSelected true from FixChunkWords; only leftover selections on
            // unlocked cells are cleared.
            foreach (SyntaxWordCell cell in AllCells)
                if (!cell.IsLocked)
                    cell.IsSelected = false;

            string? helper = await LoadHelperAsync(currentCode, "INTRO");
            HelperText = helper ?? $"이번에는 {GetLabel(currentCode)}({currentCode})를 찾아 보세요.";
        }

        private void OnWordClick(SyntaxWordCell? cell)
        {
            if (cell is null) return;
            if (cell.IsLocked) return;
            cell.IsSelected = !cell.IsSelected;
        }

        private async Task OnComponentClickAsync(SyntaxComponentButton? btn)
        {
            if (btn is null) return;
            // Clicks on any button other than the highlighted one are ignored and use no attempt.
            if (!btn.IsCurrent) return;

            int[] selectedIndices = AllCells
                .Where(c => c.IsSelected && !c.IsLocked)
                .Select(c => c.WordIndex)
                .OrderBy(i => i)
                .ToArray();

            int[] targetIndices = _chunkWordIndices[_currentChunkIdx]
                .OrderBy(i => i)
                .ToArray();

            // The word set must match exactly; e.g. for target {0,1}, selecting only 0, or 0, 1
            // and 2, counts as wrong.
            bool isCorrect = selectedIndices.SequenceEqual(targetIndices);

            if (isCorrect)
                await OnChunkCorrectAsync();
            else
                await OnChunkWrongAsync();
        }

        private async Task OnChunkCorrectAsync()
        {
            string code = _chunkCodes[_currentChunkIdx];
            FixChunkWords(code);
            MarkButtonCompleted(code);

            string? helper = await LoadHelperAsync(code, "CORRECT");
            HelperText = helper ?? "잘했어요!";

            await AdvanceAfterChunkAsync();
        }

        private async Task OnChunkWrongAsync()
        {
            _attemptCount++;
            UpdateAttemptText();

            // The third miss reveals the answer, locks the chunk as if it were correct and moves
            // on.
            if (_attemptCount >= 3)
            {
                string code = _chunkCodes[_currentChunkIdx];
                FixChunkWords(code);
                MarkButtonCompleted(code);

                // Rebuilds the answer text from the sentence words; e.g. indices {0,1} give "The
                // boy".
                var words = _chunkWordIndices[_currentChunkIdx].Select(i => _currentSentenceWords[i]);
                string expected = string.Join(" ", words);

                string? helper = await LoadHelperAsync(code, "WRONG");
                // A null or empty helper shows only the answer; otherwise the answer follows the
                // helper on a second line.
                HelperText = string.IsNullOrEmpty(helper)
                    ? $"정답은 \"{expected}\" 입니다. ({GetLabel(code)})"
                    : $"{helper}\n정답: \"{expected}\" ({GetLabel(code)})";

                await AdvanceAfterChunkAsync();
            }
            else
            {
                // Earlier misses clear the selection so the student picks the chunk again from
                // scratch.
                foreach (SyntaxWordCell cell in AllCells)
                    if (!cell.IsLocked)
                        cell.IsSelected = false;

                string code = _chunkCodes[_currentChunkIdx];
                string? helper = await LoadHelperAsync(code, "WRONG");
                HelperText = helper ?? "다시 한 번 골라 보세요.";
            }
        }

        /// <summary>
        /// Locks the current chunk's cells with the code and merges their groups into one labeled
        /// group at the first affected position; groups are removed from the end so the stored
        /// indices stay valid.
        /// </summary>
        private void FixChunkWords(string code)
        {
            int[] targetIndices = _chunkWordIndices[_currentChunkIdx];
            List<SyntaxWordCell> targetCells = AllCells
                .Where(c => targetIndices.Contains(c.WordIndex))
                .OrderBy(c => c.WordIndex)
                .ToList();

            foreach (SyntaxWordCell cell in targetCells)
            {
                cell.IsSelected = true;
                cell.IsLocked = true;
                cell.FixedLabel = code;
            }

            int insertIdx = -1;
            var groupsToRemove = new List<int>();
            var targetSet = new HashSet<SyntaxWordCell>(targetCells);
            for (int g = 0; g < ChunkGroups.Count; g++)
            {
                if (ChunkGroups[g].Cells.Any(c => targetSet.Contains(c)))
                {
                    if (insertIdx == -1) insertIdx = g;
                    groupsToRemove.Add(g);
                }
            }
            for (int r = groupsToRemove.Count - 1; r >= 0; r--)
                ChunkGroups.RemoveAt(groupsToRemove[r]);

            var newGroup = new SyntaxChunkGroup { IsLocked = true, Label = code };
            foreach (SyntaxWordCell cell in targetCells)
                newGroup.Cells.Add(cell);
            ChunkGroups.Insert(insertIdx, newGroup);
        }

        private void MarkButtonCompleted(string code)
        {
            foreach (SyntaxComponentButton btn in ComponentButtons)
            {
                // Only the first button with this code is updated.
                if (btn.Code != code) continue;
                btn.IsCurrent = false;
                btn.IsCompleted = true;
                break;
            }
        }

        /// <summary>
        /// Loading the next sentence also resets the chunk index and the palette marks.
        /// </summary>
        private async Task AdvanceAfterChunkAsync()
        {
            _currentChunkIdx++;
            if (_currentChunkIdx < _chunkCodes.Length)
            {
                await StartCurrentChunkAsync();
            }
            else
            {
                _currentSentenceIdx++;
                if (_currentSentenceIdx < _sentences.Count)
                    await LoadCurrentSentenceAsync();
                else
                    OnNextRequested?.Invoke();
            }
        }

        private async Task<string?> LoadHelperAsync(string chunkCode, string messageType)
        {
            var msg = await _syntaxSession.GetDefaultHelperAsync(_courseId, chunkCode, messageType);
            return msg?.MessageText;
        }

        /// <summary>
        /// Shows the tries used on the current chunk out of the three allowed.
        /// </summary>
        private void UpdateAttemptText() =>
            AttemptText = $"{_attemptCount} / 3";

        private static string GetLabel(string code) =>
            ComponentLabels.TryGetValue(code, out string? l) ? l : code;
    }
}
