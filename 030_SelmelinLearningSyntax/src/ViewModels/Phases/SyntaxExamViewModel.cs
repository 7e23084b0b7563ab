/*
 * Runs a sentence-by-sentence syntax exam in which the student cuts each sentence into chunks,
 * labels every chunk with a component, optionally tags the sentence form, and then types a Korean
 * translation per chunk. Word cuts live in a sorted set, and Rebuild turns them into chunk groups,
 * reusing existing groups so their labels and answers survive. ConfirmAsync scores structure at
 * once, starts translation grading in the background and loads the next sentence. After the last
 * sentence it waits for every pending grading task before invoking OnNextRequested.
 * InitializeAsync must run before any command is used, because the plan and cells are only filled
 * by LoadSentence.
 */
using System.Collections.ObjectModel;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Syntax.Services;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Syntax.ViewModels.Phases;

/// <summary>시험 — 버튼을 누르고 눌린 자리에 뜨는 상자에 답하는 흐름.</summary>
public class SyntaxExamViewModel : BaseViewModel
{
    private readonly List<SyntaxSentence> _sentences;
    private readonly int _courseId;
    private readonly int _level;
    private readonly string? _unitTitle;
    private readonly KorAnswersFunc _korAnswers;
    private readonly ISyntaxKorGrader _grader;
    private List<SyntaxKorAnswer> _korAnswersNow = new();
    /// <summary>
    /// Indexes of words followed by a cut, meaning a cut sits in the gap after that word; sorted
    /// ascending so Rebuild can walk them into left-to-right ranges, and a set so toggling the same
    /// gap twice removes the cut.
    /// </summary>
    private readonly SortedSet<int> _cuts = new();
    private readonly List<SyntaxWordCell> _cells = new();
    /// <summary>
    /// Translation grading tasks, one per confirmed sentence; they run while the student moves on
    /// and are awaited together only after the last sentence.
    /// </summary>
    private readonly List<Task> _grading = new();
    private int _idx;
    private SyntaxDemoScript.Plan _plan = null!;
    /// <summary>
    /// True while a confirm is in progress; every input handler returns early on it, so clicks
    /// during the load of the next sentence are ignored.
    /// </summary>
    private bool _isAdvancing;
    public Action? OnNextRequested { get; set; }

    /// <summary>채점된 문장들.</summary>
    public IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult> Results => _results;
    private readonly List<SyntaxSessionService.SyntaxSentenceResult> _results = new();
    public delegate Task<List<SyntaxKorAnswer>> KorAnswersFunc(int sentenceId);

    public SyntaxExamViewModel(List<SyntaxSentence> sentences, int courseId, List<(string Code, string Label)> palette,
        KorAnswersFunc korAnswers, ISyntaxKorGrader grader, int level, string? unitTitle = null)
    {
        _sentences = sentences;
        _courseId = courseId;
        // Levels below 1 are raised to 1; the level also decides the component menus and whether
        // the form row appears, from level 2 up.
        _level = Math.Max(1, level);
        _unitTitle = unitTitle;
        _korAnswers = korAnswers;
        _grader = grader;
        foreach (var (code, label) in palette)
            ComponentButtons.Add(new SyntaxComponentButton { Code = code, Label = label }.WithMenu(_level));

        ToggleCutCommand = new RelayCommand<SyntaxWordCell>(ToggleCut);
        PickGroupCommand = new RelayCommand<SyntaxChunkGroup>(PickGroup);
        ComponentClickCommand = new RelayCommand<SyntaxComponentButton>(OnComponentClick);
        SubClickCommand = new RelayCommand<SyntaxSubItem>(OnSubClick);
        ConfirmCommand = new RelayCommand(async () => await ConfirmAsync(), CanConfirm);
        ToggleGuideCommand = new RelayCommand(() => IsGuideVisible = !IsGuideVisible);
    }

