/*
 * Plays a self-running demonstration of splitting sentences into chunks, with a pointer hand, a
 * typed speech bubble and optional narration. PlayAsync goes through the sentences in order. For
 * each one, RenderSentence builds the plan and lays out one group per word,
 * ReadingSyntaxScript.BuildSteps turns that plan into steps, and RunStepAsync carries out each
 * step by regrouping, marking and labeling word cells and lighting component buttons. Timed pauses
 * go through WaitAsync, which obeys both the cancellation token that Stop cancels and the gate
 * that TogglePause sets. Steps share carry-over state (_pendingSay, _travelFromGap, _handSeq), so
 * speech, hand travel and hiding can overlap across step boundaries, while ApplyPreviewState
 * instead jumps straight to a still frame of the first sentence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Learning.Reading.Services;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    /// <summary>6.1 문장 해부법 — 시범 재생 VM.</summary>
    public class ReadingStep6_1SyntaxDemoViewModel : BaseViewModel
    {
        /// <summary>
        /// 다 본 뒤 — 부모가 꽂아 주는 내비게이션이다 (null이면 눌러도 아무 일이 없다).
        /// 같은 시범을 두 모드가 쓰려고 "다음 단계로" 문구를 알지 않고 넘겨받는다.
        /// </summary>
        public Action OnNextRequested { get; set; }
        /// <summary>
        /// Read-only demo sentences. Restart and Toggle are enabled only while this list has at
        /// least one entry, and an empty list makes InitializeAsync finish at once.
        /// </summary>
        private readonly List<SyntaxSentence> _sentences;
        private readonly string _unitTitle;
        private readonly ReadingSyntaxGuide _guide;
        private readonly ReadingSyntaxNarrator _narrator;
        /// <summary>
        /// Supplies the durations used here (load, typing, writing, hand move, press and linger).
        /// Most are waited out through WaitAsync, but the hand-hide linger uses a plain Task.Delay
        /// that pausing does not hold.
        /// </summary>
        private readonly ReadingSyntaxTiming _timing = ReadingSyntaxTiming.Default;

        // ── 화면 ──
        public ObservableCollection<ReadingSyntaxChunkGroup> ChunkGroups { get; } = new();
        /// <summary>
        /// Built once from the palette in the constructor. RenderSentence resets the state of these
        /// same button objects for each sentence rather than recreating them.
        /// </summary>
        public ObservableCollection<ReadingSyntaxComponentButton> ComponentButtons { get; } = new();

        private string _counterText = "";
        public string CounterText { get => _counterText; private set => SetProperty(ref _counterText, value); }

        private string _sayText = "시작을 누르면 시범을 보여 줄게요.";
        public string SayText { get => _sayText; private set => SetProperty(ref _sayText, value); }

        private string _sayKind = "";
        public string SayKind { get => _sayKind; private set => SetProperty(ref _sayKind, value); }

        private bool _isTalking;
        public bool IsTalking { get => _isTalking; private set => SetProperty(ref _isTalking, value); }

        private bool _isRunning;
        /// <summary>
        /// NextCommand's CanExecute, ToggleText and IsNextVisible depend on IsRunning, so its
        /// setter re-raises them together with the other commands.
        /// </summary>
        public bool IsRunning { get => _isRunning; private set { SetProperty(ref _isRunning, value); RaiseAll(); } }

        private bool _isPaused;
        public bool IsPaused { get => _isPaused; private set { SetProperty(ref _isPaused, value); OnPropertyChanged(nameof(ToggleText)); } }

        private bool _isFinished;
        public bool IsFinished { get => _isFinished; private set { SetProperty(ref _isFinished, value); RaiseAll(); } }

        /// <summary>
        /// Four cases: running and paused shows resume, running shows pause, stopped after a finish
        /// shows replay, anything else shows start.
        /// </summary>
        public string ToggleText => IsRunning ? (IsPaused ? "▶ 계속" : "❙❙ 일시정지") : (IsFinished ? "▶ 다시 보기" : "▶ 시작");

        /// <summary>다 본 뒤(재생 중이 아닐 때)에만 보인다.</summary>
        public bool IsNextVisible => IsFinished && !IsRunning;

        // 가진 말은 머리(F) 칸 하나가 저만의 칸으로 깔린다
        private bool _hasForm;
        /// <summary>
        /// Set from the current plan in RenderSentence, where it also decides whether the "F"
        /// button is unused.
        /// </summary>
        public bool HasForm { get => _hasForm; private set => SetProperty(ref _hasForm, value); }

        private void RaiseAll()
        {
            RestartCommand.RaiseCanExecuteChanged();
            ToggleCommand.RaiseCanExecuteChanged();
            NextCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(ToggleText));
            OnPropertyChanged(nameof(IsNextVisible));
        }

        // 머리 꼬리(F)에 덧붙이는 한 단어 표시 — "구어적", "반복", "이어주는".
        private string _formTagText = "";
        /// <summary>
        /// Also notifies IsFormTagShown, because that flag is computed from this text; an empty
        /// string hides the tag.
        /// </summary>
        public string FormTagText { get => _formTagText; private set { SetProperty(ref _formTagText, value); OnPropertyChanged(nameof(IsFormTagShown)); } }
        public bool IsFormTagShown => FormTagText.Length > 0;

        /// <summary>머리 꼬리(F) 칸의 역할 코드</summary>
        public string FormRole => "F";

        // ── 손 ──
        private object _handTarget;            // ReadingSyntaxWordCell, ReadingSyntaxComponentButton 또는 ReadingSyntaxSubItem
        /// <summary>
        /// RunStepAsync, HandClickAsync and HideHandLater set this field, and null is how the hand
        /// gets hidden.
        /// </summary>
        public object HandTarget { get => _handTarget; private set => SetProperty(ref _handTarget, value); }

        private bool _handPressed;
        public bool HandPressed { get => _handPressed; private set => SetProperty(ref _handPressed, value); }

        private int _handTravelMs;
        /// <summary>
        /// Callers set this before HandTarget and use 0 when the hand already rests on the new
        /// target, so an unchanged target is given no travel time.
        /// </summary>
        public int HandTravelMs { get => _handTravelMs; private set => SetProperty(ref _handTravelMs, value); }

        // ── 컨트롤 ──
        public RelayCommand RestartCommand { get; }
        public RelayCommand ToggleCommand { get; }
        public RelayCommand NextCommand { get; }

        // 항상 기본 배율 사용
        private const double SpeedMul = 1.0;
        /// <summary>
        /// Passed to BuildSteps in both PlayAsync and ApplyPreviewState, so the preview takes its
        /// text from the same script variant that plays.
        /// </summary>
        private const int DemoVersion = 2;

        /// <summary>
        /// Created afresh by each PlayAsync. Stop cancels it, which ends the running loop through
        /// OperationCanceledException.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting WaitAsync calls from resuming inline
        /// inside TrySetResult when Toggle or Stop releases the gate.
        /// </summary>
        private TaskCompletionSource<bool> _pauseGate;    // 일시정지 중일 때만 있는 문

        public ReadingStep6_1SyntaxDemoViewModel(
            List<SyntaxSentence> sentences,
            string unitTitle,
            int courseId,
            int unitNo,
            ReadingSyntaxGuide guide,
            List<(string Code, string Label)> palette,
            ReadingSyntaxNarrator narrator)
        {
            _sentences = sentences;
            _unitTitle = unitTitle;
            _guide = guide;
            _narrator = narrator;

            // One button per palette entry, kept in palette order.
            foreach (var (code, label) in palette)
                ComponentButtons.Add(new ReadingSyntaxComponentButton { Code = code, Label = label }.WithMenu(guide.Level));

            RestartCommand = new RelayCommand(ResetToStart, () => _sentences.Count > 0);
            ToggleCommand = new RelayCommand(Toggle, () => _sentences.Count > 0);
            // Invokes the parent's callback and is enabled under the same condition as
            // IsNextVisible.
            NextCommand = new RelayCommand(() => OnNextRequested?.Invoke(), () => IsFinished && !IsRunning);
        }

        public async Task InitializeAsync(bool autoStart = true)
        {
            // With no sentences the demo counts as finished and not running, so IsNextVisible
            // becomes true and the learner can still move on.
            if (_sentences.Count == 0) { IsFinished = true; SayText = "시범 문장이 없어요."; return; }
            RenderSentence(0);
            // With autoStart the returned task completes only when the whole demo ends, is stopped
            // or fails.
            if (autoStart) await PlayAsync();
        }

        // ── play / pause ──

        private void ResetToStart()
        {
            // Stop runs first so a playing loop is cancelled before the board is redrawn.
            // IsFinished is then cleared so the toggle reads start rather than replay.
            Stop();
            IsFinished = false;
            RenderSentence(0);
            SetBubble("시작을 누르면 시범을 보여 줄게요.", "");
        }

        private void Toggle()
        {
            // While playing, the button only pauses or resumes. Otherwise it restarts from the
            // first sentence, which covers both the first start and replay. The task is discarded
            // because PlayAsync catches its own failures.
            if (IsRunning) { TogglePause(); return; }
            Stop();
            _ = PlayAsync();
        }

        // 미리보기 전용: 시범을 재생하지 않고, 보기 좋은 "지점"에 손을 멈춘 채 화면만 맞춘다.
        // markedChunks — 덩어리 몇 개까지 밑줄을 긋나 (0 = 첫머리에 멈춤, 2 = 두 덩어리까지, 전부 = 마지막까지)
        // menuOpen     — 버튼 메뉴를 펼쳐 둔 모습으로 멈춘다 (그 덩어리에 메뉴가 있을 때)
        public void ApplyPreviewState(int markedChunks, bool menuOpen = false)
        {
            if (_sentences.Count == 0) return;
            RenderSentence(0);
            // The preview uses the plan of the first sentence, which RenderSentence has just
            // stored.
            var p = _plan;

            // The menu pose applies only when markedChunks is a valid chunk index and that chunk
            // has a kind menu. Example: markedChunks = 2 marks and labels chunks 0 and 1, groups
            // chunk 2 with its translation, opens its button's menu and rests the pressed hand on
            // the sub-item for chunk 2's kind.
            if (menuOpen && markedChunks < p.Chunks.Length && p.Chunks[markedChunks].HasKindMenu)
            {
                for (int i = 0; i < markedChunks; i++)
                {
                    var g = Mark(i);
                    g.KorText = p.Chunks[i].Kor;
                    g.IsLabeled = true;
                }
                var chunk = p.Chunks[markedChunks];
                PreGroup(markedChunks).KorText = chunk.Kor;
                ButtonOn(markedChunks, openMenu: true);
                // First throws if no button or sub-item matches, so this pose needs the palette to
                // cover the chunk's mapped button and kind.
                var item = ComponentButtons.First(b => b.Code == ReadingSyntaxChunkKind.ButtonOf(chunk.Role, _guide.Level))
                                           .Subs.First(s => s.Kind == chunk.Kind);
                item.IsHit = true;                 // 정답 옵션 하나에만 손을 멈춘다
                HandTravelMs = 0;
                HandTarget = item;
                HandPressed = true;                // 눌린 모습으로 멈춘다
                IsRunning = true;                  // 미리보기 모드 잠금
                return;
            }

            // Math.Min clamps the count, so a value above the chunk count marks every chunk.
            for (int i = 0; i < Math.Min(markedChunks, p.Chunks.Length); i++)
            {
                var g = Mark(i);
                g.KorText = p.Chunks[i].Kor;
                g.IsLabeled = true;
                // A slash follows a chunk only when the guide has an explanation for it and it is
                // not the last chunk.
                g.HasSlash = ReadingSyntaxGuideLines.ExplainOf(_guide, p.Chunks[i], p, 1) != null
                             && i < p.Chunks.Length - 1;
            }
            // The bubble shows the closing line for the last marked chunk, and the next chunk is
            // pre-grouped. A markedChunks of 0, or one larger than the chunk count, falls to the
            // else branch and shows the opening text, even though in the larger case every chunk
            // was marked above.
            if (markedChunks > 0 && markedChunks <= p.Chunks.Length)
            {
                var last = p.Chunks[markedChunks - 1];
                bool isExplained = ReadingSyntaxGuideLines.ExplainOf(_guide, last, p, 1) != null;
                // 다 풀린 문장 = 앞말 + 머리 + 꼬리
                SayText = isExplained
                    ? $"{ReadingSyntaxGuideLines.ConcludeLead(_guide, last, p)} {ReadingSyntaxGuideLines.ConcludeHead(_guide, last, p, 1)} {ReadingSyntaxGuideLines.ConcludeTail(_guide, last, p)}"
                    : ReadingSyntaxGuideLines.Tell(_guide, last, p);
                // An explained chunk also gets its symbol, a closed bracket and its button marked
                // completed.
                if (isExplained) LabelWithButton(markedChunks - 1);
                if (markedChunks < p.Chunks.Length) PreGroup(markedChunks);
            }
            else
            {
                // Uses the text of the second built step; timing is null because nothing is played
                // here.
                SayText = ReadingSyntaxScript.BuildSteps(p, _guide, null, DemoVersion)[1].Text;
                PreGroup(0);
            }
            IsRunning = true; // 미리보기 모드 잠금 (컨트롤 비활성화)
        }

        private async Task PlayAsync()
        {
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            IsFinished = false;
            IsPaused = false;
            // Set last. Each of these setters raises notifications, and IsRunning being true is
            // what makes Toggle pause instead of restarting.
            IsRunning = true;

            try
            {
                for (int idx = 0; idx < _sentences.Count; idx++)
                {
                    RenderSentence(idx);
                    // Steps depend on _plan, so they are rebuilt after RenderSentence for every
                    // sentence.
                    var steps = ReadingSyntaxScript.BuildSteps(_plan, _guide, _timing, DemoVersion);
                    if (_narrator != null)
                        await _narrator.PreloadAsync(ReadingSyntaxNarrationKey.LinesOf(steps), ct); // 음성을 먼저 다 만든다
                    _travelFromGap = null;               // 이전 문장의 남은 이동 시간
                    _pendingSay = Task.CompletedTask;    // 이전 문장의 남은 말
                    for (int i = 0; i < steps.Count; i++)
                    {
                        // Each step receives the next step that is not a Blink, so Wait,
                        // ClickButton and ButtonOn can prepare for what follows; after the last
                        // step it gets null.
                        await RunStepAsync(steps[i], NextVisible(steps, i), ct);
                    }
                    await _pendingSay;   // 말이 다 끝난 뒤 다음 문장으로 넘어간다
                }

                // Reached only when every sentence has played without cancellation or error.
                SetBubble("시범이 끝났어.", "ok");
                IsRunning = false;
                IsFinished = true;
            }
            catch (OperationCanceledException) { /* 정지·돌아가기 */ }
            catch (Exception ex)
            {
                // Other failures are logged and stop the run without setting IsFinished, so the
                // toggle offers start again.
                AppLog.Warn("[ERROR] Syntax 시범 재생 실패", ex);
                IsRunning = false;
            }
        }

        /// <summary>강의실에서 떠나는 순간 시범 음성을 끊는다</summary>
        public void StopForLeave() => Stop();

        private void Stop()
        {
            // Order matters: the token is cancelled before the gate is released, so a paused
            // WaitAsync that wakes on the gate finds the cancellation at once and throws instead
            // of going on.
            _cts?.Cancel();
            _narrator?.Cancel();
            // Without this release a paused loop would wait on gate.Task forever, because that
            // await takes no token.
            _pauseGate?.TrySetResult(true);
            _pauseGate = null;
            IsPaused = false;
            IsRunning = false;
            IsTalking = false;
            HandTarget = null;
            // Leaves no open menu after stopping; the hand was hidden just above.
            foreach (var btn in ComponentButtons) btn.CloseMenu();
        }

        private void TogglePause()
        {
            if (!IsRunning) return;
            // Resuming restarts narration first and then completes the gate so waiting loops
            // continue. A pause takes effect at WaitAsync's next slice check, so timers and typing
            // halt within about 40 ms.
            if (IsPaused) { IsPaused = false; _narrator?.Resume(); _pauseGate?.TrySetResult(true); _pauseGate = null; }
            else { IsPaused = true; _pauseGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); _narrator?.Pause(); }
        }

        private async Task WaitAsync(int ms, CancellationToken ct)
        {
            // SpeedMul is 1.0, so left starts at ms. A zero or negative ms skips the loop and
            // returns at once, which covers Wait steps whose travel takes the whole pause.
            var left = ms * SpeedMul;
            while (left > 0)
            {
                ct.ThrowIfCancellationRequested();
                var gate = _pauseGate;
                if (gate != null) { await gate.Task; ct.ThrowIfCancellationRequested(); }

                // Waits in slices of at most 40 ms so pause and cancel are noticed between slices.
                // Example: 100 ms runs as 40, 40 and 20.
                var slice = Math.Min(40, (int)Math.Ceiling(left));
                await Task.Delay(slice, ct);
                left -= slice;
            }
        }

        private static ReadingSyntaxScript.Step NextVisible(List<ReadingSyntaxScript.Step> steps, int k)
        {
            // Blink steps are skipped when looking ahead; null means no visible step follows.
            for (int j = k + 1; j < steps.Count; j++)
                if (steps[j].Kind != ReadingSyntaxScript.StepKind.Blink) return steps[j];
            return null;
        }

        /// <summary>
        /// Null when the click step has no word indices or no cell carries the first index.
        /// </summary>
        private ReadingSyntaxWordCell FirstCellOf(ReadingSyntaxScript.Step click)
            => click.WordIndices is { Length: > 0 } w
                ? AllCells.FirstOrDefault(c => c.WordIndex == w[0]) : null;

        // 한 문장 넘어가기 전의 말을 끊지 않고 기다리는 자리
        private Task _pendingSay = Task.CompletedTask;

        /// <summary>
        /// Runs one script step. A speech task may be left running in _pendingSay so that later
        /// steps overlap it; Say, ButtonOn, a Wait before PickSub and the end of each sentence
        /// await it first. Hand travel time that a Wait absorbs is handed to the next click through
        /// _travelFromGap.
        /// </summary>
        private async Task RunStepAsync(ReadingSyntaxScript.Step step, ReadingSyntaxScript.Step next, CancellationToken ct)
        {
            switch (step.Kind)
            {
                case ReadingSyntaxScript.StepKind.Load:
                    // A Load step only pauses.
                    await WaitAsync(_timing.LoadMs, ct);
                    break;

                case ReadingSyntaxScript.StepKind.Say:
                    await _pendingSay;                 // 앞 말이 끝나야 다음 말을 꺼낸다
                    _pendingSay = Task.CompletedTask;
                    // Kor-writing steps speak while the translation is typed letter by letter. A
                    // negative chunk index targets the lead "F" group.
                    if (step.WriteKor)
                    {
                        if (step.ChunkIndex < 0)   // 머리 말(F)
                            await WriteLeadKorAsync(step.Text, step.Append, ct);
                        else
                            await WriteKorAsync(step.ChunkIndex, step.Text, step.Append, ct);
                    }
                    else if (step.PressButton)
                    {
                        // 말하는 동안 손이 버튼을 누른다
                        var say = SayAsync(step.Text, "", ct, step.Append);
                        // Speech has already started. The hand moves to the mapped button and
                        // presses it while the text types, with no travel if it already rests
                        // there.
                        var btn = ComponentButtons.FirstOrDefault(b => b.Code == ReadingSyntaxChunkKind.ButtonOf(step.Role, _guide.Level));
                        if (btn != null)
                            await HandClickAsync(btn, () => { btn.IsCompleted = true; if (btn.HasSubs) btn.IsOpen = true; }, btn == HandTarget ? 0 : _timing.HandMoveMs, ct);
                        _pendingSay = say;
                    }
                    else
                    {
                        // The chunk's board change comes before speech: the button is lit with its
                        // menu, the bracket is closed with its button, or a plain reveal is shown.
                        if (step.WithButton)
                            ButtonOn(step.ChunkIndex, openMenu: true);
                        else if (step.WithLabel)
                            LabelWithButton(step.ChunkIndex);
                        else if (step.ChunkIndex >= 0)   // ChunkIndex -1은 대괄호를 받지 않는다
                            Reveal(step.ChunkIndex, step.Hint);

                        if (step.WithButton)
                        {
                            // Speech after lighting a button is not awaited here; a following Say,
                            // ButtonOn or the sentence end waits for it.
                            _pendingSay = SayAsync(step.Text, step.Ok ? "ok" : "", ct, step.Append);
                        }
                        else
                        {
                            if (step.HandTo && step.WordIndices is { Length: > 0 } to)
                            {
                                // First throws if no cell has this word index.
                                var cell = AllCells.First(c => c.WordIndex == to[0]);
                                // Bumping the sequence voids any hand-hide already scheduled, so
                                // the hand is not hidden just after moving here.
                                _handSeq++;
                                HandTravelMs = HandTarget == cell ? 0 : _timing.HandMoveMs;
                                HandTarget = cell;
                            }
                            else if (step.HandTo)
                            {
                                var handBtn = ComponentButtons.FirstOrDefault(b => b.Code == ReadingSyntaxChunkKind.ButtonOf(step.Role, _guide.Level));
                                if (handBtn != null)
                                {
                                    _handSeq++;
                                    HandTravelMs = HandTarget == handBtn ? 0 : _timing.HandMoveMs;
                                    HandTarget = handBtn;
                                }
                            }

                            if (step.PressWords)
                            {
                                // 말하는 동안 손이 글자를 누른다 — 손은 이미 그 자리에 있다
                                var say = SayAsync(step.Text, step.Ok ? "ok" : "", ct, step.Append);
                                // Passing 0 makes the first press immediate with no move; later
                                // words still use the word gap.
                                await PressWordsAsync(step.WordIndices ?? Array.Empty<int>(), 0, ct);
                                HideHandLater();
                                _pendingSay = say;
                            }
                            else
                            {
                                // 말이 닿는 순간에 맞춰 덩어리를 일렁인다
                                if (step.BlinkChunks is { Length: > 0 } blinkAt && step.BlinkMs is { } blinkTogo)
                                {
                                    // Blink chunk indexes and times are paired by position, so
                                    // extra entries in the longer array are ignored. Each blink
                                    // runs on its own and is not awaited.
                                    for (int i = 0; i < blinkAt.Length && i < blinkTogo.Length; i++)
                                        _ = BlinkLaterAsync(blinkAt[i], blinkTogo[i], ct);
                                }

                                // This speech is awaited in full before the step ends.
                                await SayAsync(step.Text, step.Ok ? "ok" : "", ct, step.Append);
                            }
                        }
                    }
                    break;

                case ReadingSyntaxScript.StepKind.Wait:
                    {
                        // A Wait step hands part of its time to the following click as travel.
                        // Example: if step.Ms is 800 and TravelWithin gives 300, this waits 500
                        // and the next click moves for 300, so the press lands 800 ms after the
                        // Wait began.
                        int travel = 0;
                        if (next?.Kind == ReadingSyntaxScript.StepKind.ClickWords)
                        {   // 글자로 가는 이동을 이 기다림 안에 담는다
                            // There is no travel when the hand already rests on the first word or
                            // the click has no cell; storing 0 then makes the following press
                            // immediate.
                            travel = FirstCellOf(next) is { } c && HandTarget != c ? _timing.TravelWithin(step.Ms) : 0;
                            _travelFromGap = travel;
                        }
                        else if (next?.Kind == ReadingSyntaxScript.StepKind.ClickButton)
                        {   // 버튼으로 가는 이동도 이 기다림 안에 담는다
                            travel = _timing.TravelWithin(step.Ms);
                            _travelFromGap = travel;
                        }
                        else if (next?.Kind == ReadingSyntaxScript.StepKind.PickSub)
                        {
                            await _pendingSay;   // 메뉴를 고르기 전에 이 덩어리의 설명이 끝난다
                            _pendingSay = Task.CompletedTask;
                            travel = _timing.TravelWithin(step.Ms);
                            _travelFromGap = travel;
                        }
                        // When the travel takes the whole pause, this is a zero wait.
                        await WaitAsync(step.Ms - travel, ct);
                        break;
                    }

                case ReadingSyntaxScript.StepKind.PickSub:
                    {
                        // 앞 기다림이 이동 시간을 넘겨줬으면 그 값을, 아니면 기본 이동 시간을 쓴다
                        int later = _travelFromGap ?? _timing.HandMoveMs;
                        // The carried value is consumed once, so it cannot leak into a later
                        // click.
                        _travelFromGap = null;
                        await PickSubAsync(step.Role, step.Text, later, ct);
                        break;
                    }

                case ReadingSyntaxScript.StepKind.Think:
                    // The bubble uses the thinking style only for the length of this pause.
                    SayKind = "think";
                    await WaitAsync(step.Ms, ct);
                    SayKind = "";
                    break;

                case ReadingSyntaxScript.StepKind.Blink:
                    // Clears completed marks and menus on every button before pre-grouping.
                    foreach (var btn in ComponentButtons) { btn.IsCompleted = false; btn.CloseMenu(); }
                    // Finds the first chunk with this role whose cells are not all locked. A chunk
                    // that matches no cells counts as locked, because All on an empty sequence is
                    // true.
                    int blinkSlot = System.Array.FindIndex(_plan.Chunks, c => c.Role == step.Role && !AllCells.Where(x => c.WordIndices.Contains(x.WordIndex)).All(x => x.IsLocked));  // 이미 고정된 덩어리는 건너뛴다
                    // If no chunk qualifies, nothing is grouped.
                    if (blinkSlot >= 0) PreGroup(blinkSlot);
                    break;

                case ReadingSyntaxScript.StepKind.ClickWords:
                    {
                        // Null lets PressWordsAsync work out the first move itself.
                        int? trailIn = _travelFromGap;
                        _travelFromGap = null;
                        await PressWordsAsync(step.WordIndices ?? Array.Empty<int>(), trailIn, ct);
                        HideHandLater();
                        break;
                    }

                case ReadingSyntaxScript.StepKind.ClickButton:
                    {
                        // 버튼으로 가는 길을 앞 기다림에서 탔으면 그 시간만 간다
                        int? travelIn2 = _travelFromGap;
                        _travelFromGap = null;
                        // The menu opens on press only when the next step is a Wait timed "메뉴 뒤".
                        // In that case ClickButtonAsync also leaves the hand showing.
                        await ClickButtonAsync(step.Role, travelIn2 ?? _timing.HandMoveMs, openMenu: next?.Kind == ReadingSyntaxScript.StepKind.Wait && next.Timing == "메뉴 뒤", ct);
                        break;
                    }

                case ReadingSyntaxScript.StepKind.ButtonOn:
                    await _pendingSay;   // 말이 끝난 뒤 완료 표지를 붙인다
                    _pendingSay = Task.CompletedTask;
                    ButtonOn(step.ChunkIndex, openMenu: next?.Kind == ReadingSyntaxScript.StepKind.Wait && next.Timing == "메뉴 뒤");
                    break;

                case ReadingSyntaxScript.StepKind.Slash:
                    // GroupOf first regroups the chunk's words if no exact group exists yet.
                    GroupOf(step.ChunkIndex).HasSlash = true;
                    break;

                case ReadingSyntaxScript.StepKind.Underline:
                    Mark(step.ChunkIndex);
                    break;

                case ReadingSyntaxScript.StepKind.FormUnderline:   // 머리 꼬리(F) — 글자 밑줄
                    MarkLead();
                    break;

                case ReadingSyntaxScript.StepKind.FormTag:   // 머리 꼬리(F) 표시에 덧붙이는 단어 — 구어적·반복·이어주는
                    FormTagText = step.Text;
                    break;

                case ReadingSyntaxScript.StepKind.Label:
                    GroupOf(step.ChunkIndex).IsLabeled = true;   // 다 확인된 대괄호
                    // Unless the step keeps them, buttons whose code equals the chunk's role as
                    // written lose their completed and current marks.
                    if (!step.KeepButton)
                    {
                        var role = _plan.Chunks[step.ChunkIndex].Role;
                        foreach (var b in ComponentButtons.Where(b => b.Code == role))
                        { b.IsCompleted = false; b.IsCurrent = false; }
                    }
                    break;
            }
        }

        // ── 시각 조작 ──

        private void Reveal(int chunkIndex, bool hint)
        {
            // Shows the role and translation on the chunk's group. With hint, only the button
            // mapped from this role is flagged current and every other button is cleared.
            var chunk = _plan.Chunks[chunkIndex];
            var g = GroupOf(chunkIndex);
            g.Label = chunk.Role;
            g.KorText = chunk.Kor;
            if (hint)
                foreach (var btn in ComponentButtons)
                    btn.IsCurrent = btn.Code == ReadingSyntaxChunkKind.ButtonOf(chunk.Role, _guide.Level);
        }

        private void LabelWithButton(int chunkIndex)
        {
            // Adds the symbol, closes the bracket, then lights the button with its menu left shut.
            GroupOf(chunkIndex).Symbol = _plan.Chunks[chunkIndex].Symbol;
            GroupOf(chunkIndex).IsLabeled = true; // 대괄호를 확인된 모습으로 닫는다
            ButtonOn(chunkIndex, openMenu: false);
        }

        private void ButtonOn(int chunkIndex, bool openMenu)
        {
            // Afterwards, buttons whose code equals the mapped role are completed, all others are
            // not, and no button is current. A menu opens only when asked for and when the chunk
            // has a kind menu; every other menu is closed.
            var chunk = _plan.Chunks[chunkIndex];
            foreach (var btn in ComponentButtons)
            {
                btn.IsCurrent = false;
                var role = ReadingSyntaxChunkKind.ButtonOf(chunk.Role, _guide.Level);
                btn.IsCompleted = btn.Code == role;
                if (btn.Code == role && openMenu && chunk.HasKindMenu)
                    btn.IsOpen = true;
                else
                    btn.CloseMenu();
            }
        }

        /// <summary>버튼 메뉴를 열고 손이 하위 항목을 집는다.</summary>
        private async Task PickSubAsync(string role, string kind, int travelMs, CancellationToken ct)
        {
            // Returns silently when the mapped button or a sub-item of that kind is missing.
            var btn = ComponentButtons.FirstOrDefault(b => b.Code == ReadingSyntaxChunkKind.ButtonOf(role, _guide.Level));
            var item = btn?.Subs.FirstOrDefault(s => s.Kind == kind);
            if (btn == null || item == null) return;

            btn.IsOpen = true; // 고르려면 열려 있어야 한다
            await HandClickAsync(item, () => item.IsHit = true, travelMs, ct);
            HideHandLater();
            // The open menu is held for AfterSubPickMs before it closes.
            await WaitAsync(_timing.AfterSubPickMs, ct);
            btn.CloseMenu(); // 선택이 됐으니 닫는다
        }

        private async Task WriteKorAsync(int chunkIndex, string text, bool append, CancellationToken ct)
        {
            // Types the chunk's Base text, not the spoken text, adding one letter per WriteCharMs
            // while the speech runs, and returns when both are done. Example: a three-letter Base
            // takes three writes.
            var chunk = _plan.Chunks[chunkIndex];
            var group = GroupOf(chunkIndex);
            group.Label = chunk.Role;
            group.KorText = "";
            // A pending travel value is dropped so it cannot apply to a later click.
            _travelFromGap = null;
            var say = SayAsync(text, "", ct, append);
            var word = chunk.Base;
            for (int i = 0; i < word.Length; i++)
            {
                group.KorText = word.Substring(0, i + 1);
                await WaitAsync(_timing.WriteCharMs, ct);
            }
            await say;
        }

        // 가진 말 머리(F) 칸
        private ReadingSyntaxChunkGroup LeadGroup()
        {
            // Null when there is no plan or lead, or when no group contains the lead word.
            var lead = _plan?.Lead; if (lead is null) return null;
            return ChunkGroups.FirstOrDefault(g => g.Cells.Any(c => c.WordIndex == lead.WordIndex));
        }

        private void MarkLead()
        {
            var g = LeadGroup(); if (g == null) return;
            // Locks the lead group the way Mark does for chunks, but with the fixed label "F" and
            // no symbol. Without a lead nothing happens.
            g.Label = "F";
            g.Symbol = "";
            g.IsLocked = true;
            foreach (var c in g.Cells) { c.IsSelected = false; c.IsLocked = true; c.FixedLabel = "F"; }
        }

        private async Task WriteLeadKorAsync(string text, bool append, CancellationToken ct)
        {
            var g = LeadGroup();
            // With no lead word, only the speech runs.
            var word = _plan?.Lead?.Kor ?? "";
            var say = SayAsync(text, "", ct, append);
            if (g != null && word.Length > 0)
            {
                g.KorText = "";
                for (int i = 0; i < word.Length; i++)
                { g.KorText = word.Substring(0, i + 1); await WaitAsync(_timing.WriteCharMs, ct); }
            }
            await say;
        }

        /// <summary>정해 둔 시점에 덩어리를 잠깐 일렁이게 한다.</summary>
        private async Task BlinkLaterAsync(int chunkIndex, int atMs, CancellationToken ct)
        {
            try
            {
                // Lights the chunk after atMs and keeps it lit for 900 ms. The finally block turns
                // it off even if cancelled, and cancellation is swallowed because this task is not
                // awaited.
                await WaitAsync(atMs, ct);
                var g = GroupOf(chunkIndex);
                g.IsSpotlit = true;
                g.IsSymbolLit = true;    // 기호도 같이 켠다
                try { await WaitAsync(900, ct); }
                finally { g.IsSpotlit = false; g.IsSymbolLit = false; }   // 기호도 함께 끈다
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>말풍선에 글자를 하나씩 쓰고, 음성이 끝날 때까지 기다린다.</summary>
        private async Task SayAsync(string text, string kind, CancellationToken ct, bool append = false)
        {
            // Append keeps the current bubble and adds a space before the new text. Example: with
            // a bubble of "A", appending "BC" shows "A B" and then "A BC". Without append, the
            // bubble is cleared and its kind is set.
            var sb = new StringBuilder(append && SayText.Length > 0 ? SayText + " " : "");
            if (!append) SetBubble("", kind);
            else SayKind = kind;
            IsTalking = true;
            // Narration starts together with the typing, so the two run in parallel.
            var spoken = _narrator != null ? _narrator.SpeakAsync(text, ct) : Task.CompletedTask;
            foreach (var ch in text)
            {
                sb.Append(ch);
                SayText = sb.ToString();
                await WaitAsync(ch == ' ' ? _timing.TypeSpaceMs : _timing.TypeCharMs, ct);
            }
            // Polls through WaitAsync every 60 ms so pause and cancel still work; the task ends at
            // whichever finishes later, typing or narration.
            while (!spoken.IsCompleted)
                await WaitAsync(60, ct);
            // On cancellation the throw skips this line, and Stop clears IsTalking instead.
            IsTalking = false;
        }

        /// <summary>
        /// 앞 기다림이 미리 담아 둔 이동 시간 — 다음 클릭이 이어받아 쓴다.
        /// </summary>
        private int? _travelFromGap;

        private int _handSeq;   // 손 숨김 예약의 순번 — 그 사이 손이 움직였으면 예약은 버려진다

        private async Task HandClickAsync(object target, Action onPress, int travelMs, CancellationToken ct)
        {
            // The hand is set first, then travels, presses and runs the callback, holds for
            // HandPressMs and releases. It stays on the target afterward until something hides it.
            _handSeq++;   // 이 이동으로 순번이 넘어간다 — 예약해 둔 숨김은 이어받지 않는다
            HandTravelMs = travelMs;
            HandTarget = target;
            await WaitAsync(travelMs, ct);
            HandPressed = true;
            onPress?.Invoke();
            await WaitAsync(_timing.HandPressMs, ct);
            HandPressed = false;
        }

        /// <summary>글자 클릭 묶음 — 첫 글자엔 이동 시간, 그 뒤 글자 사이엔 글자 간격.</summary>
        private async Task PressWordsAsync(int[] words, int? firstTravel, CancellationToken ct)
        {
            bool first = true;
            foreach (var idx in words)
            {
                var cell = AllCells.First(c => c.WordIndex == idx);
                // The first word uses the carried travel if given, otherwise 0 when already there
                // and HandMoveMs when not; later words use WordGapMs. Example: words 3, 4 and 5
                // with nothing carried and the hand elsewhere move for HandMoveMs, WordGapMs and
                // WordGapMs.
                int travel = first ? (firstTravel ?? (HandTarget == cell ? 0 : _timing.HandMoveMs)) : _timing.WordGapMs;
                await HandClickAsync(cell, () => { cell.IsSelected = false; cell.IsSelected = true; }, travel, ct);
                first = false;
            }
        }

        /// <summary>버튼(라벨)을 손이 누른다 — 필요하면 메뉴를 연다.</summary>
        private async Task ClickButtonAsync(string role, int travelMs, bool openMenu, CancellationToken ct)
        {
            var btn = ComponentButtons.FirstOrDefault(b => b.Code == ReadingSyntaxChunkKind.ButtonOf(role, _guide.Level));
            // A role with no mapped button does nothing.
            if (btn == null) return;
            await HandClickAsync(btn, () =>
            {
                if (openMenu && btn.HasSubs) btn.IsOpen = true;
            }, travelMs, ct);
            // With a menu open, the hand stays for the sub pick that follows; otherwise it hides
            // after the linger.
            if (!openMenu) HideHandLater();
            btn.IsCurrent = false;
            btn.IsCompleted = true;
        }

        // 잠시 뒤 손을 숨긴다 — 그 사이 손이 다시 움직였으면 숨기지 않는다
        private void HideHandLater()
        {
            // After HandLingerMs the continuation runs on the current synchronization context.
            // This delay ignores both pause and the cancellation token.
            int seq = _handSeq;                     // 순번 표식 — 이어져 간 손의 숨김 예약은 폐기된다
            _ = Task.Delay(_timing.HandLingerMs)
                .ContinueWith(_ => { if (seq == _handSeq) HandTarget = null; },
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void SetBubble(string text, string kind)
        {
            // 현재 말 하나만 보여 준다
            SayKind = kind;
            SayText = text;
        }

        /// <summary>
        /// Cells of all groups in current group order, recomputed on every use.
        /// </summary>
        private IEnumerable<ReadingSyntaxWordCell> AllCells => ChunkGroups.SelectMany(g => g.Cells);

        // ── 렌더 ──

        private ReadingSyntaxScript.Plan _plan;

        /// <summary>
        /// Builds and stores the plan, resets the form tag and counter, lays out one group per
        /// word, and resets the buttons and the hand. It must run before any step touches _plan.
        /// </summary>
        private void RenderSentence(int idx)
        {
            var s = _sentences[idx];
            _plan = ReadingSyntaxScript.Build(s, _unitTitle, _guide.Level, true);
            HasForm = _plan.Form != null;
            FormTagText = "";   // 새 문장 — 덧붙이는 단어는 다시 꺼 둔다
            // Example: idx 0 of five sentences shows "1 / 5".
            CounterText = $"{idx + 1} / {_sentences.Count}";

            // Clearing discards the previous sentence's groups, locks and labels.
            ChunkGroups.Clear();
            for (int i = 0; i < _plan.Words.Length; i++)
                ChunkGroups.Add(new ReadingSyntaxChunkGroup
                {
                    // 단어 하나 = 그룹 하나
                    Cells = { new ReadingSyntaxWordCell { WordIndex = i, Text = _plan.Words[i] } }
                });

            // The "F" button is unused unless the plan has a form. Any other button is unused
            // unless some chunk's role maps to its code.
            foreach (var btn in ComponentButtons)
            {
                btn.IsCurrent = false;
                btn.IsCompleted = false;
                btn.CloseMenu();
                // 쓰는 버튼만 활성 — F는 가진 말이 있을 때만
                btn.IsUnused = btn.Code == "F"
                    ? !HasForm
                    : !_plan.Chunks.Any(c => ReadingSyntaxChunkKind.ButtonOf(c.Role, _guide.Level) == btn.Code);
            }
            HandTarget = null;
            HandPressed = false;
        }

        // ── 글자 → 덩어리 ──

        /// <summary>덩어리에 속한 단어들을 순서대로 한 그룹으로 묶는다.</summary>
        private ReadingSyntaxChunkGroup Gather(int chunkIndex)
        {
            // Gathers the chunk's cells sorted by word index, removes every group holding any of
            // them, and inserts one group at the lowest removed position. Example: for groups
            // [0][1][2][3] and chunk {1,2}, the backward scan removes positions 2 then 1, leaving
            // at = 1, so the board becomes [0][1 2][3]. If no cells match, an empty group is
            // appended.
            var chunk = _plan.Chunks[chunkIndex];
            var picked = AllCells.Where(c => chunk.WordIndices.Contains(c.WordIndex))
                                 .OrderBy(c => c.WordIndex).ToList();

            int at = -1;
            // Scanning backward keeps the earlier indices valid while removing, and leaves at on
            // the lowest removed position.
            for (int i = ChunkGroups.Count - 1; i >= 0; i--)
            {
                if (ChunkGroups[i].Cells.Any(picked.Contains))
                { at = i; ChunkGroups.RemoveAt(i); }
            }

            var g = new ReadingSyntaxChunkGroup();
            foreach (var c in picked) g.Cells.Add(c);
            ChunkGroups.Insert(at < 0 ? ChunkGroups.Count : at, g);
            return g;
        }

        /// <summary>
        /// 덩어리와 꼭 맞는 그룹이 있으면 그것을, 없으면 새로 묶어서 돌려준다.
        /// </summary>
        private ReadingSyntaxChunkGroup GroupOf(int chunkIndex)
        {
            // An exact match needs the same cell count with every cell in the chunk, so a second
            // call returns the same group, while a partly overlapping group is rebuilt by Gather.
            var chunk = _plan.Chunks[chunkIndex];
            return ChunkGroups.FirstOrDefault(g =>
                       g.Cells.Count == chunk.WordIndices.Length
                       && g.Cells.All(c => chunk.WordIndices.Contains(c.WordIndex)))
                   ?? Gather(chunkIndex);
        }

        /// <summary>고정하지 않고 덩어리만 맞춰 묶고 라벨을 붙인다.</summary>
        private ReadingSyntaxChunkGroup PreGroup(int chunkIndex)
        {
            // Sets only the label; unlike Mark it neither locks nor sets a symbol.
            var g = GroupOf(chunkIndex);
            g.Label = _plan.Chunks[chunkIndex].Role;
            return g;
        }

        private ReadingSyntaxChunkGroup Mark(int chunkIndex)
        {
            // Locks the group and its cells with the chunk's role and symbol.
            var chunk = _plan.Chunks[chunkIndex];
            var g = GroupOf(chunkIndex);
            g.Label = chunk.Role;
            g.Symbol = chunk.Symbol;
            g.IsLocked = true;
            foreach (var c in g.Cells)
            {
                // 입력 클릭으로 붙은 선택 테두리를 치운다
                c.IsSelected = false;
                c.IsLocked = true;
                c.FixedLabel = chunk.Role;
            }
            return g;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing stops playback, narration and any pause gate.
            if (disposing) Stop();
            base.Dispose(disposing);
        }
    }
}
