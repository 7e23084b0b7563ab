/*
 * Runs the review phase one sentence at a time. Each word starts in its own group. The student
 * selects words and presses a component button, which locks those words into one labelled chunk
 * group. The student then types a Korean translation split by "/". Confirm judges the chunks with
 * SyntaxSessionService.JudgeSentence and grades the Korean pieces through the grader. It blends
 * the two halves into a combined ratio and appends the result to Results. After a 1.5 second pause
 * it loads the next sentence, or invokes OnNextRequested after the last one. InitializeAsync must
 * run first, because the constructor loads no sentence.
 */
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Syntax.Services;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.ObjectModel;

namespace Selmelin.Learning.Syntax.ViewModels.Phases;

/// <summary>복습 학습 단계의 MVVM 로직</summary>
public class SyntaxReviewViewModel : BaseViewModel
{
    private readonly SyntaxSessionService _syntaxSession;
    private readonly ISyntaxKorGrader _scoringService;
    /// <summary>
    /// Indexed by _currentSentenceIdx. An empty list makes InitializeAsync fail on index 0.
    /// </summary>
    private readonly List<SyntaxReviewSentence> _sentences;
    private readonly int _courseId;
    private int _currentSentenceIdx;
    private readonly List<SyntaxSessionService.SyntaxSentenceResult> _results = [];

    private string[] _currentSentenceWords = [];
    /// <summary>
    /// Gets one entry per component click, in click order, and is cleared on every sentence load.
    /// </summary>
    private readonly List<SyntaxSessionService.StudentChunk> _currentStudentChunks = [];
    private List<SyntaxKorAnswer> _currentKorAnswers = [];
    /// <summary>
    /// Number of reference syntax chunks. It is the expected chunk count for Korean grading and the
    /// denominator of the Korean ratio.
    /// </summary>
    private int _expectedChunkCount;
    /// <summary>
    /// Set when confirm starts and cleared only after the next sentence has loaded. While it is
    /// set, word clicks, component clicks and confirm are ignored.
    /// </summary>
    private bool _isAdvancing;

