/*
 * Runs a syntax exam over a list of sentences, one at a time. For each sentence the English chunks
 * are flattened into word cells, and each cell starts as its own group. The learner toggles words,
 * then presses a component button: the selected words become one student chunk with that code, get
 * locked, and are merged into one labelled group. Confirm needs every word locked and some Korean
 * text. It then judges syntax through the session service and Korean through the scoring service,
 * weights the two 50/50 and stores the result. After a 1.5 s pause it loads the next sentence, or
 * calls OnNextRequested after the last one. InitializeAsync must run before any command, and
 * _isAdvancing blocks input while a confirmed sentence is being processed.
 */
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;


namespace Selmelin.WPF.Academy.ViewModels.Academy.Syntax.Phases
{
    // ── 시험 Phase ViewModel ─────────────────────────────────────
    // 새 모델: 쉼표 없는 공백·SPACE 구분 청크(SyntaxText)
    //   단어 클릭으로 여러 개 묶기 → 컴포넌트 버튼 클릭으로 매핑
    //   예) "Our group / will do / namesakes." → SV D · SV · O
    public class SyntaxExamViewModel : BaseViewModel
    {
        private readonly SyntaxSessionService _syntaxSession;
        private readonly ScoringService _scoringService;
        private readonly List<SyntaxSentence> _sentences;
        private readonly int _courseId;
        /// <summary>
        /// One result per confirmed sentence, in confirmation order, exposed read-only through
        /// Results.
        /// </summary>
        private readonly List<SyntaxSessionService.SyntaxSentenceResult> _results = [];

        private int _currentSentenceIdx;
        private string[] _currentSentenceWords = [];
        private readonly List<SyntaxSessionService.StudentChunk> _currentStudentChunks = [];
        private List<SyntaxKorAnswer> _currentKorAnswers = [];
        /// <summary>
        /// Count of answer syntax chunks. It limits how many Korean results are scored and is the
        /// denominator of the Korean ratio.
        /// </summary>
        private int _expectedChunkCount;
        /// <summary>
        /// Set when Confirm starts and cleared only after the next sentence has loaded. After the
        /// last sentence it stays true, so every command is ignored from then on.
        /// </summary>
        private bool _isAdvancing;

        public Action? OnNextRequested { get; set; }
        public IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult> Results => _results;

        // 클릭으로 구성하는 청크 목록 (단어 그룹)
        public ObservableCollection<SyntaxChunkGroup> ChunkGroups { get; } = new();

        // 컴포넌트 버튼 목록
        public ObservableCollection<SyntaxComponentButton> ComponentButtons { get; } = new();

        private string _sentenceProgress = "";
        public string SentenceProgress { get => _sentenceProgress; private set => SetProperty(ref _sentenceProgress, value); }

        private string _statusText = "";
        public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

        private string _koreanInput = "";
        public string KoreanInput { get => _koreanInput; set => SetProperty(ref _koreanInput, value); }

        public RelayCommand<SyntaxWordCell> WordClickCommand { get; }
        public RelayCommand<SyntaxComponentButton> ComponentClickCommand { get; }
        public RelayCommand ConfirmCommand { get; }

        public SyntaxExamViewModel(
            List<SyntaxSentence> sentences,
            int courseId,
            List<(string Code, string Label)> palette,
            SyntaxSessionService syntaxSession,
            ScoringService scoringService)
        {
            _sentences = sentences;
            _courseId = courseId;
            _syntaxSession = syntaxSession;
            _scoringService = scoringService;

            // 컴포넌트 버튼 초기화 (Set.csv 동사구성요소 PALETTE)
            foreach (var (code, label) in palette)
                ComponentButtons.Add(new SyntaxComponentButton { Code = code, Label = label });

            WordClickCommand = new RelayCommand<SyntaxWordCell>(OnWordClick);
            ComponentClickCommand = new RelayCommand<SyntaxComponentButton>(OnComponentClick);
            ConfirmCommand = new RelayCommand(async () => await OnConfirmAsync());
        }

        /// <summary>
        /// Requires at least one sentence, because the first load indexes _sentences[0].
        /// </summary>
        public async Task InitializeAsync()
        {
            _currentSentenceIdx = 0;
            await LoadCurrentSentenceAsync();
        }