    private string _progressText = "", _counterText = "", _hintText = "";
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }
    public string CounterText { get => _counterText; private set => SetProperty(ref _counterText, value); }
    public string HintText { get => _hintText; private set => SetProperty(ref _hintText, value); }
    public IReadOnlyList<SyntaxGuidePart> HintParts { get; private set; } = Array.Empty<SyntaxGuidePart>();

    /// <summary>가이드가 *지금 어디*를 가리키는가.</summary>
    public SyntaxGuideSpot GuideSpot { get; private set; }

    /// <summary>가이드가 짚는 덩어리. 풍선 꼬리가 이 덩어리를 겨눈다.</summary>
    public SyntaxChunkGroup? GuideTarget { get; private set; }

    /// <summary>
    /// HintParts, GuideTarget and GuideSpot have plain setters, so their change notifications are
    /// raised by hand here after all three are set.
    /// </summary>
    private void SetGuide(SyntaxGuideSpot spot, string text, SyntaxChunkGroup? target = null)
    {
        HintParts = SyntaxGuidePart.Parse(text);
        HintText = string.Concat(HintParts.Select(p => p.Text));
        GuideTarget = target;
        GuideSpot = spot;
        OnPropertyChanged(nameof(HintParts));
        OnPropertyChanged(nameof(GuideTarget));
        OnPropertyChanged(nameof(GuideSpot));
    }

    /// <summary>아직 성분을 안 붙인 첫 덩어리. 덩어리를 묻는 말(<see cref="HintPickFirst"/>)과 함께
    /// 풍선 꼬리가 이 덩어리를 겨누게 한다.</summary>
    private SyntaxChunkGroup? FirstUnlabeled => ChunkGroups.FirstOrDefault(g => !g.IsLocked);

    private const string HintCut = "**단어 사이**를 눌러 「/」로 끊고, 덩어리를 누른 뒤 아래에서 성분을 고르세요.";
    private const string HintPickFirst = "먼저 문장에서 **덩어리**를 누르세요.";

    private bool _isGuideVisible = true;
    /// <summary>가이드 풍선 접기/펼치기.
    /// 가이드의 방향(<see cref="GuideSpot"/>·<see cref="GuideTarget"/>)은 이 토글이 끌지 않는다 — 숨겨진 동안에도 방향은 계속 선다.</summary>
    public bool IsGuideVisible { get => _isGuideVisible; private set { SetProperty(ref _isGuideVisible, value); OnPropertyChanged(nameof(GuideToggleText)); } }
    public string GuideToggleText => IsGuideVisible ? "가이드 숨기기" : "가이드 보기";
    public RelayCommand ToggleGuideCommand { get; }

    private string _doneText = "";
    public string DoneText { get => _doneText; private set => SetProperty(ref _doneText, value); }

    public ObservableCollection<SyntaxChunkGroup> ChunkGroups { get; } = new();
    public ObservableCollection<SyntaxComponentButton> ComponentButtons { get; } = new();

    // 형태 줄(F)은 2단계부터 — 그 전엔 숨는다.
    public bool ShowFormRow => _level >= 2;
    private string _formTagText = "";
    public string FormTagText { get => _formTagText; private set { SetProperty(ref _formTagText, value); OnPropertyChanged(nameof(IsFormTagShown)); } }
    public bool IsFormTagShown => FormTagText.Length > 0;
    public string FormRole => "F";
    public string? FormKind => _formKind;
    private string? _formKind;

    public RelayCommand<SyntaxWordCell> ToggleCutCommand { get; }
    public RelayCommand<SyntaxChunkGroup> PickGroupCommand { get; }
    public RelayCommand<SyntaxComponentButton> ComponentClickCommand { get; }
    public RelayCommand<SyntaxSubItem> SubClickCommand { get; }
    public RelayCommand ConfirmCommand { get; }

    public int CurrentIndex => _idx;
    public int Count => _sentences.Count;
    public IReadOnlyCollection<int> Cuts => _cuts;
    public SyntaxDemoScript.Plan Plan => _plan;

    public async Task InitializeAsync()
    {
        _idx = 0;
        await LoadCurrentAsync();
    }

    private async Task LoadCurrentAsync()
    {
        LoadSentence(_idx);
        // 이 문장에 인정되는 해석. 못 읽으면 빈 것으로 채점한다.
        var sentence = _sentences[_idx];
        // The sentence is shown first and the accepted translations are fetched afterwards; a
        // failed fetch leaves an empty list, so grading still runs against no accepted answers.
        try { _korAnswersNow = await _korAnswers(sentence.SentenceId); }
        catch (Exception ex) { _korAnswersNow = new List<SyntaxKorAnswer>(); AppLog.Warn($"[Syntax] 시험 인정 해석 못 읽음 — 빈 것으로 채점 (문장 {sentence.SentenceId})", ex); }
    }

    private void LoadSentence(int idx)
    {
        var s = _sentences[idx];
        // Builds a fresh plan for this sentence and resets cuts and the form tag, so nothing from
        // the previous sentence carries over.
        _plan = SyntaxDemoScript.Build(s, _unitTitle, _level, true);
        _cuts.Clear();
        _formKind = null; FormTagText = "";

        _cells.Clear();
        for (int w = 0; w < _plan.Words.Length; w++)
            _cells.Add(new SyntaxWordCell { WordIndex = w, Text = _plan.Words[w], HasGap = w < _plan.Words.Length - 1 });
        // Clearing first means Rebuild finds no groups to reuse and builds one unlocked chunk
        // spanning the whole sentence.
        ChunkGroups.Clear();
        Rebuild();

        foreach (var b in ComponentButtons) { b.IsCurrent = false; b.IsCompleted = false; b.IsUnused = false; b.CloseMenu(); }

        ProgressText = StudentHeaderText.Step("2", SyntaxLearningViewModel.StepNames[1]);
        CounterText = $"{idx + 1} / {_sentences.Count}";
        SetGuide(SyntaxGuideSpot.Gap, HintCut);

        RefreshDone();
        ConfirmCommand.RaiseCanExecuteChanged();
    }

    // —— 자르기 ————————————————————————————
    private void ToggleCut(SyntaxWordCell? cell)
    {
        // The cell's WordIndex is used as the gap after that word, so a cell without a gap cannot
        // hold a cut.
        if (cell == null || _isAdvancing || !cell.HasGap) return;
        if (!_cuts.Remove(cell.WordIndex)) _cuts.Add(cell.WordIndex);
        Rebuild();
        RefreshDone();
        ConfirmCommand.RaiseCanExecuteChanged();
    }

    private void Rebuild()
    {
        // Current groups keyed by their first and last word index; groups never overlap, so each
        // key is unique.
        var existing = ChunkGroups.ToDictionary(g => (g.Cells[0].WordIndex, g.Cells[^1].WordIndex), g => g);
        var ranges = new List<(int Start, int End)>();
        int start = 0;
        // Each cut closes a range at its word and starts the next after it. With 5 words and cuts
        // {1,3}: (0,1), (2,3), then the tail (4,4).
        foreach (var cut in _cuts) { ranges.Add((start, cut)); start = cut + 1; }
        ranges.Add((start, _cells.Count - 1));

        var target = new List<SyntaxChunkGroup>();
        foreach (var (st, en) in ranges)
        {
            // A range matching an existing group keeps that group with its label and answer; only
            // new ranges get a fresh group whose cells are unlocked and cleared.
            if (!existing.TryGetValue((st, en), out var group))
            {
                group = new SyntaxChunkGroup();
                for (int w = st; w <= en; w++) group.Cells.Add(_cells[w]);
                foreach (var c in group.Cells) { c.IsLocked = false; c.FixedLabel = null; c.IsSelected = false; }
            }
            target.Add(group);
        }

        foreach (var c in _cells)
        {
            var state = _cuts.Contains(c.WordIndex);
            // IsSlashDrawn is true only for a slash that was already there before this pass and is
            // still cut, so a slash added just now has HasSlash set but IsSlashDrawn false.
            c.IsSlashDrawn = c.HasSlash && state; c.HasSlash = state;
        }

        SyncGroups(target);
        UpdateBoxes();
    }

    /// <summary>
    /// Edits ChunkGroups in place to match the target order instead of replacing it, so unchanged
    /// groups keep their position in the collection. From [A,B,C] to [A,D,C]: D is inserted at 1,
    /// then B is removed, leaving [A,D,C].
    /// </summary>
    private void SyncGroups(List<SyntaxChunkGroup> target)
    {
        for (int i = 0; i < target.Count; i++)
        {
            if (i < ChunkGroups.Count && ReferenceEquals(ChunkGroups[i], target[i])) continue;
            int existing = -1;
            for (int k = i + 1; k < ChunkGroups.Count; k++) if (ReferenceEquals(ChunkGroups[k], target[i])) { existing = k; break; }
            if (existing >= 0)
            {
                // Removes only the groups standing between position i and the place where the
                // target group was found later.
                for (int rem = existing - 1; rem >= i; rem--) ChunkGroups.RemoveAt(rem);
            }
            else ChunkGroups.Insert(i, target[i]);
        }
        while (ChunkGroups.Count > target.Count) ChunkGroups.RemoveAt(ChunkGroups.Count - 1);
    }

    // —— 덩어리 고르기 → 성분 고르기(이끔) —————————
    private SyntaxChunkGroup? Picked => ChunkGroups.FirstOrDefault(g => g.IsPicked);

    /// <summary>
    /// Picking clears any other pick and closes all menus. A locked group is unlocked when picked,
    /// so relabelling means picking the chunk again, and picking an already picked group only
    /// releases it.
    /// </summary>
    private void PickGroup(SyntaxChunkGroup? g)
    {
        if (g == null || _isAdvancing) return;
        bool wasPicked = g.IsPicked;

        foreach (var x in ChunkGroups) { x.IsPicked = false; x.IsSpotlit = false; }
        foreach (var b in ComponentButtons) b.CloseMenu();
        if (g.IsLocked) Unlock(g);

        if (wasPicked) { UpdateBoxes(); return; }   // 다시 누르면 선택만 푼다

        g.IsPicked = true;
        g.IsSpotlit = true;
        SetGuide(SyntaxGuideSpot.Buttons, "아래에서 이 덩어리의 **성분**을 고르세요.", g);
        UpdateBoxes();
        ConfirmCommand.RaiseCanExecuteChanged();
    }

    private static void Unlock(SyntaxChunkGroup g)
    {
        g.IsLocked = false;
        g.IsLabeled = false;
        g.Label = null;
        g.Kind = "";
        g.Symbol = null;
        foreach (var c in g.Cells) { c.IsLocked = false; c.FixedLabel = null; }
    }

    private void OnComponentClick(SyntaxComponentButton? btn)
    {
        if (btn == null || _isAdvancing) return;
        // The open state is read before every menu is closed, so clicking the button of an open
        // menu ends with it closed.
        var wasOpen = btn.IsOpen;
        foreach (var b in ComponentButtons) b.CloseMenu();

        // F는 덩어리에 붙이는 게 아니라 문장 전체의 형태 — 하위 항목만 연다.
        if (btn.Code == "F") { if (!wasOpen && btn.HasSubs) btn.IsOpen = true; return; }

        var g = Picked;
        // A component click with nothing picked points the guide at the first unlabelled chunk
        // instead of applying anything.
        if (g == null) { SetGuide(SyntaxGuideSpot.Chunk, HintPickFirst, FirstUnlabeled); return; }

        if (btn.HasSubs) { if (!wasOpen) btn.IsOpen = true; return; }  // 하위 항목으로
        Apply(g, btn.Code, "");
    }

    private void OnSubClick(SyntaxSubItem? sub)
    {
        if (sub == null || _isAdvancing) return;
        foreach (var b in ComponentButtons) b.CloseMenu();

        // A form sub-item sets the sentence form and returns without touching any chunk.
        if (sub.Code == "F") { _formKind = sub.Kind; FormTagText = SyntaxSentenceForm.LabelOf(sub.Kind); return; }

        var g = Picked;
        if (g == null) { SetGuide(SyntaxGuideSpot.Chunk, HintPickFirst, FirstUnlabeled); return; }
        // The OBJ_C sub-kind is stored under role OC; every other sub-item keeps its button's code
        // as the role.
        var role = sub.Kind == "OBJ_C" ? "OC" : sub.Code;
        Apply(g, role, sub.Kind);
    }

    /// <summary>
    /// Locks the group under the given role, drops its pick and spotlight, and writes the role onto
    /// each cell.
    /// </summary>
    private void Apply(SyntaxChunkGroup g, string role, string kind)
    {
        g.Label = role; g.Kind = kind;
        g.Symbol = SyntaxChunkKind.Symbol(role, kind);
        g.IsPicked = false; g.IsSpotlit = false;
        g.IsLocked = true;
        g.IsLabeled = true;
        foreach (var c in g.Cells) { c.IsSelected = false; c.IsLocked = true; c.FixedLabel = role; }
        RefreshDone();
        UpdateBoxes();
        ConfirmCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// An empty group list counts as not done, so boxes and confirm stay off until at least one
    /// chunk exists.
    /// </summary>
    private bool AllLocked => ChunkGroups.Count > 0 && ChunkGroups.All(g => g.IsLocked);

    private void RefreshDone() => DoneText = $"{ChunkGroups.Count(g => g.IsLocked)}개 붙임";

    /// <summary>
    /// Answer boxes appear only when every chunk is labelled; unlocking any chunk hides them all
    /// again.
    /// </summary>
    private void UpdateBoxes()
    {
        bool allDone = AllLocked;
        bool wasOpen = ChunkGroups.Any(g => g.ShowBox);
        foreach (var g in ChunkGroups) g.ShowBox = allDone;

        if (allDone)
        {
            // Guides to the first chunk with a blank answer, or the first chunk if none is blank;
            // focus is only moved when the boxes have just opened, so the caret is not pulled away
            // while typing.
            var firstEmpty = ChunkGroups.FirstOrDefault(g => g.Answer.Trim().Length == 0) ?? ChunkGroups[0];
            SetGuide(SyntaxGuideSpot.Box, "덩어리마다 **우리말 해석**을 쓰고 [확인 →]을 누르세요.", firstEmpty);
            if (!wasOpen) firstEmpty.RequestFocus();
        }
        else if (wasOpen || GuideSpot == SyntaxGuideSpot.Buttons)
        {
            // When the boxes have just closed or the guide was pointing at the buttons, and
            // nothing is picked, the guide goes back to cutting and the first unlabelled chunk.
            if (Picked == null) SetGuide(SyntaxGuideSpot.Chunk, HintCut, FirstUnlabeled);
        }
    }

    /// <summary>
    /// A blank answer is flagged and refocused; otherwise focus moves to the next chunk. On the
    /// last chunk every blank is flagged and the first one focused, and only when none remain is
    /// confirm run.
    /// </summary>
    public void Enter(SyntaxChunkGroup g)
    {
        if (_isAdvancing || !g.ShowBox) return;
        if (g.Answer.Trim().Length == 0) { g.IsEmpty = true; g.RequestFocus(); return; }

        var i = ChunkGroups.IndexOf(g);
        if (i >= 0 && i < ChunkGroups.Count - 1) { ChunkGroups[i + 1].RequestFocus(); return; }

        var empties = ChunkGroups.Where(x => x.Answer.Trim().Length == 0).ToList();
        if (empties.Count > 0) { foreach (var x in empties) x.IsEmpty = true; empties[0].RequestFocus(); return; }

        if (CanConfirm()) ConfirmCommand.Execute(null);
    }

    public void AnswerChanged() => ConfirmCommand.RaiseCanExecuteChanged();

    /// <summary>
    /// Confirm needs no advance in progress, all chunks locked, and a non-blank answer for every
    /// chunk.
    /// </summary>
    private bool CanConfirm() => !_isAdvancing && AllLocked && ChunkGroups.All(g => g.Answer.Trim().Length > 0);

    public List<SyntaxSessionService.StudentChunk> StudentChunks() =>
        ChunkGroups.Select(g => new SyntaxSessionService.StudentChunk
        {
            WordIndices = g.Cells.Select(c => c.WordIndex).ToList(),
            ComponentCode = g.Label ?? "",
            Kind = g.Kind,
        }).ToList();

    /// <summary>
    /// The flag is set before any await so a second confirm cannot start. Plan and answers are
    /// captured before LoadCurrentAsync replaces them, since the next sentence clears and rebuilds
    /// the groups.
    /// </summary>
    private async Task ConfirmAsync()
    {
        if (!CanConfirm()) return;
        _isAdvancing = true;
        ConfirmCommand.RaiseCanExecuteChanged();
        try
        {
            var s = _sentences[_idx];
            var plan = _plan;
            // Structure is scored synchronously here; the translation score is filled into the
            // same result object later by GradeKorAsync.
            var result = SyntaxSessionService.JudgeSentence(plan, s.SentenceId, StudentChunks(), _formKind);
            _results.Add(result);
            _grading.Add(GradeKorAsync(s, plan, result, ChunkGroups.Select(g => g.Answer.Trim()).ToArray(), _korAnswersNow));

            _idx++;
            if (_idx < _sentences.Count) { await LoadCurrentAsync(); return; }

            SetGuide(SyntaxGuideSpot.None, "");
            // Translation grading was not awaited per sentence, so the scores are only complete
            // once every task has finished.
            await Task.WhenAll(_grading);   // 해석 채점이 모두 끝나길 기다린다.
            OnNextRequested?.Invoke();
        }
        finally { _isAdvancing = false; ConfirmCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>학생의 해석을 덩어리마다 채점한다.</summary>
    private async Task GradeKorAsync(SyntaxSentence sentence, SyntaxDemoScript.Plan plan, SyntaxSessionService.SyntaxSentenceResult result, string[] studentParts, List<SyntaxKorAnswer> korAnswers)
    {
        // The chunk count comes from the plan, not from the student's own chunking, so a student
        // with a different count is still graded against the planned chunks.
        int expected = plan.Chunks.Length;
        // 해석을 덩어리에 맞춰 나누어 넘긴다.
        var korParts = SyntaxSessionService.PairKorParts(result, studentParts);
        try
        {
            var attempt = await _grader.JudgeSentenceAsync(_courseId, sentence.UnitId, sentence.SentenceId, "-", expected, sentence.GetEngChunks(), korAnswers, korParts);
            // Each chunk scores up to 100, so the ratio is the sum over the planned chunks divided
            // by chunks times 100. Three chunks scoring 100, 50 and 0 give 150/300 = 0.5; no
            // planned chunks gives 0.
            double ratio = expected > 0 ? attempt.Take(expected).Sum(r => r.Score) / (expected * 100d) : 0;
            result.KorChunkResults = attempt; result.KorScoreRatio = ratio;
        }
        catch (Exception ex)
        {
            // 실패하면 0점 — 학생의 입력은 그대로 남긴다.
            AppLog.Warn($"[Syntax] 시험 해석 채점 실패 — 0점으로 (문장 {sentence.SentenceId})", ex);
            // One empty result per planned chunk, each carrying the student's paired input where
            // one exists.
            result.KorChunkResults = Enumerable.Range(0, expected).Select(i => new SyntaxKorChunkResult { ChunkIdx = i, StudentInput = i < korParts.Length ? korParts[i] : null }).ToList(); result.KorScoreRatio = 0;
        }
        // 합산 50:50 — 구조와 해석을 반씩.
        result.CombinedScoreRatio = result.ScoreRatio * 0.5 + result.KorScoreRatio * 0.5;
    }

    // —— 미리보기 상태 ——————————————
    public void ApplyPreviewState(int[] cuts, (string Role, string Kind)[]? roles = null, string[]? answers = null, int picked = -1, string? formKind = null)
    {
        // Reloads the current sentence, then replays the given state through the normal handlers.
        // Cuts outside the valid gaps are skipped and duplicates fall into the set.
        LoadSentence(_idx);
        foreach (int c in cuts) if (c >= 0 && c < _cells.Count - 1) _cuts.Add(c);
        Rebuild();
        if (roles != null)
            for (int i = 0; i < roles.Length && i < ChunkGroups.Count; i++) Apply(ChunkGroups[i], roles[i].Role, roles[i].Kind);
        if (answers != null)
            for (int i = 0; i < answers.Length && i < ChunkGroups.Count; i++) ChunkGroups[i].Answer = answers[i];
        // Picking goes through PickGroup, so a picked index that already had a role loses it
        // again.
        if (picked >= 0 && picked < ChunkGroups.Count) PickGroup(ChunkGroups[picked]);
        if (formKind != null) { _formKind = formKind; FormTagText = SyntaxSentenceForm.LabelOf(formKind); }
        RefreshDone();
        ConfirmCommand.RaiseCanExecuteChanged();
    }
}