    // ── 바인딩 프로퍼티 ──
    private string _sentenceProgress = "";
    private string _statusText = "";
    private string _koreanInput = "";
    public ObservableCollection<SyntaxChunkGroup> ChunkGroups
    {
        get;
    } = [];
    public ObservableCollection<SyntaxComponentButton> ComponentButtons
    {
        get;
    } = [];
    /// <summary>
    /// Invoked once, after the last sentence's result is stored.
    /// </summary>
    public Action? OnNextRequested
    {
        get; set;
    }
    public string SentenceProgress { get => _sentenceProgress; private set => SetProperty(ref _sentenceProgress, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string KoreanInput { get => _koreanInput; set => SetProperty(ref _koreanInput, value); }
    public IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult> Results => _results;

    // ── Command ──
    public RelayCommand<SyntaxWordCell> WordClickCommand
    {
        get;
    }
    public RelayCommand<SyntaxComponentButton> ComponentClickCommand
    {
        get;
    }
    public RelayCommand ConfirmCommand
    {
        get;
    }

    // ─────────────────────────────────────────────

    public SyntaxReviewViewModel(
        List<SyntaxReviewSentence> sentences,
        int courseId,
        List<(string Code, string Label)> palette,
        SyntaxSessionService syntaxSession,
        ISyntaxKorGrader scoringService)
    {
        _sentences = sentences;
        _courseId = courseId;
        _syntaxSession = syntaxSession;
        _scoringService = scoringService;

        foreach (var (code, label) in palette)
            ComponentButtons.Add(new SyntaxComponentButton { Code = code, Label = label });

        WordClickCommand = new RelayCommand<SyntaxWordCell>(OnWordClick);
        ComponentClickCommand = new RelayCommand<SyntaxComponentButton>(OnComponentClick);
        ConfirmCommand = new RelayCommand(async () => await OnConfirmAsync());
    }

    /// <summary>View에서 초기화 호출</summary>
    public async Task InitializeAsync()
    {
        // Restarts from the first sentence.
        _currentSentenceIdx = 0;
        await LoadCurrentSentenceAsync();
    }

    /// <summary>
    /// Flattens the groups in display order. Because of this, locked and unlocked words are checked
    /// together.
    /// </summary>
    private IEnumerable<SyntaxWordCell> AllCells
        => ChunkGroups.SelectMany(g => g.Cells);

    // ── 문장 로드 ─────────────────────────────────────────

    private async Task LoadCurrentSentenceAsync()
    {
        var sentence = _sentences[_currentSentenceIdx];

        SentenceProgress = $"{_currentSentenceIdx + 1} / {_sentences.Count}";
        StatusText = "구문을 분석하고 한글 해석을 \"/\" 로 구분해 입력한 뒤 확인을 누르세요.";
        KoreanInput = "";

        // 단어 청크 로드

        var engChunks = sentence.GetEngChunks();
        // Words are split from every English chunk on spaces, so word indices run across the whole
        // sentence. For example, chunks "The boy" and "runs fast" give indices 0 to 3.
        var sentenceWords = new List<string>();
        foreach (var chunk in engChunks)
            sentenceWords.AddRange(chunk.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        _currentSentenceWords = sentenceWords.ToArray();
        _expectedChunkCount = sentence.GetSyntaxChunks().Length;

        // Each word starts alone in its own unlocked group.
        ChunkGroups.Clear();
        for (int i = 0; i < _currentSentenceWords.Length; i++)
        {
            var cell = new SyntaxWordCell { WordIndex = i, Text = _currentSentenceWords[i] };
            var group = new SyntaxChunkGroup();
            group.Cells.Add(cell);
            ChunkGroups.Add(group);
        }

        _currentStudentChunks.Clear();
        // Reference Korean answers are fetched after the cells are built. They are passed to the
        // grader on confirm.
        _currentKorAnswers = await _syntaxSession.LoadReviewKoreanAnswersAsync(sentence.SentenceId);
    }


    // ── 단어 클릭 (선택 토글) ──────────────────────────────

    private void OnWordClick(SyntaxWordCell? cell)
    {
        if (cell == null) return;
        if (cell.IsLocked) return;
        if (_isAdvancing) return;

        // Only toggles the selection. Chunks are formed when a component button is clicked.
        cell.IsSelected = !cell.IsSelected;
    }

    // ── 구성요소 버튼 클릭 ────────────────────────────────

    private void OnComponentClick(SyntaxComponentButton? btn)
    {
        if (btn == null) return;
        if (_isAdvancing) return;

        // Ordered by word index, so a chunk's indices are ascending whatever the click order was.
        var selected = AllCells.Where(c => c.IsSelected && !c.IsLocked)
                               .OrderBy(c => c.WordIndex)
                               .ToList();
        if (selected.Count == 0)
        {
            StatusText = "단어를 먼저 선택하세요.";
            return;
        }

        var indices = selected.Select(c => c.WordIndex).ToList();
        _currentStudentChunks.Add(new SyntaxSessionService.StudentChunk
        {
            WordIndices = indices,
            ComponentCode = btn.Code
        });

        foreach (var c in selected)
        {
            // Cells stay selected and locked, and carry the component code as their label.
            c.IsSelected = true;
            c.IsLocked = true;
            c.FixedLabel = btn.Code;
        }

        // 선택된 단어들이 위치한 그룹 범위 탐색
        int minGroupIdx = -1;
        var indicesToRemove = new List<int>();
        var selectedSet = new HashSet<SyntaxWordCell>(selected);

        // Selected cells are always unlocked, and unlocked cells only ever sit alone in their own
        // group. So every group removed here holds exactly one word. The merged group goes where
        // the first of them stood. For example, with groups [0][1][2][3], selecting words 1 and 3
        // gives [0][1 3][2], so words that are not next to each other can form one chunk.
        for (int i = 0; i < ChunkGroups.Count; i++)
        {
            // 그룹 내에 선택된 셀이 하나라도 있는지 확인
            if (ChunkGroups[i].Cells.Any(selectedSet.Contains))
            {
                if (minGroupIdx == -1) minGroupIdx = i;
                indicesToRemove.Add(i);
            }
        }

        // 역순으로 제거 (인덱스 밀림 방지)
        for (int k = indicesToRemove.Count - 1; k >= 0; k--)
        {
            // Removing from the highest index down keeps the earlier stored indices valid.
            ChunkGroups.RemoveAt(indicesToRemove[k]);
        }

        // 새 그룹 생성 (선택된 셀들을 선택된 순서(indices 기준)대로 Cells에 추가)
        var newGroup = new SyntaxChunkGroup { IsLocked = true, Label = btn.Code };
        foreach (var cell in selected) newGroup.Cells.Add(cell);

        // 삽입
        ChunkGroups.Insert(minGroupIdx, newGroup);

        StatusText = AllWordsLocked()
            ? "구문 분석 완료. 한글 해석 입력 후 확인을 누르세요."
            : $"청크 {_currentStudentChunks.Count} 입력";
    }

    // ── 확인 버튼 / Enter ──

    private async Task OnConfirmAsync()
    {
        if (_isAdvancing) return;
        // Judging needs every word locked and a non-blank Korean translation.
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

        // Set before any await, so a second confirm during grading or the pause is ignored.
        _isAdvancing = true;
        var sentence = _sentences[_currentSentenceIdx];

        // ① SyntaxSentence 만들어서 JudgeSentence
        var syntaxSentence = new SyntaxSentence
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
        // The syntax judge takes a SyntaxSentence, so the review sentence is copied into one field
        // by field.
        var result = SyntaxSessionService.JudgeSentence(syntaxSentence, _currentStudentChunks);

        // ② 한글 청크 채점
        var studentKorLines = KoreanInput.Split('/');

        // Pieces are trimmed but empty ones are kept. For example, "a / b /" gives "a", "b" and
        // "".
        var studentKorTexts = studentKorLines.Select(p => p.Trim()).ToArray();

        // The Korean pieces are graded against the reference answers, with "REVIEW" passed as the
        // phase identifier.
        var chunkResults = await _scoringService.JudgeSentenceAsync(
            _courseId,
            sentence.UnitId,
            sentence.SentenceId,
            "REVIEW",
            _expectedChunkCount,
            sentence.GetEngChunks(),
            _currentKorAnswers,
            studentKorTexts);

        // ③ 한글 청크 채점 결과 및 점수 저장
        result.KorChunkResults = chunkResults;

        // Only the first _expectedChunkCount scores are summed, each counted out of 100. Scores of
        // 100, 50 and 0 for three chunks give 150 / 300 = 0.5. With zero expected chunks the ratio
        // is 0.
        double korScoreRatio = _expectedChunkCount > 0
            ? chunkResults.Take(_expectedChunkCount).Sum(r => r.Score) / (_expectedChunkCount * 100.0)
            : 0.0;

        // The combined ratio is half the syntax ratio plus half the Korean ratio. For example, 0.8
        // and 0.5 give 0.65.
        result.KorScoreRatio = korScoreRatio;

        // 구문 50% + 한글 청크 50%
        result.CombinedScoreRatio = result.ScoreRatio * 0.5 + korScoreRatio * 0.5;

        _results.Add(result);

        // "정답" is shown only when the combined ratio reaches 1.0. Otherwise all three ratios are
        // shown as whole percentages.
        StatusText = result.CombinedScoreRatio >= 1.0
            ? "정답! (구문 100%, 해석 100%)"
            : $"점수 {result.CombinedScoreRatio:P0} "
            + $"(구문 {result.ScoreRatio:P0}, 해석 {korScoreRatio:P0})";

        // Keeps the result text visible while input stays blocked.
        await Task.Delay(1500); // 결과 확인 후 다음으로

        _currentSentenceIdx++;
        if (_currentSentenceIdx < _sentences.Count)
        {
            await LoadCurrentSentenceAsync();
            _isAdvancing = false;
        }
        else
        {
            // After the last sentence _isAdvancing stays true, so no further input is accepted
            // here.
            OnNextRequested?.Invoke();
        }
    }

    // ─────────────────────────────────────────────
    // 내부 유틸
    // ─────────────────────────────────────────────

    private bool AllWordsLocked()
    {
        // Returns true when there are no cells, so a sentence with no words can be confirmed at
        // once.
        foreach (var cell in AllCells)
        {
            if (!cell.IsLocked) return false;
        }
        return true;
    }
}