        private IEnumerable<SyntaxWordCell> AllCells =>
            ChunkGroups.SelectMany(g => g.Cells);

        private async Task LoadCurrentSentenceAsync()
        {
            var sentence = _sentences[_currentSentenceIdx];
            SentenceProgress = $"{_currentSentenceIdx + 1} / {_sentences.Count}";
            StatusText = "구문을 분석하고 한글 해석을 \"/\" 로 구분해 입력한 뒤 확인을 누르세요.";
            KoreanInput = "";

            // 단어 셀 생성 (SPACE 구분 그룹의 단어를 순서대로 펼침)
            var engChunks = sentence.GetEngChunks();
            // Words are flattened across chunks, so WordIndex is a position in the whole sentence:
            // "Our group / will do / namesakes." gives indices 0 to 4.
            var allWords = new List<string>();
            foreach (var ec in engChunks)
            {
                var words = ec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                allWords.AddRange(words);
            }
            _currentSentenceWords = allWords.ToArray();

            // The expected chunk count comes from the syntax answer, not from the English chunks.
            _expectedChunkCount = sentence.GetSyntaxChunks().Length;

            // ChunkGroups 초기화: 각 단어가 1-단어 그룹으로 먼저 채택
            ChunkGroups.Clear();
            for (int i = 0; i < _currentSentenceWords.Length; i++)
            {
                var cell = new SyntaxWordCell { WordIndex = i, Text = _currentSentenceWords[i] };
                var group = new SyntaxChunkGroup();
                group.Cells.Add(cell);
                ChunkGroups.Add(group);
            }

            // Student chunks are per sentence, so they are cleared before the Korean answers for
            // this sentence load.
            _currentStudentChunks.Clear();
            _currentKorAnswers = await _syntaxSession.LoadKoreanAnswersAsync(sentence.SentenceId);
        }

        // ── 단어 클릭 (선택/해제 토글) ───────────────────────────
        private void OnWordClick(SyntaxWordCell? cell)
        {
            // Locked words cannot be toggled, so a word belongs to exactly one student chunk.
            if (cell == null || cell.IsLocked || _isAdvancing) return;
            cell.IsSelected = !cell.IsSelected;
        }

        // ── 컴포넌트 버튼 클릭 → 선택된 단어 그룹을 청크로 결합 ──
        private void OnComponentClick(SyntaxComponentButton? btn)
        {
            if (btn == null || _isAdvancing) return;

            // 선택된 단어 그룹 수집 (인라인 — 로컬 함수 closure 회피)
            var selectedList = AllCells
                .Where(c => c.IsSelected && !c.IsLocked)
                .OrderBy(c => c.WordIndex)
                .ToList();

            if (selectedList.Count == 0) { StatusText = "단어를 먼저 선택하세요."; return; }

            // 학생 청크 저장
            var selectedIndices = selectedList.Select(c => c.WordIndex).ToList();
            _currentStudentChunks.Add(new SyntaxSessionService.StudentChunk
            {
                WordIndices = selectedIndices,
                ComponentCode = btn.Code
            });

            // 단어셀 잠금 + 컴포넌트 코드 표시
            foreach (var cell in selectedList)
            {
                cell.IsSelected = true;
                cell.IsLocked = true;
                cell.FixedLabel = btn.Code;
            }

            // 선택된 단어가 위치한 그룹들을 찾아 합치기 — O(n) 로컬 HashSet
            var selectedSet = new HashSet<SyntaxWordCell>(selectedList);
            int insertIdx = -1;
            var toRemove = new List<int>();
            // Finds every group that holds a selected word; the first such group fixes where the
            // merged group goes. Selecting "will" and "do" turns
            // [Our][group][will][do][namesakes.] into [Our][group][will do][namesakes.]. Words
            // need not be adjacent: selecting indices 0 and 2 gives [Our
            // will][group][do][namesakes.].
            for (int i = 0; i < ChunkGroups.Count; i++)
            {
                var g = ChunkGroups[i];
                if (g.Cells.Any(c => selectedSet.Contains(c)))
                {
                    if (insertIdx == -1) insertIdx = i;
                    toRemove.Add(i);
                }
            }
            // Removing from the back keeps the earlier collected indices valid.
            for (int i = toRemove.Count - 1; i >= 0; i--)
                ChunkGroups.RemoveAt(toRemove[i]);

            var newGroup = new SyntaxChunkGroup { IsLocked = true, Label = btn.Code };
            foreach (var cell in selectedList)
                newGroup.Cells.Add(cell);
            // insertIdx cannot be -1 here, because every selected cell was taken from ChunkGroups
            // and at least one was selected.
            ChunkGroups.Insert(insertIdx, newGroup);

            StatusText = AllWordsLocked()
                ? "구문 분석 완료. 한글 해석 입력 후 확인을 누르세요."
                : $"청크 {_currentStudentChunks.Count} 입력";
        }

