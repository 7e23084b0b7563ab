using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.Learning.Syntax.Services;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Syntax.ViewModels.Phases
{
    public class SyntaxStudyViewModel : BaseViewModel
    {
        // --- 정답 채점 시 비교할 문장 ---
        private string[] _currentSentenceWords = [];
        private int[][] _chunkWordIndices = [];
        private string[] _chunkCodes = [];

        // ============================================================
        //  세션 서비스
        // ============================================================
        private readonly SyntaxSessionService _syntaxSession;
        // ============================================================
        //  세션 컨텍스트 (어떤 Course 의 문장들)
        // ============================================================
        private readonly List<SyntaxSentence> _sentences;
        private readonly int _courseId;

        // --- 진행 상태 -------------------------------------------------

        private int _currentSentenceIdx;
        private int _currentChunkIdx;
        private int _attemptCount;

        /// <summary>모든 문장이 끝났을 때 다음 단계로 넘어가도록 알리는 콜백.</summary>
        public System.Action? OnNextRequested { get; set; }

        // ============================================================
        //  바인딩 데이터 (View 가 보는 것)
        // ============================================================

        /// <summary>단어 셀 그룹 모음.</summary>
        public ObservableCollection<SyntaxChunkGroup> ChunkGroups { get; } = [];

        private string _sentenceProgress = "";

        /// <summary>"1 / 5" 같은 진행 표시.</summary>
        public string SentenceProgress
        {
            get => _sentenceProgress;
            private set => SetProperty(ref _sentenceProgress, value);
        }

        private string _korText = "";

        /// <summary>현재 한국어 문장.</summary>
        public string KorText
        {
            get => _korText;
            private set => SetProperty(ref _korText, value);
        }

        private string _helperText = "";

        /// <summary>AI 캐릭터의 안내/피드백 메시지.</summary>
        public string HelperText
        {
            get => _helperText;
            private set => SetProperty(ref _helperText, value);
        }

        private string _attemptText = "";

        /// <summary>"1 / 3" 같은 시도 횟수 표시.</summary>
        public string AttemptText
        {
            get => _attemptText;
            private set => SetProperty(ref _attemptText, value);
        }

        // ============================================================
        //  컴포넌트 버튼
        // ============================================================

        public ObservableCollection<SyntaxComponentButton> ComponentButtons { get; } = [];

        /// <summary>모든 그룹의 셀.</summary>
        private IEnumerable<SyntaxWordCell> AllCells =>
            ChunkGroups.SelectMany(g => g.Cells);

        // 단어 셀을 클릭하면 선택/해제.
        public RelayCommand<SyntaxWordCell> WordClickCommand { get; }

        // 컴포넌트 버튼(주어/동사/목적어)을 클릭하면 정답 채점.
        public RelayCommand<SyntaxComponentButton> ComponentClickCommand { get; }

        // ============================================================
        //  생성자/초기화
        // ============================================================

        public SyntaxStudyViewModel(
            List<SyntaxSentence> sentences,
            int courseId,
            List<(string code, string label)> palette,
            SyntaxSessionService syntaxSession)
        {
            _sentences = sentences;
            _courseId = courseId;
            _syntaxSession = syntaxSession;

            // 버튼은 palette 순서대로.
            foreach (var (code, label) in palette)
            {
                // Button order on screen follows the palette list, not the order of chunks in the
                // sentence.
                ComponentButtons.Add(new SyntaxComponentButton { Code = code, Label = label });
            }

            WordClickCommand = new RelayCommand<SyntaxWordCell>(OnWordClick);
            // The grading task is started without being awaited. The command returns at once, and
            // the helper text updates when the service call finishes.
            ComponentClickCommand = new RelayCommand<SyntaxComponentButton>(btn =>
                _ = OnComponentClickAsync(btn));
        }

        /// <summary>첫 문장을 로드하면서 시작.</summary>
        public async Task InitializeAsync()
        {
            _currentSentenceIdx = 0;
            await LoadCurrentSentenceAsync();
        }

        // ============================================================
        //  문장 로딩/전환
        // ============================================================

        private async Task LoadCurrentSentenceAsync()
        {
            // Requires a non-empty sentence list and an index inside it. InitializeAsync resets
            // the index to 0 before calling this, and AdvanceAfterChunkAsync only calls it while
            // the index is below Count.
            var s = _sentences[_currentSentenceIdx];

            SentenceProgress = $"{_currentSentenceIdx + 1} / {_sentences.Count}";
            KorText = s.KorChunk;

            var engChunks = s.GetEngChunks();   // 청크별 영어 (예: "The black dog hurt it")
            var syntaxChunks = s.GetSyntaxChunks(); // 청크별 코드 (예: "S" / "SC" / "O")

            // Chunk codes and English chunks are paired by position, so both arrays must have the
            // same length. _chunkWordIndices[k] is graded under _chunkCodes[k].
            _chunkCodes = syntaxChunks;

            // 문장 단어 평탄화.
            var allWords = new List<string>();
            var wordsByChunk = new List<int[]>();
            int wordIdx = 0;
            // Word indices run across the whole sentence, not per chunk. For example, chunks "The
            // black dog" / "hurt" / "it" give words 0..4 and index sets [0,1,2], [3], [4].
            foreach (var chunk in engChunks)
            {
                // Runs of spaces are dropped, so words are split only on a single space character.
                // A chunk made only of spaces adds an empty index set.
                var chunkWords = chunk.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                var indices = new List<int>();
                foreach (var w in chunkWords)
                {
                    allWords.Add(w);
                    indices.Add(wordIdx++);
                }
                wordsByChunk.Add(indices.ToArray());
            }

            _currentSentenceWords = allWords.ToArray();
            _chunkWordIndices = wordsByChunk.ToArray();

            // 단어 1개당 1셀.
            ChunkGroups.Clear();
            // Each word starts in its own group. FixChunkWords later merges a chunk's words into
            // one labelled group.
            for (int i = 0; i < _currentSentenceWords.Length; i++)
            {
                var cell = new SyntaxWordCell { WordIndex = i, Text = _currentSentenceWords[i] };
                var group = new SyntaxChunkGroup();
                group.Cells.Add(cell);
                ChunkGroups.Add(group);
            }

            // 버튼 상태 리셋.
            foreach (var btn in ComponentButtons)
            {
                btn.IsCurrent = false;
                btn.IsCompleted = false;
            }

            // Chunks are always solved left to right in the order of _chunkCodes. The learner
            // cannot choose which part to fill next.
            _currentChunkIdx = 0;
            await StartCurrentChunkAsync();
        }

        private async Task StartCurrentChunkAsync()
        {
            _attemptCount = 0;
            UpdateAttemptText();

            // Needs at least one chunk code. An empty syntax chunk list would fail here when the
            // sentence loads.
            var currentCode = _chunkCodes[_currentChunkIdx];
            foreach (var btn in ComponentButtons)
            {
                // Only the button whose code matches the current chunk accepts clicks, because
                // OnComponentClickAsync ignores buttons that are not current. A button already
                // marked completed becomes active again when its code comes up again.
                btn.IsCurrent = btn.Code == currentCode;
                if (btn.IsCurrent) btn.IsCompleted = false;
            }

            // 이전 청크에서 선택됐지만 아직 채워지지 않은 셀이 남아 있다면 정리.
            foreach (var cell in AllCells)
            {
                // Clears leftover selections from the previous attempt or chunk. Locked cells keep
                // IsSelected true so they still show as answered.
                if (!cell.IsLocked) cell.IsSelected = false;
            }

            // 청크 도입 멘트 (예: "이번에는 주어를 찾아 보세요.").
            var helper = await LoadHelperAsync(currentCode, "INTRO");
            // A stored INTRO message takes priority. The built-in sentence is used only when the
            // service returns no message.
            HelperText = helper ?? $"이번에는 {GetLabel(currentCode)}({currentCode})를 찾아 보세요.";
        }

        // ============================================================
        //  사용자 입력 처리
        // ============================================================

        private void OnWordClick(SyntaxWordCell? cell)
        {
            if (cell == null) return;
            if (cell.IsLocked) return;
            cell.IsSelected = !cell.IsSelected;
        }

        private async Task OnComponentClickAsync(SyntaxComponentButton? btn)
        {
            if (btn == null) return;
            // Clicks on any button other than the current chunk's are ignored without counting as
            // a wrong attempt.
            if (!btn.IsCurrent) return;

            // 사용자가 선택한 단어 인덱스들을 모은다.
            var picked = AllCells
                .Where(c => c.IsSelected && !c.IsLocked)
                .Select(c => c.WordIndex)
                .OrderBy(i => i)
                .ToArray();

            // 정답 단어 인덱스들을 모은다.
            var expected = _chunkWordIndices[_currentChunkIdx]
                .OrderBy(i => i)
                .ToArray();

            // Both sides are sorted, so click order does not matter. Any extra or missing word
            // makes the answer wrong; for example, picking {2,0,1} matches [0,1,2], but {0,1} does
            // not.
            if (picked.SequenceEqual(expected))
            {
                await OnChunkCorrectAsync();
            }
            else
            {
                await OnChunkWrongAsync();
            }
        }

        // ============================================================
        //  정답/오답 처리
        // ============================================================

        private async Task OnChunkCorrectAsync()
        {
            var code = _chunkCodes[_currentChunkIdx];
            FixChunkWords(code);
            MarkButtonCompleted(code);

            var helper = await LoadHelperAsync(code, "CORRECT");
            HelperText = helper ?? "잘했어요!";

            // 다음 청크로 이동 또는 문장 종료.
            await AdvanceAfterChunkAsync();
        }

        private async Task OnChunkWrongAsync()
        {
            // The count resets to 0 at each new chunk in StartCurrentChunkAsync. The third miss
            // reveals the answer.
            _attemptCount++;
            UpdateAttemptText();

            // This 3 must match the "/ 3" shown by UpdateAttemptText.
            if (_attemptCount >= 3)
            {
                // 3회 틀림 → 정답으로 자동 보여주고 다음으로 진행.
                var code = _chunkCodes[_currentChunkIdx];
                // When the answer is revealed, the words are locked the same way as a correct
                // answer, so the sentence can still move forward.
                FixChunkWords(code);
                MarkButtonCompleted(code);

                var expectedWords = _chunkWordIndices[_currentChunkIdx]
                    .Select(i => _currentSentenceWords[i]);
                var expected = string.Join(" ", expectedWords);

                // A null or empty WRONG message both fall back to showing only the answer.
                // Otherwise the answer is added on a new line after the message.
                var helper = await LoadHelperAsync(code, "WRONG") ?? "";
                HelperText = string.IsNullOrEmpty(helper)
                    ? $"정답은 \"{expected}\" 입니다. ({GetLabel(code)})"
                    : $"{helper}\n정답: \"{expected}\" ({GetLabel(code)})";

                await AdvanceAfterChunkAsync();
            }
            else
            {
                // 선택 초기화 후 다시 시도하게 둔다.
                foreach (var cell in AllCells)
                {
                    if (!cell.IsLocked) cell.IsSelected = false;
                }

                // Under three misses the chunk stays the same. Only unlocked selections are
                // cleared, so words from earlier correct chunks stay in place.
                var code = _chunkCodes[_currentChunkIdx];
                var helper = await LoadHelperAsync(code, "WRONG");
                HelperText = helper ?? "다시 한 번 골라 보세요.";
            }
        }

        /// <summary>
        /// 정답 청크의 단어들을 IsLocked + FixedLabel 적용 + 한 그룹으로 묶기.
        /// 셀 순서는 그대로 유지(가로 정렬 보존).
        /// </summary>
        private void FixChunkWords(string code)
        {
            // Expects at least one target word. With none, firstGroupIdx stays -1 and the Insert
            // call below would throw.
            var targetIndices = _chunkWordIndices[_currentChunkIdx];
            var targetCells = AllCells.Where(c => targetIndices.Contains(c.WordIndex))
                .OrderBy(c => c.WordIndex)
                .ToList();

            // 1) 정답 확정 표시 적용.
            foreach (var cell in targetCells)
            {
                // Locked cells are forced to selected so answered words look picked, even when the
                // answer was revealed after three misses.
                cell.IsSelected = true;
                cell.IsLocked = true;
                cell.FixedLabel = code;
            }

            // 2) 대상 단어들이 들어 있던 옛 그룹을 찾고,
            //    그 중 첫 번째 그룹의 인덱스를 함께 기억.
            int firstGroupIdx = -1;
            var oldGroupIdxs = new List<int>();
            var targetSet = new HashSet<SyntaxWordCell>(targetCells);
            // Scans groups from left to right, so firstGroupIdx is the leftmost group that holds a
            // target word.
            for (int gi = 0; gi < ChunkGroups.Count; gi++)
            {
                if (ChunkGroups[gi].Cells.Any(c => targetSet.Contains(c)))
                {
                    if (firstGroupIdx == -1) firstGroupIdx = gi;
                    oldGroupIdxs.Add(gi);
                }
            }

            // 3) 옛 그룹 제거.
            for (int k = oldGroupIdxs.Count - 1; k >= 0; k--)
            {
                ChunkGroups.RemoveAt(oldGroupIdxs[k]);
            }

            // 4) 새 그룹(같은 라벨로 라벨 바 표시).
            var newGroup = new SyntaxChunkGroup
            {
                IsLocked = true,
                Label = code,
            };
            foreach (var c in targetCells) newGroup.Cells.Add(c);

            // 옛 그룹이 가장 왼쪽에 있던 그룹 자리에 새 그룹을 삽입.
            // 옛 그룹들이 삭제되면서 그 자리는 다음 그룹들로 채워진다.
            ChunkGroups.Insert(firstGroupIdx, newGroup);
        }

        /// <summary>
        /// Only the first button with a matching code is updated. Codes are expected to be unique
        /// in the palette.
        /// </summary>
        private void MarkButtonCompleted(string code)
        {
            foreach (var btn in ComponentButtons)
            {
                if (btn.Code == code)
                {
                    btn.IsCurrent = false;
                    btn.IsCompleted = true;
                    break;
                }
            }
        }

        /// <summary>한 청크 처리 후 다음 청크 또는 다음 문장으로 넘어간다.</summary>
        private async Task AdvanceAfterChunkAsync()
        {
            // Once the index passes the last chunk, the next sentence is loaded. After the last
            // sentence, the phase-end callback runs.
            _currentChunkIdx++;
            if (_currentChunkIdx < _chunkCodes.Length)
            {
                await StartCurrentChunkAsync();
            }
            else
            {
                _currentSentenceIdx++;
                if (_currentSentenceIdx < _sentences.Count)
                {
                    await LoadCurrentSentenceAsync();
                }
                else if (OnNextRequested != null)
                {
                    // Runs once, after the last chunk of the last sentence. If no callback is set,
                    // the screen simply stays on the final state.
                    OnNextRequested.Invoke();
                }
            }
        }

        // ============================================================
        //  헬퍼/AI 캐릭터
        // ============================================================

        private async Task<string?> LoadHelperAsync(string chunkCode, string messageType)
        {
            // May return null when no message is stored for this course, code and type. Every
            // caller supplies a built-in fallback text.
            var defMsg = await _syntaxSession.GetDefaultHelperAsync(_courseId, chunkCode, messageType);
            return defMsg?.MessageText;
        }

        private void UpdateAttemptText()
        {
            AttemptText = $"{_attemptCount} / 3";
        }

        // ============================================================
        //  유틸
        // ============================================================

        private static readonly Dictionary<string, string> ComponentLabels = new()
        {
            { "S", "주어" },
            { "V", "동사" },
            { "O", "목적어" },
            { "SC", "주격보어" },
            { "OC", "목적격보어" },
            { "M", "수식어" },
        };

        private static string GetLabel(string code)
        {
            // Codes not in the table are shown as the raw code instead of failing.
            return ComponentLabels.TryGetValue(code, out var l) ? l : code;
        }
    }

    // ================================================================
    //  셀/버튼 모델
    // ================================================================

    /// <summary>
    /// 단어 1개를 그리는 셀.
    /// </summary>
    public class SyntaxWordCell : BaseViewModel
    {
        /// <summary>이 셀이 어떤 단어를 가리키는지 (정답 채점용 인덱스).</summary>
        public int WordIndex { get; set; }

        /// <summary>단어 자체의 표시 텍스트.</summary>
        public string Text { get; set; } = "";

        private bool _isSelected;

        /// <summary>현재 시도 중 선택된 상태. 성분 버튼을 누르면 정답/오답 채점.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        private string? _fixedLabel;

        /// <summary>
        /// 확정 후 셀에 보여줄 성분 코드.
        /// </summary>
        public string? FixedLabel
        {
            get => _fixedLabel;
            set => SetProperty(ref _fixedLabel, value);
        }

        private bool _isLocked;

        /// <summary>확정(정답) 처리된 셀. 클릭 불가.</summary>
        public bool IsLocked
        {
            get => _isLocked;
            set => SetProperty(ref _isLocked, value);
        }

        public bool HasGap { get; set; }

        private bool _hasSlash;

        public bool HasSlash
        {
            get => _hasSlash;
            set => SetProperty(ref _hasSlash, value);
        }

        private bool _isSlashDrawn;
        public bool IsSlashDrawn
        {
            get => _isSlashDrawn;
            set => SetProperty(ref _isSlashDrawn, value);
        }
    }

    /// <summary>컴포넌트 버튼 모델 (주어/동사/목적어/...).</summary>
    public class SyntaxComponentButton : BaseViewModel
    {
        private string _code = "";

        /// <summary>성분 코드 (S/V/O/SC/OC/M 등).</summary>
        public string Code
        {
            get => _code;
            set => SetProperty(ref _code, value);
        }

        public string Label { get; set; } = "";

        private bool _isCurrent;

        /// <summary>현재 채워야 할 청크에 해당하는 버튼(활성).</summary>
        public bool IsCurrent
        {
            get => _isCurrent;
            set => SetProperty(ref _isCurrent, value);
        }

        private bool _isCompleted;

        /// <summary>이미 채운 청크의 버튼 (비활성).</summary>
        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted, value);
        }

        private bool _isUnused;

        public bool IsUnused
        {
            get => _isUnused;
            set => SetProperty(ref _isUnused, value);
        }

        /// <summary>이 버튼이 펼치는 하위 메뉴.</summary>
        public System.Collections.ObjectModel.ObservableCollection<SyntaxSubItem> Subs { get; } = [];

        /// <summary>하위 메뉴가 있나.</summary>
        public bool HasSubs => Subs.Count > 0;

        /// <summary>메뉴가 펼쳐져 있나.</summary>
        private bool _isOpen;
        public bool IsOpen
        {
            get => _isOpen;
            set => SetProperty(ref _isOpen, value);
        }

        /// <summary>Code 와 level 에 맞는 하위 메뉴 항목으로 Subs 를 채운다.</summary>
        public SyntaxComponentButton WithMenu(int level = 1)
        {
            // Clears Subs first, so calling this again replaces the menu instead of appending to
            // it.
            Subs.Clear();
            foreach (var item in Selmelin.Learning.Syntax.Services.SyntaxChunkKind.MenuOf(Code, level))
                Subs.Add(new SyntaxSubItem(Code, item.Kind, item.Label));
            // HasSubs is computed from Subs, so it has to be raised by hand after the list
            // changes.
            OnPropertyChanged(nameof(HasSubs));
            return this;
        }

        /// <summary>열린 메뉴 닫기. 모든 Subs를 IsHit=false 로.</summary>
        public void CloseMenu()
        {
            IsOpen = false;
            // Closing the menu also clears every highlight, so the next open starts with nothing
            // highlighted.
            foreach (var s in Subs) s.IsHit = false;
        }
    }

    /// <summary>
    /// 하위 메뉴의 한 줄.
    ///
    /// Code  : 이 메뉴가 속한 성분 코드.
    /// Kind  : 종류 코드.
    /// Label : 화면에 보여줄 텍스트.
    /// </summary>
    public class SyntaxSubItem : BaseViewModel
    {
        public string Code { get; }
        public string Kind { get; }
        public string Label { get; }

        public SyntaxSubItem(string code, string kind, string label)
        {
            Code = code;
            Kind = kind;
            Label = label;
        }

        private bool _isHit;
        /// <summary>메뉴 항목이 강조 표시되는지 여부.</summary>
        public bool IsHit
        {
            get => _isHit;
            set => SetProperty(ref _isHit, value);
        }
    }
}
