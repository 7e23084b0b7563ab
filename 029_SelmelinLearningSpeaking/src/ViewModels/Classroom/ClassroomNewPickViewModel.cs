using System.Collections.ObjectModel;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Speaking.ViewModels.Classroom;

public class ClassroomNewPickViewModel : BaseViewModel
{
    public ObservableCollection<ClassroomPickItem> Items { get; } = new();
    private readonly List<ClassroomPickItem> _picked = new();
    public ObservableCollection<ClassroomPickedSlot> PickedSlots { get; } = new();
    private bool _isSelectView = true;

    public ClassroomNewPickViewModel(IEnumerable<ClassroomPickItem> items,
        int pickCount,
        IAudioPlayer player, ISoundEffectPlayer sfx,
        Func<string, Task<byte[]>> loadAudioAsync,
        Action<ClassroomPickItem> onReadyForSelfTalk,
        bool practiceOnly = false)
    {
        // Clamped to at least 1 so the slot loop always draws one slot and CanStart can never be
        // true with nothing picked.
        _pickCount = Math.Max(1, pickCount);
        _player = player;
        _sfx = sfx;
        _loadAudioAsync = loadAudioAsync;
        _onReadyForSelfTalk = onReadyForSelfTalk;
        // Practice-only mode skips the pick screen and starts practice from the constructor, so
        // the default picks below must already fill every slot or StartPractice returns early on
        // CanStart.
        _practiceOnly = practiceOnly;   // 10-17: 뽑힌 표현 목록에서 바로 오는 다시 듣기.
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50),
        };
        // The 50 ms tick only polls elapsed wall time; the phase length comes from _phaseSeconds,
        // not from counting ticks.
        _timer.Tick += (_, _) => OnPhaseTick();

        foreach (var item in items)
        {
            item.PickCommand = new RelayCommand(() => Pick(item));
            Items.Add(item);
        }

        // ★ 잔여 풀만이므로, 미완료에서 앞 N개를 기본 선택해 둔다.
        foreach (var pick in Items.Where(i => !i.IsDone).Take(_pickCount))
        {
            pick.IsSelected = true;
            _picked.Add(pick);
        }

        StartCommand = new RelayCommand(StartPractice, () => CanStart);
        RefreshPicked();

        if (_practiceOnly) StartPractice();
    }

    public bool CanStart => _picked.Count == _pickCount;
    public string PickedCountText => $"{_picked.Count} / {_pickCount}";

    /// <summary>
    /// Done items are ignored. Picking a picked item unpicks it; picking when full evicts the
    /// oldest pick first, so the count never exceeds _pickCount.
    /// </summary>
    private void Pick(ClassroomPickItem item)
    {
        if (item.IsDone) return;
        if (_picked.Contains(item))
        {
            _picked.Remove(item);
            item.IsSelected = false;
        }
        else
        {
            // 활성 조각이 다 찬 상태에서 또 고르면 가장 먼저 고른 것 하나를 돌려보낸다.
            if (_picked.Count >= _pickCount)
            {
                // Eviction is FIFO: with _pickCount 3 and picks A,B,C, picking D leaves B,C,D.
                var overflow = _picked[0];
                _picked.RemoveAt(0);
                overflow.IsSelected = false;
            }
            _picked.Add(item);
            item.IsSelected = true;
        }
        RefreshPicked();
    }

    /// <summary>
    /// Rebuilds every slot from scratch so slot order always matches _picked order; empty slots
    /// keep their real index too.
    /// </summary>
    private void RefreshPicked()
    {
        PickedSlots.Clear();
        for (var slot = 0; slot < _pickCount; slot++)
        {
            if (slot < _picked.Count)
            {
                var item = _picked[slot];
                PickedSlots.Add(new ClassroomPickedSlot
                {
                    SlotIndex = slot,   // ★ 항상 실제 칸 번호를 붙인다 — 빈 칸도.
                    NoWithTag = item.NoWithTag,
                    Situation = item.Situation,
                    Meaning = item.Meaning,
                });
            }
            else
            {
                PickedSlots.Add(new ClassroomPickedSlot
                {
                    SlotIndex = slot,
                    IsEmpty = true,
                    Situation = "빈 자리",
                    Meaning = "하나 더 고르세요",
                });
            }
        }
        // CanStart and PickedCountText are computed, so they must be raised by hand after every
        // change to _picked.
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(PickedCountText));
        (StartCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    public bool IsSelectView
    {
        get => _isSelectView;
        set => SetProperty(ref _isSelectView, value);
    }

    public bool IsPracticeView
    {
        get => _isPracticeView;
        set => SetProperty(ref _isPracticeView, value);
    }

    // ---- 뽑힌 표현을 한 줄씩 연습한다. ----
    // 선택 화면에서 뽑은 N개를 넘기면 그것을 순서대로 연습한다. 각 표현은 제시(듣기)→
    // 2.5초 따라말기 5회 → 혼자표현으로 넘긴다 → 다음. 전부 떼면 목록으로 돌아가 다시 뽑는다.
    private const double RepeatSeconds = 2.5;
    private const int RepeatRounds = 5;   // 따라말기 5회
    private readonly int _pickCount;
    private readonly IAudioPlayer _player;
    private readonly ISoundEffectPlayer _sfx;
    private readonly Func<string, Task<byte[]>> _loadAudioAsync;
    private readonly Action<ClassroomPickItem> _onReadyForSelfTalk;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private int _phaseToken;
    private readonly bool _practiceOnly;   // 다시 듣기 — 선택 없이 곧바로 연습을 시작한다.
    private bool _isPracticeView;

    /// <summary>0..n-1 — 지금 다룰 표현(_picked 기준).</summary>
    private int _practiceIndex;

    /// <summary>따라말기 회차 — 1..5. 회차가 끝나면(한 칸 분량) 혼자표현(isPresent)으로 넘어간다.</summary>
    private int _repeatRound;
    private DateTime _phaseStart;
    private double _phaseSeconds;
    private bool _isListening;

    public bool IsListening
    {
        get => _isListening;
        private set
        {
            SetProperty(ref _isListening, value);
            // 듣는 동안에는 말하기 신호를 숨기고, 다 들으면 보인다.
            OnPropertyChanged(nameof(IsSpeakCue));
        }
    }

    public bool IsSpeakCue => IsPracticeView && !_isListening;

    /// <summary>
    /// Null once _practiceIndex runs past the list (after the last MoveNext), which AdvancePhase
    /// and the text properties rely on.
    /// </summary>
    private ClassroomPickItem? CurrentPractice
        => _practiceIndex < _picked.Count ? _picked[_practiceIndex] : null;

    public string ProgressText => $"표현 {_practiceIndex + 1} / {_picked.Count}";

    public string PhaseText => "따라 말하기";

    public string PracticeSubText => "원어민 음성을 듣고 따라 말해 보세요";

    public string PracticeMainText => CurrentPractice?.SentenceEn ?? "";
    public string PracticeSituation => CurrentPractice?.Situation ?? "";
    public string PracticeMeaningKo => CurrentPractice?.Meaning ?? "";

    /// <summary>상단 표현 칸 — 뽑힌 표현 수만큼의 작은 막대. 지금 표현까지 켜진다.</summary>
    public System.Collections.Generic.IReadOnlyList<ClassroomPracticeDot> ExpressionBars
        => Enumerable.Range(0, _picked.Count)
            .Select(i => new ClassroomPracticeDot { No = i + 1, IsOn = i <= _practiceIndex })
            .ToList();

    /// <summary>따라말기 회차 표시 — 원형 5개. 지금 회차까지 켜진다.</summary>
    public System.Collections.Generic.IReadOnlyList<ClassroomPracticeDot> Dots
        => Enumerable.Range(1, RepeatRounds)
            .Select(r => new ClassroomPracticeDot { No = r, IsOn = r <= _repeatRound })
            .ToList();

    public System.Windows.Input.ICommand StartCommand { get; }

    /// <summary>
    /// Resets to the first expression and round 1; guarded by CanStart because it is also called
    /// directly in practice-only mode.
    /// </summary>
    private void StartPractice()
    {
        if (!CanStart) return;
        _practiceIndex = 0;
        IsListening = true;              // ★ 첫 표현은 원어민 음성으로 시작한다(원본)
        IsSelectView = false;
        IsPracticeView = true;
        BeginRepeatRound(1);
    }

    /// <summary>따라말하기 한 회차 — 원어민 음성을 듣고, 신호음 뒤 2.5초 동안 따라 말한다.</summary>
    private async void BeginRepeatRound(int round)
    {
        _repeatRound = round;
        IsListening = true;
        RefreshPractice();               // CurrentPractice의 문장과 번역을 연습 화면에 올린다.
        // Captured before any await; if _phaseToken changes meanwhile, the rest of the round
        // (beep, timer) is skipped.
        var token = _phaseToken;

        var audio = await _loadAudioAsync(CurrentPractice?.AudioUrl);
        if (token != _phaseToken) return;
        // An empty audio buffer skips playback and goes straight to the beep and the repeat
        // window.
        if (audio.Length > 0)
        {
            try { await _player.PlayAsync(audio); }
            catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomNewPickViewModel] BeginRepeatRound 실패 — 넘어감", ex); }
            if (token != _phaseToken) return;
        }

        _sfx.Play(Selmelin.Learning.Kit.Audio.Playback.SoundEffect.Beep);
        // Cleared only after the model audio and beep, so IsSpeakCue turns on exactly when the 2.5
        // s window starts.
        IsListening = false;
        StartPhaseTimer(RepeatSeconds);
    }

    /// <summary>
    /// Stops first so a restart never leaves an older phase running; the deadline is measured from
    /// now.
    /// </summary>
    private void StartPhaseTimer(double seconds)
    {
        _timer.Stop();
        _phaseSeconds = seconds;
        _phaseStart = DateTime.Now;
        _timer.Start();
    }

    private void OnPhaseTick()
    {
        if (_phaseSeconds - (DateTime.Now - _phaseStart).TotalSeconds > 0) return;
        _timer.Stop();
        AdvancePhase();
    }

    /// <summary>
    /// Runs when a repeat window ends: rounds 1..4 start the next round, and after round 5 control
    /// passes to the caller, who must later call MoveNext.
    /// </summary>
    private void AdvancePhase()
    {
        if (CurrentPractice is null)
            return;

        // 따라말기 5회(원본: 표현당 원점 5개) — 회차 끝나면(무효음+2.5초) 다음 회차 또는 혼자표현(isPresent).
        if (_repeatRound < RepeatRounds)
        {
            BeginRepeatRound(_repeatRound + 1);
            return;
        }
        // 따라말기 5회를 마치면(원점 5개 완료→'다음') 혼자표현(isPresent) 자기평가를 띄운다.
        // 첫 표현(index 0)도 그 다음 표현도 모두 동일하다(원본 '다음' 버튼 → isPresent).
        _onReadyForSelfTalk(CurrentPractice);
    }

    /// <summary>다음 표현. 마지막 표현까지 끝내면 false(= 목록으로 돌아가 다시 뽑기).</summary>
    public bool MoveNext()
    {
        _practiceIndex++;
        if (_practiceIndex >= _picked.Count)
            return false;
        BeginRepeatRound(1);
        return true;
    }

    private void RefreshPractice()
    {
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(PhaseText));
        OnPropertyChanged(nameof(PracticeMainText));
        OnPropertyChanged(nameof(PracticeSituation));
        OnPropertyChanged(nameof(PracticeSubText));
        OnPropertyChanged(nameof(PracticeMeaningKo));
        OnPropertyChanged(nameof(Dots));
        OnPropertyChanged(nameof(ExpressionBars));
    }

    /// <summary>연습 화면을 벗어날 때 진행 중인 학습(타이머·음성)을 멈춘다.</summary>
    public void StopLearning()
    {
        // Incrementing the token makes any awaiting BeginRepeatRound return at its next token
        // check instead of beeping and starting the timer.
        _phaseToken++;   // 진행 중인 회차 갱신을 무효화.
        _timer.Stop();
        try { _player.Stop(); }
        catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomNewPickViewModel] StopLearning 실패 — 넘어감", ex); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) StopLearning();
        base.Dispose(disposing);
    }

}
