/*
 * Runs a sentence-analysis exam one sentence at a time: the student cuts the word row into chunks,
 * labels each chunk with a component, optionally picks a sentence-level form, and then types a
 * Korean translation for each chunk. Every cut, pick or label passes through Rebuild, SyncGroups,
 * Apply and UpdateBoxes, which keep ChunkGroups, the word cells and the guide arrow consistent.
 * Confirming first judges the structure with ReadingSyntaxRule, then starts translation grading in
 * the background and loads the next sentence straight away. After the last sentence it waits for
 * all grading tasks before invoking OnNextRequested, so Results holds finished scores by then.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Reading.Services;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    #region 문장분석 활동
    
    /// <summary>
    /// 문장분석 시험 — 문장을 덩어리로 끊어 성분을 붙이고, 덩어리마다 우리말 해석을 써서 채점한다.
    /// </summary>
    public class ReadingStep6_2SyntaxExamViewModel : BaseViewModel
    {        
        #region 0. 필드
        
        /// <summary>
        /// Sentences in exam order; _idx indexes into this list, so it must be non-empty before
        /// InitializeAsync runs.
        /// </summary>
        private readonly List<SyntaxSentence> _sentences;
        private readonly int _courseId;
        /// <summary>
        /// 이 유닛의 레벨(최소 1). 버튼 메뉴 구성과 형태 줄 표시에 쓴다.
        /// </summary>
        private readonly int _level;
        /// <summary>
        /// 이 유닛의 제목. 문장 계획을 만들 때 넘긴다.
        /// </summary>
        private readonly string? _unitTitle;
        private readonly KorAnswersFunc _korAnswers;
        private readonly ISyntaxKorGrader _grader;
        /// <summary>
        /// Index of the sentence on screen; ConfirmAsync increments it only after the current
        /// result has been recorded.
        /// </summary>
        private int _idx;
        /// <summary>
        /// Plan for the current sentence, rebuilt by LoadSentence; its Words drive the cells and
        /// its Chunks count sets how many translation results grading expects.
        /// </summary>
        private ReadingSyntaxScript.Plan? _plan;
        /// <summary>
        /// True while ConfirmAsync runs; every input handler returns early on it, so nothing can
        /// change chunks while the next sentence loads.
        /// </summary>
        private bool _isAdvancing;
        /// <summary>
        /// 문장 전체에 붙는 형태(F) 선택 — 안 골랐으면 null.
        /// </summary>
        private string? _formKind;
        private const string HintCut =
            "**단어 사이**를 눌러 「/」로 끊고, 덩어리를 누른 뒤 아래에서 성분을 고르세요.";
        private const string HintPickFirst =
            "먼저 문장에서 **덩어리**를 누르세요.";

        /// <summary>
        /// Invoked once, after the last sentence is confirmed and all translation grading has
        /// finished.
        /// </summary>
        public Action? OnNextRequested { get; set; }
        /// <summary>
        /// One result per confirmed sentence, in confirmation order; translation fields are filled
        /// in later by GradeKorAsync.
        /// </summary>
        public IReadOnlyList<ReadingSyntaxRule.ReadingSyntaxSentenceResult> Results => _results;
        private readonly List<ReadingSyntaxRule.ReadingSyntaxSentenceResult> _results = new();
        /// <summary>
        /// Accepted translations for the current sentence; reassigned (not mutated) on each load,
        /// so a list already handed to a grading task stays unchanged.
        /// </summary>
        private List<SyntaxKorAnswer> _korAnswersNow = new();
        /// <summary>
        /// Word indexes after which the row is split, kept sorted so Rebuild can walk them left to
        /// right.
        /// </summary>
        private readonly SortedSet<int> _cuts = new();
        private readonly List<ReadingSyntaxWordCell> _cells = new();
        /// <summary>
        /// Pending translation-grading tasks, one per confirmed sentence, awaited together at the
        /// end.
        /// </summary>
        private readonly List<Task> _grading = new();
        #endregion
        
        #region 1. 도우미
        
        private string _counterText = string.Empty;
        private string _hintText = string.Empty;
        public IReadOnlyList<ReadingSyntaxGuidePart> HintParts { get; private set; } = Array.Empty<ReadingSyntaxGuidePart>();
        private bool _isGuideVisible = true;
        private string _doneText = string.Empty;
        public ObservableCollection<ReadingSyntaxChunkGroup> ChunkGroups { get; } = new();
        /// <summary>
        /// 지금 가이드의 화살이 가리키는 자리와 덩어리.
        /// </summary>
        public ReadingSyntaxGuideSpot GuideSpot { get; private set; }
        public ReadingSyntaxChunkGroup? GuideTarget { get; private set; }
        public ObservableCollection<ReadingSyntaxComponentButton> ComponentButtons { get; } = new();
        private string _formTagText = string.Empty;
        /// <summary>
        /// Level is clamped to at least 1; each palette entry becomes one component button whose
        /// menu depends on that level, and ConfirmCommand is gated by CanConfirm.
        /// </summary>
        public ReadingStep6_2SyntaxExamViewModel(
            List<SyntaxSentence> sentences, int courseId,
            List<(string Code, string Label)> palette,
            KorAnswersFunc korAnswers, ISyntaxKorGrader grader, int level,
            string? unitTitle = null)
        {
            _sentences = sentences;
            _courseId = courseId;
            _level = Math.Max(1, level);
            _unitTitle = unitTitle;
            _korAnswers = korAnswers;
            _grader = grader;

            // 팔레트마다 성분 버튼을 레벨에 맞는 메뉴와 함께 만든다.
            foreach (var (code, label) in palette)
                ComponentButtons.Add(new ReadingSyntaxComponentButton { Code = code, Label = label }.WithMenu(_level));

            ToggleCutCommand = new RelayCommand<ReadingSyntaxWordCell>(ToggleCut);
            PickGroupCommand = new RelayCommand<ReadingSyntaxChunkGroup>(PickGroup);
            ComponentClickCommand = new RelayCommand<ReadingSyntaxComponentButton>(OnComponentClick);
            SubClickCommand = new RelayCommand<ReadingSyntaxSubItem>(OnSubClick);
            ConfirmCommand = new RelayCommand(async () => await ConfirmAsync(), CanConfirm);
            ToggleGuideCommand = new RelayCommand(() => IsGuideVisible = !IsGuideVisible);
        }        
        #endregion

        #region 2. 세부 참조
        #region 2.1 가이드
        public string CounterText
        {
            get => _counterText;
            private set => SetProperty(ref _counterText, value);
        }
        public string HintText
        {
            get => _hintText;
            private set => SetProperty(ref _hintText, value);
        }
        /// <summary>
        /// HintParts, GuideTarget and GuideSpot have plain setters, so change notifications are
        /// raised here by hand; HintText is the parts' text joined into one string.
        /// </summary>
        private void SetGuide(ReadingSyntaxGuideSpot spot, string text,
            ReadingSyntaxChunkGroup? target = null)
        {
            HintParts = ReadingSyntaxGuidePart.Parse(text);
            HintText = string.Concat(HintParts.Select(p => p.Text));
            GuideTarget = target;
            GuideSpot = spot;
            OnPropertyChanged(nameof(HintParts));
            OnPropertyChanged(nameof(GuideTarget));
            OnPropertyChanged(nameof(GuideSpot));
        }
        /// <summary>첫 번째 미붙임 덩어리.</summary>
        private ReadingSyntaxChunkGroup? FirstUnlabeled => ChunkGroups.FirstOrDefault(g => !g.IsLocked);
        #endregion

        #region 2.2 가이드(숨기기·보기)
        /// <summary>
        /// 가이드 숨기기·보기.
        /// </summary>
        public bool IsGuideVisible
        {
            get => _isGuideVisible;
            private set
            {
                SetProperty(ref _isGuideVisible, value);
                OnPropertyChanged(nameof(GuideToggleText));
            }
        }
        public string GuideToggleText => IsGuideVisible ? "가이드 숨기기" : "가이드 보기";
        public RelayCommand ToggleGuideCommand { get; }
        public string DoneText
        {
            get => _doneText;
            private set => SetProperty(ref _doneText, value);
        }
        /// <summary>
        /// The form row is shown only from level 2 upward.
        /// </summary>
        public bool ShowFormRow => _level >= 2;
        public string FormTagText
        {
            get => _formTagText;
            private set { SetProperty(ref _formTagText, value); OnPropertyChanged(nameof(IsFormTagShown)); }
        }
        public bool IsFormTagShown => FormTagText.Length > 0;

        /// <summary>F — 형태 버튼의 코드.</summary>
        public string FormRole => "F";
        /// <summary>선택한 형태 종류 — 안 골랐으면 null.</summary>
        public string? FormKind => _formKind;
        public RelayCommand<ReadingSyntaxWordCell> ToggleCutCommand { get; }
        public RelayCommand<ReadingSyntaxChunkGroup> PickGroupCommand { get; }
        public RelayCommand<ReadingSyntaxComponentButton> ComponentClickCommand { get; }
        /// <summary>세부 항목(<see cref="ReadingSyntaxSubItem"/>) 누름.</summary>
        public RelayCommand<ReadingSyntaxSubItem> SubClickCommand { get; }
        public RelayCommand ConfirmCommand { get; }
        #endregion

        public int CurrentIndex => _idx;
        public int Count => _sentences.Count;
        /// <summary>끊은 자리(단어 번호) — UI가 선(<see cref="ReadingSyntaxWordCell.HasSlash"/>)을 그릴 때 참조.</summary>
        public IReadOnlyCollection<int> Cuts => _cuts;
        public ReadingSyntaxScript.Plan? Plan => _plan;
        #endregion

        #region 3. 엔진
        /// <summary>
        /// Restarts from the first sentence; callers await this before the view is used.
        /// </summary>
        public async Task InitializeAsync()
        {
            _idx = 0;
            await LoadCurrentAsync();
        }
        /// <summary>
        /// The sentence is drawn synchronously first, so the screen updates before the accepted
        /// translations arrive.
        /// </summary>
        private async Task LoadCurrentAsync()
        {
            LoadSentence(_idx);
            var s = _sentences[_idx];
            try
            {
                _korAnswersNow = await _korAnswers(s.SentenceId);
            }
            catch (Exception ex)
            {
                // 해석 정답을 못 읽으면 빈 목록으로 채점한다 — 진행은 막지 않고 이유만 남긴다.
                _korAnswersNow = new List<SyntaxKorAnswer>();
                AppLog.Warn($"[ReadingSyntax] 시험 인정 해석 못 읽음 — 빈 것으로 채점 (문장 {s.SentenceId})", ex);
            }
        }
        /// <summary>
        /// Resets every per-sentence state: cuts, form choice, cells, chunks and button highlights.
        /// The last word gets no gap, so it can never be cut after and the final chunk is never
        /// empty.
        /// </summary>
        private void LoadSentence(int idx)
        {
            var s = _sentences[idx];
            _plan = ReadingSyntaxScript.Build(s, _unitTitle, _level, true);
            _cuts.Clear();
            _formKind = null;
            FormTagText = "";
            _cells.Clear();
            for (int i = 0; i < _plan.Words.Length; i++)
                _cells.Add(new ReadingSyntaxWordCell
                {
                    WordIndex = i,
                    Text = _plan.Words[i],
                    HasGap = i < _plan.Words.Length - 1,
                });
            // Clearing before Rebuild leaves nothing to reuse, so every chunk of a new sentence
            // starts fresh.
            ChunkGroups.Clear();
            Rebuild();

            foreach (var c in ComponentButtons)
            {
                c.IsCurrent = false;
                c.IsCompleted = false;
                c.IsUnused = false;
                c.CloseMenu();
            }

            CounterText = $"{idx + 1} / {_sentences.Count}";
            SetGuide(ReadingSyntaxGuideSpot.Gap, HintCut);
            RefreshDone();
            ConfirmCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Clicking a gap toggles the cut after that word: Remove returns false when no cut was
        /// there, and then the cut is added.
        /// </summary>
        private void ToggleCut(ReadingSyntaxWordCell? cell)
        {
            if (cell is null || _isAdvancing || !cell.HasGap) return;
            if (!_cuts.Remove(cell.WordIndex))
                _cuts.Add(cell.WordIndex);
            Rebuild();
            RefreshDone();
            ConfirmCommand.RaiseCanExecuteChanged();
        }

        /// <summary>끊은 자리로 덩어리를 다시 만든다.</summary>
        private void Rebuild()
        {
            // 같은 구간이면 같은 덩어리 인스턴스를 이어 받는다 — 붙인 성분과 해석이 지워지지 않게.
            var keep = ChunkGroups.ToDictionary(g => (g.Cells[0].WordIndex, g.Cells[^1].WordIndex));
            var bounds = new List<(int From, int To)>();
            int start = 0;
            foreach (var cut in _cuts)
            {
                bounds.Add((start, cut));
                start = cut + 1;
            }
            bounds.Add((start, _cells.Count - 1));

            var target = new List<ReadingSyntaxChunkGroup>();
            foreach (var (from, to) in bounds)
            {
                if (!keep.TryGetValue((from, to), out var g))
                {
                    g = new ReadingSyntaxChunkGroup();
                    for (int i = from; i <= to; i++) g.Cells.Add(_cells[i]);
                    // 새로 생긴 덩어리면 칸 상태를 처음으로 되돌린다.
                    foreach (var cell in g.Cells)
                    {
                        cell.IsLocked = false;
                        cell.FixedLabel = null;
                        cell.IsSelected = false;
                    }
                }
                target.Add(g);
            }

            // IsSlashDrawn uses HasSlash from before this pass, so it is true only for a cut that
            // already existed; a cut added just now has HasSlash true but IsSlashDrawn false.
            foreach (var cell in _cells)
            {
                bool cut = _cuts.Contains(cell.WordIndex);
                cell.IsSlashDrawn = cell.HasSlash & cut;
                cell.HasSlash = cut;
            }

            SyncGroups(target);
            UpdateBoxes();
        }

        /// <summary>컬렉션을 목표 순서로 맞추다 — 인스턴스가 그대로면 건드리지 않는다(스포트라이트 유지).</summary>
        private void SyncGroups(List<ReadingSyntaxChunkGroup> target)
        {
            for (int i = 0; i < target.Count; i++)
            {
                if (i < ChunkGroups.Count && ReferenceEquals(ChunkGroups[i], target[i])) continue;
                int found = -1;
                for (int j = i + 1; j < ChunkGroups.Count; j++)
                    if (ReferenceEquals(ChunkGroups[j], target[i]))
                    {
                        found = j;
                        break;
                    }
                if (found >= 0)
                {
                    for (int j = found - 1; j >= i; j--) ChunkGroups.RemoveAt(j);
                }
                else
                {
                    ChunkGroups.Insert(i, target[i]);
                }
            }
            // Whatever is left past the target length is stale and is dropped from the end.
            while (ChunkGroups.Count > target.Count)
                ChunkGroups.RemoveAt(ChunkGroups.Count - 1);
        }

        /// <summary>지금 고른 덩어리(없으면 null).</summary>
        private ReadingSyntaxChunkGroup? Picked => ChunkGroups.FirstOrDefault(g => g.IsPicked);

        /// <summary>
        /// Picking is exclusive: every group is cleared first. Clicking the picked group again only
        /// unpicks it. A labeled group is not picked (Apply clears IsPicked), so clicking it
        /// unlocks it and picks it for relabeling.
        /// </summary>
        private void PickGroup(ReadingSyntaxChunkGroup? g)
        {
            if (g is null || _isAdvancing) return;
            bool wasPicked = g.IsPicked;
            foreach (var x in ChunkGroups)
            {
                x.IsPicked = false;
                x.IsSpotlit = false;
            }
            foreach (var c in ComponentButtons) c.CloseMenu();
            // 이미 붙인 덩어리를 다시 누르면 풀어서 고칠 수 있게 한다.
            if (g.IsLocked) Unlock(g);
            if (wasPicked)
            {
                UpdateBoxes();
                return;
            }
            g.IsPicked = true;
            g.IsSpotlit = true;
            SetGuide(ReadingSyntaxGuideSpot.Buttons, "아래에서 이 덩어리의 **성분**을 고르세요.", target: g);
            UpdateBoxes();
            ConfirmCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Reverses Apply on the group and its cells; the typed answer is kept.
        /// </summary>
        private static void Unlock(ReadingSyntaxChunkGroup g)
        {
            g.IsLocked = false;
            g.IsLabeled = false;
            g.Label = null;
            g.Kind = "";
            g.Symbol = null;
            foreach (var c in g.Cells)
            {
                c.IsLocked = false;
                c.FixedLabel = null;
            }
        }

        /// <summary>
        /// 성분 버튼 누름 — 세부 항목이 있으면 메뉴를 열고, 없으면 고른 덩어리에 그 성분을 바로 붙인다.
        /// </summary>
        private void OnComponentClick(ReadingSyntaxComponentButton? btn)
        {
            // wasOpen is read before all menus close, so clicking an open button closes its menu
            // rather than reopening it.
            if (btn is null || _isAdvancing) return;
            bool wasOpen = btn.IsOpen;
            foreach (var c in ComponentButtons) c.CloseMenu();

            // 형태(F)는 덩어리가 아니라 문장에 붙으므로 메뉴만 연다.
            if (btn.Code == "F")
            {
                if (!wasOpen && btn.HasSubs) btn.IsOpen = true;
                return;
            }
            // For every other button a chunk must be picked first; otherwise the guide arrow
            // points at the first unlabeled chunk.
            var picked = Picked;
            if (picked is null)
            {
                SetGuide(ReadingSyntaxGuideSpot.Chunk, HintPickFirst, target: FirstUnlabeled);
                return;
            }
            if (btn.HasSubs)
            {
                if (!wasOpen) btn.IsOpen = true;
                return;
            }
            Apply(picked, btn.Code, "");
        }

        private void OnSubClick(ReadingSyntaxSubItem? sub)
        {
            if (sub is null || _isAdvancing) return;
            foreach (var c in ComponentButtons) c.CloseMenu();

            // 형태 — 덩어리 붙이기가 아니라 문장 정보로 남는다(다시 누르면 바꿈).
            if (sub.Code == "F")
            {
                // The form is stored per sentence, not per chunk; picking another form replaces
                // it, and confirm availability does not depend on it.
                _formKind = sub.Kind;
                FormTagText = ReadingSyntaxSentenceForm.LabelOf(sub.Kind);
                return;
            }
            var picked = Picked;
            if (picked is null)
            {
                SetGuide(ReadingSyntaxGuideSpot.Chunk, HintPickFirst, target: FirstUnlabeled);
                return;
            }
            // 목적보어 세부 항목은 OC 성분으로 붙인다.
            string role = sub.Kind == "OBJ_C"
                ? "OC"
                : sub.Code;
            // For OBJ_C the role becomes OC, but the sub's Kind is still passed through as the
            // chunk kind.
            Apply(picked, role, sub.Kind);
        }

        /// <summary>성분이 붙으면 잠긴다 — 붙인 뒤에도 풀 수 있다(Unlock 참고).</summary>
        private void Apply(ReadingSyntaxChunkGroup g, string role, string kind)
        {
            g.Label = role;
            g.Kind = kind;
            g.Symbol = ReadingSyntaxChunkKind.Symbol(role, kind);
            g.IsPicked = false;
            g.IsSpotlit = false;
            g.IsLocked = true;
            g.IsLabeled = true;
            foreach (var c in g.Cells)
            {
                c.IsSelected = false;
                c.IsLocked = true;
                c.FixedLabel = role;
            }
            RefreshDone();
            UpdateBoxes();
            ConfirmCommand.RaiseCanExecuteChanged();
        }
        #endregion

        #region 4. 해석 칸(흰색 네모)
        /// <summary>
        /// False for an empty chunk list, so the boxes never open before any chunk exists.
        /// </summary>
        private bool AllLocked => ChunkGroups.Count > 0 && ChunkGroups.All(g => g.IsLocked);
        private void RefreshDone()
        {
            DoneText = $"{ChunkGroups.Count(g => g.IsLocked)}개 붙임";
        }

        /// <summary>
        /// The boxes open or close for all chunks at once. They open only when every chunk is
        /// labeled, and unlocking any chunk closes them all again.
        /// </summary>
        private void UpdateBoxes()
        {
            // 모든 덩어리에 성분이 붙었을 때만 해석 칸을 연다.
            bool allLocked = AllLocked;
            bool wasOpen = ChunkGroups.Any(g => g.ShowBox);
            foreach (var g in ChunkGroups) g.ShowBox = allLocked;
            if (allLocked)
            {
                // 아직 비운 칸 중 제일 앞 것에 화살을 둔다.
                var target = ChunkGroups.FirstOrDefault(g => g.Answer.Trim().Length == 0) ?? ChunkGroups[0];
                SetGuide(ReadingSyntaxGuideSpot.Box,
                    "덩어리마다 **우리말 해석**을 쓰고 [확인 →]을 누르세요.", target: target);
                // 칸이 처음 열린 순간에만 포커스를 준다.
                if (!wasOpen)
                    target.RequestFocus();
            }
            else if (wasOpen || GuideSpot == ReadingSyntaxGuideSpot.Buttons)
            {
                // 칸이 닫혔거나 버튼 차례였으면 덩어리 고르기 안내로 돌린다.
                if (Picked is null) SetGuide(ReadingSyntaxGuideSpot.Chunk, HintCut, target: FirstUnlabeled);
            }
        }

        /// <summary>해석 칸의 엔터 누름 — 다음 칸으로 가고, 마지막 칸에서 누르면 바로 채점한다.</summary>
        public void Enter(ReadingSyntaxChunkGroup g)
        {
            // Ignored while advancing or while the boxes are closed.
            if (_isAdvancing || !g.ShowBox) return;
            if (g.Answer.Trim().Length == 0)
            {
                // 빈 칸은 표시하고 그 칸에 머문다.
                g.IsEmpty = true;
                g.RequestFocus();
                return;
            }
            int idx = ChunkGroups.IndexOf(g);
            // From any box but the last, Enter moves to the next box even if earlier boxes are
            // still blank.
            if (idx >= 0 && idx < ChunkGroups.Count - 1) ChunkGroups[idx + 1].RequestFocus();
            else
            {
                // 마지막 칸이면 비운 칸이 있는지 보고 — 있으면 표시하고 첫 빈 칸으로 간다.
                var firstEmpty = ChunkGroups.Where(x => x.Answer.Trim().Length == 0).ToList();
                if (firstEmpty.Count > 0)
                {
                    foreach (var x in firstEmpty) x.IsEmpty = true;
                    firstEmpty[0].RequestFocus();
                    return;
                }
                if (CanConfirm()) ConfirmCommand.Execute(null);
            }
        }

        /// <summary>
        /// Called by the view when an answer is edited, so the confirm button re-checks whether
        /// every box is filled.
        /// </summary>
        public void AnswerChanged() => ConfirmCommand.RaiseCanExecuteChanged();

        /// <summary>
        /// Confirm needs every chunk labeled and every trimmed answer non-empty, and no confirm
        /// already running.
        /// </summary>
        private bool CanConfirm()
        {
            if (_isAdvancing) return false;
            return AllLocked && ChunkGroups.All(g => g.Answer.Trim().Length > 0);
        }
        #endregion

        #region 5. 화살(다 붙이고 한 번에 채점)
        /// <summary>현재 덩어리와 붙인 성분을 규칙 엔진의 입력으로 바꾼다.</summary>
        public List<ReadingSyntaxRule.StudentChunk> StudentChunks()
            => ChunkGroups.Select(g => new ReadingSyntaxRule.StudentChunk
            {
                WordIndices = g.Cells.Select(c => c.WordIndex).ToList(),
                ComponentCode = g.Label ?? string.Empty,
                Kind = g.Kind,
            }).ToList();

        /// <summary>
        /// The re-check guards direct Execute calls. The answers are copied with ToArray before
        /// LoadCurrentAsync clears ChunkGroups, so the grading task keeps this sentence's input.
        /// Grading is not awaited per sentence; only the final WhenAll waits, and finally
        /// re-enables input even on failure.
        /// </summary>
        private async Task ConfirmAsync()
        {
            if (!CanConfirm()) return;
            _isAdvancing = true;
            ConfirmCommand.RaiseCanExecuteChanged();
            try
            {
                var s = _sentences[_idx];
                var plan = _plan!;
                var result = ReadingSyntaxRule.JudgeSentence(plan, s.SentenceId, StudentChunks(), _formKind);
                _results.Add(result);
                // 구조 판정은 규칙 엔진이 하고, 해석 채점은 이 문장의 해석 정답으로 따로 돌린다.
                _grading.Add(GradeKorAsync(s, plan, result, ChunkGroups.Select(g => g.Answer.Trim()).ToArray(), _korAnswersNow));
                _idx++;
                if (_idx < _sentences.Count)
                {
                    await LoadCurrentAsync();
                    return;
                }
                // The guide is cleared before the final wait, so no hint stays on screen while
                // grading finishes.
                SetGuide(ReadingSyntaxGuideSpot.None, string.Empty);
                await Task.WhenAll(_grading);   // 해석 채점이 끝난 뒤 점수표로 넘어간다
                OnNextRequested?.Invoke();
            }
            finally
            {
                _isAdvancing = false;
                ConfirmCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 문장 해석 채점 — 실패하면 0점으로 두고, 구조와 해석 점수를 반씩 합산한다.
        /// </summary>
        private async Task GradeKorAsync(SyntaxSentence sentence, ReadingSyntaxScript.Plan plan,
            ReadingSyntaxRule.ReadingSyntaxSentenceResult result, string[] studentParts,
            List<SyntaxKorAnswer> korAnswers)
        {
            // Grading always expects one result per planned chunk, however many chunks the student
            // made; PairKorParts matches the student's answers to them.
            int expected = plan.Chunks.Length;
            string[] korParts = ReadingSyntaxRule.PairKorParts(result, studentParts);

            try
            {
                var graded = await _grader.JudgeSentenceAsync(
                    _courseId, sentence.UnitId, sentence.SentenceId, "-", expected,
                    sentence.GetEngChunks(),
                    korAnswers, korParts);
                // Scores are read on a 100-point scale. With three chunks scoring 100, 50 and 0,
                // the ratio is 150 / 300 = 0.5; results past the expected count are ignored.
                double ratio = expected > 0
                    ? graded.Take(expected).Sum(r => r.Score) / (expected * 100.0)
                    : 0;
                result.KorChunkResults = graded;
                result.KorScoreRatio = ratio;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[ReadingSyntax] 시험 해석 채점 실패 — 0점으로 (문장 {sentence.SentenceId})", ex);
                // On failure there is still one entry per expected chunk, holding the student's
                // text where one exists, so the score table keeps its shape.
                result.KorChunkResults = Enumerable.Range(0, expected)
                    .Select(i => new Selmelin.Learning.Kit.Scoring.SyntaxKorChunkResult
                    {
                        ChunkIdx = i,
                        StudentInput = i < korParts.Length ? korParts[i] : null,
                    }).ToList();
                result.KorScoreRatio = 0;
            }

            // Structure and translation count equally: a structure ratio of 0.8 with a translation
            // ratio of 0.5 gives 0.4 + 0.25 = 0.65.
            result.CombinedScoreRatio =
                result.ScoreRatio * 0.5
                + result.KorScoreRatio * 0.5;
        }

        /// <summary>UI 단독 미리보기 전용 사전 상태</summary>
        public void ApplyPreviewState(
            int[] cuts,
            (string Role, string Kind)[]? roles = null,
            string?[]? answers = null,
            int picked = -1,
            string? formKind = null)
        {
            // Resets the current sentence and then replays the steps: cuts, roles by chunk order,
            // answers, pick, form. Cuts outside 0 to words−2 are skipped, as the last word has no
            // gap.
            LoadSentence(_idx);
            foreach (var c in cuts)
            {
                if (c < 0 || c >= _cells.Count - 1) continue;
                _cuts.Add(c);
            }
            Rebuild();
            if (roles is not null)
            {
                for (int i = 0; i < roles.Length && i < ChunkGroups.Count; i++)
                    Apply(ChunkGroups[i], roles[i].Role, roles[i].Kind);
            }
            if (answers is not null)
                for (int i = 0; i < answers.Length && i < ChunkGroups.Count; i++)
                    ChunkGroups[i].Answer = answers[i];
            // A chunk given a role is locked, so picking that same index here unlocks it again
            // through PickGroup.
            if (picked >= 0 && picked < ChunkGroups.Count)
                PickGroup(ChunkGroups[picked]);
            if (formKind is not null)
            {
                _formKind = formKind;
                FormTagText = ReadingSyntaxSentenceForm.LabelOf(formKind);
            }
            RefreshDone();
            ConfirmCommand.RaiseCanExecuteChanged();
        }
        #endregion

        /// <summary>
        /// Loads the accepted translations for one sentence id; a failure is caught in
        /// LoadCurrentAsync and grading then uses an empty list.
        /// </summary>
        public delegate Task<List<SyntaxKorAnswer>> KorAnswersFunc(int sentenceId);
    }
    #endregion
}