        // ── 확인 버튼 클릭 ────────────────────────────────────────
        private async Task OnConfirmAsync()
        {
            if (_isAdvancing) return;  // 같은 문장 다중클릭 방지
            if (!AllWordsLocked()) { StatusText = "구문 분석을 먼저 완료하세요."; return; }
            if (string.IsNullOrWhiteSpace(KoreanInput)) { StatusText = "한글 해석을 입력하세요."; return; }
            _isAdvancing = true;

            var sentence = _sentences[_currentSentenceIdx];
            var result = _syntaxSession.JudgeSentence(sentence, _currentStudentChunks);

            // Empty parts are kept after trimming, so "a//b" yields three parts, and their
            // positions line up with the chunk indices.
            var koreanParts = KoreanInput.Split('/').Select(s => s.Trim()).ToArray();
            var korResults = await _scoringService.JudgeSentenceAsync(
                _courseId, sentence.UnitId, sentence.SentenceId, "-",
                _expectedChunkCount, sentence.GetEngChunks(), _currentKorAnswers, koreanParts);

            // The first _expectedChunkCount Korean scores are summed, and each is treated as out
            // of 100. For 3 chunks scoring 100, 50 and 100 the ratio is 250/300 ≈ 0.833. With no
            // expected chunks the ratio is 0.
            double korScore = _expectedChunkCount > 0
                ? korResults.Take(_expectedChunkCount).Sum(r => r.Score) / (_expectedChunkCount * 100.0)
                : 0.0;

            result.KorChunkResults = korResults;
            result.KorScoreRatio = korScore;
            // Syntax and Korean each count half: syntax 1.0 with Korean 0.833 gives about 0.917,
            // and only both at 1.0 shows the full-marks message.
            result.CombinedScoreRatio = result.ScoreRatio * 0.5 + korScore * 0.5;

            _results.Add(result);
            StatusText = result.CombinedScoreRatio >= 1.0
                ? "정답! (구문 100%, 해석 100%)"
                : $"점수 {result.CombinedScoreRatio:P0} " +
                  $"(구문 {result.ScoreRatio:P0}, 해석 {korScore:P0})";

            // The pause keeps the score message visible while _isAdvancing still blocks clicks.
            await Task.Delay(1500);
            _currentSentenceIdx++;
            if (_currentSentenceIdx < _sentences.Count)
            {
                await LoadCurrentSentenceAsync();
                _isAdvancing = false;
            }
            else
            {
                // _isAdvancing is not reset here, which freezes the finished exam.
                OnNextRequested?.Invoke();   // 전체 종료
            }
        }

        /// <summary>
        /// True only when no cell is unlocked, and also true when the sentence has no words at all.
        /// </summary>
        private bool AllWordsLocked()
        {
            foreach (var cell in AllCells)
                if (!cell.IsLocked) return false;
            return true;
        }
    }

    // ViewModel: 합쳐진 단어 그룹
    public class SyntaxChunkGroup : BaseViewModel
    {
        /// <summary>
        /// A plain List, so a group's cells are filled before the group is added to ChunkGroups.
        /// </summary>
        public List<SyntaxWordCell> Cells { get; } = [];

        private string _label = null!;
        public string Label { get => _label; set => SetProperty(ref _label, value); }

        private bool _isLocked;
        public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }
    }
}
