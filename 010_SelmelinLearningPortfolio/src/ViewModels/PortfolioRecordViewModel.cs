/*
 * Runs a chapter reading-recording screen as a small state machine: Ready, Recording, Recorded,
 * Saving. Each State change notifies every flag derived from it and re-checks every command's
 * CanExecute. StartAsync awaits the recorder until StopRecording or Stop cancels it, feeding
 * microphone levels into a scrolling bar row. During recording, NextPart stores elapsed seconds as
 * cut points and moves the screen to the next chapter. Once recorded, the WAV can be played back,
 * thrown away or saved. Saving asks first if a recording already exists, then Split cuts the WAV
 * into per-chapter files and hands them to the save delegate.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 챕터 리딩 녹음 — 안내→[녹음 시작]→녹음 중(흐르는 파형 + 시간, [멈추기])→
/// 들어보기/저장/다시 녹음. 챕터가 여럿이면 한 녹음으로 이어 읽고 [다음 챕터]로
/// 나눌 자리를 적어 두었다가, 저장할 때 챕터별 WAV로 나눈다.
/// 이전 녹음이 있으면 저장 전에 확인을 받는다.
/// </summary>
public sealed class PortfolioRecordViewModel : BaseViewModel
{
    /// <summary>
    /// State is compared by string equality against these four values only.
    /// </summary>
    public const string StateReady = "Ready";
    public const string StateRecording = "Recording";
    public const string StateRecorded = "Recorded";
    public const string StateSaving = "Saving";

    /// <summary>파형 세로막대 수.</summary>
    public const int WaveBarCount = 44;

    /// <summary>마이크 입력 증폭 배율 — RMS(0~1)에 곱하고 0~1로 묶는다(세로막대 높이).</summary>
    private const double MicGain = 8.0;
    /// <summary>
    /// 16 000 samples per second of mono 16-bit PCM, matching the header that WriteHeader writes.
    /// Used for durations and for turning cut seconds into byte offsets.
    /// </summary>
    private const int WavBytesPerSecond = 32_000;
    /// <summary>
    /// Size of the WAV header that this code writes; the sound bytes of the recorder's WAV are also
    /// read from this offset on.
    /// </summary>
    private const int WavHeaderBytes = 44;

    private readonly IAudioRecorder _recorder;
    private readonly IAudioPlayer _player;
    private readonly ISoundEffectPlayer _sounds;
    private readonly Func<IReadOnlyList<PortfolioRecordPiece>, Task> _save;
    private readonly IReadOnlyList<PortfolioRecordPart> _parts;
    private readonly List<double> _cuts = [];   // [다음 챕터]를 누른 시각(녹음 시작부터 초)
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Elapsed can be set directly from the Tick
    /// handler.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private DateTime _startedAt;
    /// <summary>
    /// Cancelling this ends RecordAsync, which lets StartAsync go on to its post-recording steps.
    /// </summary>
    private CancellationTokenSource? _recordCts;
    private CancellationTokenSource? _playCts;
    private int _partIndex;

    public ObservableCollection<PortfolioRecordLine> Lines { get; } = [];
    public ObservableCollection<LibraryWaveBar> WaveBars { get; } = [];

    private string _state = StateReady;
    public string State
    {
        get => _state;
        private set
        {
            SetProperty(ref _state, value);
            // Every name here reads State, so the view would show stale values without these
            // notifications.
            foreach (var p in new[] { nameof(IsReady), nameof(IsRecording), nameof(IsRecorded), nameof(IsSaving), nameof(CanNextPart), nameof(HintText) })
            {
                OnPropertyChanged(p);
            }
            // All six commands gate on State, so buttons re-enable or disable on each transition.
            foreach (var c in new[] { StartCommand, StopCommand, NextPartCommand, ListenCommand, AgainCommand, SaveCommand })
            {
                c.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsReady => State == StateReady;
    public bool IsRecording => State == StateRecording;
    public bool IsRecorded => State == StateRecorded;
    public bool IsSaving => State == StateSaving;

    /// <summary>
    /// Arms are tried in order, and the bundle wording appears only in the final fallback, which
    /// covers Ready. Example: Ready with 3 parts gives the "3챕터" hint.
    /// </summary>
    public string HintText =>
        State switch
        {
            StateRecording when HasNextPart => "또박또박 읽어요 · 다 읽으면 [다음 챕터]",
            StateRecording => "천천히, 또박또박 읽어요 · 다 읽으면 [멈추기]",
            StateRecorded when RecordedParts > 1 =>
                $"들어 보고 마음에 들면 [저장하기] — {RecordedParts}챕터가 챕터마다 따로 저장돼요",
            StateRecorded => "들어 보고 마음에 들면 [저장하기] · 아니면 [다시 녹음]",
            StateSaving => "저장하는 중…",
            _ when IsBundle => $"[녹음 시작]을 누르고 {_parts.Count}챕터를 이어서 읽어요 — 한 챕터를 다 읽으면 [다음 챕터]",
            _ => "[녹음 시작]을 누르고 챕터를 처음부터 끝까지 읽어요",
        };

    /// <summary>녹음에 담긴 챕터 수 — 나눈 자리 + 1.</summary>
    public int RecordedParts => _cuts.Count + 1;

    // -- 음성 묶음 — 챕터가 여럿이면 챕터 표시와 [다음 챕터]가 따라붙는다 --

    public string Title { get; }
    public string ChapterText => IsBundle ? $"{_parts.Count}챕터 이어서 녹음" : _parts[0].Title;
    public string LevelText { get; }
    public bool IsBundle => _parts.Count > 1;
    public int PartCount => _parts.Count;

    /// <summary>화면에 선 챕터 순번(0 시작) — <see cref="NextPartCommand"/>가 넘긴다.</summary>
    public int PartIndex
    {
        get => _partIndex;
        private set
        {
            SetProperty(ref _partIndex, value);
            foreach (var p in new[] { nameof(PartTitle), nameof(PartText), nameof(HasNextPart), nameof(CanNextPart), nameof(HintText) })
            {
                OnPropertyChanged(p);
            }
            // Null-conditional because the constructor calls ShowPart before the commands are
            // created.
            NextPartCommand?.RaiseCanExecuteChanged();
        }
    }

    public string PartTitle => _parts[PartIndex].Title;
    public string PartText => $"챕터 {PartIndex + 1} / {_parts.Count}";
    /// <summary>
    /// Example: 3 parts and PartIndex 2 gives false, which disables [다음 챕터] on the last chapter.
    /// </summary>
    public bool HasNextPart => PartIndex < _parts.Count - 1;
    public bool CanNextPart => IsRecording && HasNextPart;

    public Brush CoverFill { get; }
    public ImageSource? Picture { get; }
    public bool HasPicture => Picture is not null;

    /// <summary>이전 녹음이 있는지.</summary>
    public bool HasExisting { get; }

    /// <summary>확인 줄의 말 — 여럿이면 '챕터가 있어요'.</summary>
    public string ReplaceText => IsBundle
        ? "녹음이 이미 있는 챕터가 있어요 — 새 녹음을 더 쌓을까요? 이전 녹음은 History 에 남아요"
        : "이 챕터에 녹음이 이미 있어요 — 새 녹음을 더 쌓을까요? 이전 녹음은 History 에 남아요";

    /// <summary>녹음 최대 — 챕터 하나당 최대 8분(묶음은 챕터만큼).</summary>
    public int MaxSeconds => 480 * _parts.Count;

    /// <summary>최대 녹음 길이 글.</summary>
    public string MaxText => PortfolioPolicy.DurationText(MaxSeconds);

    private int _elapsed;
    /// <summary>경과한 초 — 녹음 중 250ms마다 갱신한다.</summary>
    public int Elapsed
    {
        get => _elapsed;
        private set
        {
            // ElapsedText is formatted from this value.
            SetProperty(ref _elapsed, value);
            OnPropertyChanged(nameof(ElapsedText));
        }
    }

    public string ElapsedText => PortfolioPolicy.DurationText(Elapsed);

    private byte[]? _wav;
    /// <summary>녹음한 WAV(Recorded 이후) — 저장 때 챕터별로 나눈다.</summary>
    public byte[]? Wav
    {
        get => _wav;
        private set
        {
            // Both duration properties are computed from Wav, so they are refreshed with it.
            SetProperty(ref _wav, value);
            OnPropertyChanged(nameof(DurationSec));
            OnPropertyChanged(nameof(DurationText));
        }
    }

    /// <summary>녹음한 길이(초) — WAV 소리 바이트 ÷ 바이트율.</summary>
    public int DurationSec => Wav is null ? 0 : Math.Max(0, (Wav.Length - WavHeaderBytes) / WavBytesPerSecond);

    public string DurationText => PortfolioPolicy.DurationText(DurationSec);

    private bool _isPlaying;
    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            SetProperty(ref _isPlaying, value);
            OnPropertyChanged(nameof(ListenText));
        }
    }

    public string ListenText => IsPlaying ? "멈추기" : "들어보기";

    private bool _isConfirmingReplace;
    /// <summary>덮어쓰기 확인 줄이 보이는 동안(이전 녹음이 있을 때 저장 직전).</summary>
    public bool IsConfirmingReplace
    {
        get => _isConfirmingReplace;
        private set => SetProperty(ref _isConfirmingReplace, value);
    }

    private string _errorText = "";
    public string ErrorText
    {
        get => _errorText;
        private set
        {
            SetProperty(ref _errorText, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => ErrorText.Length > 0;

    public RelayCommand StartCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand NextPartCommand { get; }
    public RelayCommand ListenCommand { get; }
    public RelayCommand AgainCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand ConfirmReplaceCommand { get; }
    public RelayCommand CancelReplaceCommand { get; }
    public RelayCommand ExitCommand { get; }

    public PortfolioRecordViewModel(
        IReadOnlyList<PortfolioRecordPart> parts,
        string title, string levelText,
        Brush coverFill, ImageSource? picture, bool hasExisting,
        IAudioRecorder recorder, IAudioPlayer player, ISoundEffectPlayer sounds,
        Func<IReadOnlyList<PortfolioRecordPiece>, Task> save, Action exit)
    {
        // An empty list becomes one untitled part with no lines, so _parts[0] and
        // _parts[PartIndex] never index an empty list.
        _parts = parts.Count > 0
            ? parts
            : [new PortfolioRecordPart("", Array.Empty<PortfolioRecordLine>())];
        Title = title;
        LevelText = levelText;
        CoverFill = coverFill;
        Picture = picture;
        HasExisting = hasExisting;
        _recorder = recorder;
        _player = player;
        _sounds = sounds;
        _save = save;

        // Runs before the commands exist; see the null check in the PartIndex setter.
        ShowPart(0);
        for (var i = 0; i < WaveBarCount; i++)
        {
            WaveBars.Add(new LibraryWaveBar());
        }

        _clock.Tick += (_, _) =>
        {
            // Whole seconds, truncated, measured from the wall-clock start time.
            Elapsed = (int)(DateTime.UtcNow - _startedAt).TotalSeconds;
        };

        StartCommand = new RelayCommand(StartAsync, () => IsReady);
        StopCommand = new RelayCommand(StopRecording, () => IsRecording);
        NextPartCommand = new RelayCommand(NextPart, () => IsRecording && HasNextPart);
        ListenCommand = new RelayCommand(ToggleListenAsync, () => IsRecorded);
        AgainCommand = new RelayCommand(Again, () => IsRecorded);
        SaveCommand = new RelayCommand(SaveAsync, () => IsRecorded);
        // Saves without checking HasExisting again, because the user has just confirmed.
        ConfirmReplaceCommand = new RelayCommand(async () =>
        {
            IsConfirmingReplace = false;
            await DoSaveAsync();
        });
        CancelReplaceCommand = new RelayCommand(() => IsConfirmingReplace = false);
        ExitCommand = new RelayCommand(() =>
        {
            Stop();
            exit();
        });
    }

    private async Task StartAsync()
    {
        // Guards against a second start while one is running.
        if (!IsReady)
        {
            return;
        }
        ErrorText = "";
        // With no microphone, the screen stays Ready and a dialog is shown.
        if (!_recorder.HasMicrophone())
        {
            SelmelinDialog.Show(SelmelinDialogKind.Info, null, null, null);
            return;
        }

        _sounds.Play(SoundEffect.Correct);   // 녹음 시작 소리
        _recordCts = new CancellationTokenSource();
        _startedAt = DateTime.UtcNow;
        // Earlier cut points and chapter position are reset so a new take starts at chapter 1.
        _cuts.Clear();
        ShowPart(0);
        Elapsed = 0;
        // Entering Recording enables Stop and NextPart before the long await below.
        State = StateRecording;
        _clock.Start();

        RecordingResult result;
        try
        {
            // Awaited until the recorder returns or the token is cancelled; PushLevel is called
            // with each level reading. A thrown exception becomes a result carrying its message.
            result = await _recorder.RecordAsync(MaxSeconds, int.MaxValue, _recordCts.Token, PushLevel, 1000, 600);
        }
        catch (Exception e)
        {
            AppLog.Warn("[포트폴리오] 녹음 실패 — 녹음기", e);
            result = new RecordingResult { ErrorMessage = e.Message };
        }
        // These run on every path after recording, so the clock and bars never keep moving.
        _clock.Stop();
        ClearWave();

        if (result.MicPermissionDenied)
        {
            State = StateReady;
            SelmelinDialog.Show(SelmelinDialogKind.Info, null, null, null);
            return;
        }
        // The threshold is 44 + 32 000 = 32 044 bytes, so one second of sound or less is treated
        // as empty and the state returns to Ready.
        if (result.WavData.Length <= WavHeaderBytes + WavBytesPerSecond)
        {
            // 1초 이하 — 거의 안 담긴 것.
            State = StateReady;
            ShowPart(0);
            ErrorText = "소리가 거의 안 담겼어요 — 마이크 가까이에서 다시 읽어요";
            return;
        }
        // 녹음 길이를 넘는 나눔 자리는 버린다.
        var total = (result.WavData.Length - WavHeaderBytes) / (double)WavBytesPerSecond;
        _cuts.RemoveAll(c => c >= total);
        // Wav is set before Elapsed so that DurationSec reads the new data.
        Wav = result.WavData;
        Elapsed = DurationSec;
        State = StateRecorded;
    }

    private void StopRecording()
    {
        if (!IsRecording)
        {
            return;
        }
        _sounds.Play(SoundEffect.MissionSuccess);   // 멈추기 소리
        // Only cancels; StartAsync's continuation does the state change and keeps the WAV.
        _recordCts?.Cancel();
    }

    /// <summary>챕터를 다 읽었다 — 녹음은 이어 가며 나눌 자리를 적고 화면을 다음 챕터로 넘긴다.</summary>
    private void NextPart()
    {
        if (!IsRecording || !HasNextPart)
        {
            return;
        }
        // Seconds since _startedAt, the same origin Split uses when it turns cuts into byte
        // offsets.
        _cuts.Add((DateTime.UtcNow - _startedAt).TotalSeconds);
        ShowPart(PartIndex + 1);
    }

    /// <summary>화면의 챕터를 바꾼다 — 문장판·제목을 맞춘다.</summary>
    private void ShowPart(int index)
    {
        // Clamped so that an index past either end shows the nearest chapter.
        PartIndex = Math.Clamp(index, 0, _parts.Count - 1);
        Lines.Clear();
        foreach (var l in _parts[PartIndex].Lines)
        {
            Lines.Add(l);
        }
    }

    /// <summary>녹음기의 마이크 값을 파형 맨 앞 막대에 넣고 나머지를 한 칸씩 민다 — 화면 스레드에서.</summary>
    private void PushLevel(double rms)
    {
        // Example: rms 0.05 × 8 = 0.4; rms 0.2 gives 1.6, which is clamped to 1.
        var level = Math.Clamp(rms * MicGain, 0, 1);
        // The level callback may arrive off the UI thread, so bar updates are queued to the
        // dispatcher. Without an Application, nothing is drawn.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        dispatcher?.BeginInvoke(() =>
        {
            // Runs from the last bar down so each bar copies its neighbour before that neighbour
            // is overwritten.
            for (var i = WaveBars.Count - 1; i > 0; i--)
            {
                WaveBars[i].Height = WaveBars[i - 1].Height;
                WaveBars[i].Tone = WaveBars[i - 1].Tone;
            }
            if (WaveBars.Count > 0)
            {
                WaveBars[0].Height = LibraryWaveBar.HeightOf(level);
                // Levels above 0.08 count as voice for colouring; quieter input is only lit.
                WaveBars[0].Tone = level > 0.08 ? "Voice" : "Lit";
            }
        });
    }

    private void ClearWave()
    {
        foreach (var bar in WaveBars)
        {
            // Resting look: height 2, dim tone.
            bar.Height = 2;
            bar.Tone = "Dim";
        }
    }

    private async Task ToggleListenAsync()
    {
        if (IsPlaying)
        {
            StopPlayback();
            return;
        }
        if (Wav is null)
        {
            return;
        }
        // A fresh token per playback; StopPlayback cancels it.
        _playCts = new CancellationTokenSource();
        IsPlaying = true;
        try
        {
            await _player.PlayAsync(Wav, _playCts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            AppLog.Warn("[포트폴리오] 녹음 들어보기 실패 — 재생기", e);
        }
        // Reached after a normal end, a cancel or a logged failure, so the button always returns
        // to 들어보기.
        IsPlaying = false;
    }

    private void StopPlayback()
    {
        _playCts?.Cancel();
        try
        {
            _player.Stop();
        }
        catch (Exception e)
        {
            AppLog.Warn("[포트폴리오] 재생 멈춤 실패 — 재생기", e);
        }
        // Set here as well, so the label flips at once without waiting for PlayAsync to return.
        IsPlaying = false;
    }

    private void Again()
    {
        StopPlayback();
        // Drops the take and its cut points and returns to chapter 1.
        Wav = null;
        _cuts.Clear();
        ShowPart(0);
        Elapsed = 0;
        IsConfirmingReplace = false;
        State = StateReady;   // 첫 챕터부터 다시 읽는다
    }

    private Task SaveAsync()
    {
        if (!IsRecorded || Wav is null)
        {
            return Task.CompletedTask;
        }
        // Playback stops before both the confirmation and the save.
        StopPlayback();
        if (HasExisting)
        {
            IsConfirmingReplace = true;   // 덮어쓰기 확인 — 아니오면 저장하지 않는다
            return Task.CompletedTask;
        }
        return DoSaveAsync();
    }

    private async Task DoSaveAsync()
    {
        if (Wav is null)
        {
            return;
        }
        var pieces = Split(Wav, _cuts);
        // 1초가 안 되는 조각이 있으면 저장하지 않는다.
        var tooShort = pieces.FindIndex(p => p.Seconds < 1);
        if (tooShort >= 0)
        {
            ErrorText = $"챕터 {tooShort + 1} 녹음이 너무 짧아요 — [다시 녹음]으로 다시 읽어요";
            return;
        }
        // Saving disables every state-gated command. On success the state stays Saving; only
        // failure returns to Recorded so the user can retry.
        State = StateSaving;
        try
        {
            await _save(pieces);
        }
        catch (Exception e)
        {
            AppLog.Warn("[포트폴리오] 녹음 저장 실패 — 장부·파일", e);
            ErrorText = "저장하지 못했어요 — 다시 눌러 보고, 그래도 안 되면 선생님께 말해요";
            State = StateRecorded;
        }
    }

    /// <summary>이어 녹음한 WAV 하나를 나눈 자리마다 챕터별 작은 WAV로 나눈다.</summary>
    public static List<PortfolioRecordPiece> Split(byte[] wav, IReadOnlyList<double> cuts)
    {
        // Byte count of the sound data; cut offsets are clamped to it.
        var data = Math.Max(0, wav.Length - WavHeaderBytes);
        var bounds = new List<int> { 0 };
        foreach (var c in cuts.OrderBy(c => c))
        {
            // Cuts are sorted, then each is converted to bytes, rounded down to an even sample
            // boundary and clamped between the previous bound and the end, so bounds never
            // decrease. Equal cuts give zero-length pieces.
            bounds.Add(Math.Clamp((int)(c * WavBytesPerSecond) & ~1, bounds[^1], data));  // 표본 경계(2바이트)에 맞춘다
        }
        bounds.Add(data);

        var pieces = new List<PortfolioRecordPiece>();
        // Example: 96 000 data bytes with cut 1.5 s gives bounds 0, 48 000, 96 000, which makes
        // two 48 000-byte pieces.
        for (var i = 0; i < bounds.Count - 1; i++)
        {
            var len = bounds[i + 1] - bounds[i];
            var bytes = new byte[WavHeaderBytes + len];
            WriteHeader(bytes, len);
            Buffer.BlockCopy(wav, WavHeaderBytes + bounds[i], bytes, WavHeaderBytes, len);
            // Whole seconds by integer division: 48 000 bytes is 1 s, 31 999 bytes is 0 s, which
            // DoSaveAsync rejects.
            pieces.Add(new PortfolioRecordPiece(bytes, len / WavBytesPerSecond));
        }
        return pieces;
    }

    /// <summary>
    /// Fills the 44-byte PCM header: RIFF size 36 + data, a 16-byte fmt chunk with format 1, 1
    /// channel, 16 000 Hz, byte rate 32 000, block align 2, 16 bits, then the data chunk size.
    /// </summary>
    private static void WriteHeader(byte[] b, int dataLen)
    {
        void Text(int at, string t)
        {
            for (var i = 0; i < 4; i++)
            {
                // Each tag is four ASCII characters, so a char-to-byte cast is enough.
                b[at + i] = (byte)t[i];
            }
        }
        void I32(int at, int v) => BitConverter.GetBytes(v).CopyTo(b, at);
        void I16(int at, short v) => BitConverter.GetBytes(v).CopyTo(b, at);
        Text(0, "RIFF");
        I32(4, 36 + dataLen);
        Text(8, "WAVE");
        Text(12, "fmt ");
        I32(16, 16);
        I16(20, 1);
        I16(22, 1);
        I32(24, 16_000);
        I32(28, WavBytesPerSecond);
        I16(32, 2);
        I16(34, 16);
        Text(36, "data");
        I32(40, dataLen);
    }

    /// <summary>설계 화면용 — 녹음 중 모습(경과 시간, 흉내 낸 파형).</summary>
    public void ShowRecording(int seconds, int partIndex = 0)
    {
        _cuts.Clear();
        for (var p = 0; p < partIndex; p++)
        {
            // Evenly spaced fake cuts. Example: 90 seconds with partIndex 2 gives cuts at 30 and
            // 60.
            _cuts.Add(seconds * (p + 1.0) / (partIndex + 1));
        }
        ShowPart(partIndex);
        Elapsed = seconds;
        var rng = new Random(3);
        foreach (var bar in WaveBars)
        {
            bar.Height = LibraryWaveBar.HeightOf(rng.NextDouble());
            bar.Tone = rng.NextDouble() > 0.3 ? "Voice" : "Lit";
        }
        State = StateRecording;
    }

    /// <summary>설계 화면용 — 녹음 끝 모습(빈 WAV, 흉내 낸 파형, 받은 나눔 자리).</summary>
    public void ShowRecorded(int seconds, params double[] cuts)
    {
        _cuts.Clear();
        _cuts.AddRange(cuts);
        // An all-silent WAV sized so that DurationSec equals seconds. Example: 5 gives 44 + 160
        // 000 bytes.
        Wav = new byte[WavHeaderBytes + (seconds * WavBytesPerSecond)];
        Elapsed = seconds;
        var rng = new Random(7);
        foreach (var bar in WaveBars)
        {
            bar.Height = LibraryWaveBar.HeightOf(rng.NextDouble());
            bar.Tone = "Voice";
        }
        State = StateRecorded;
    }

    /// <summary>다른 화면으로 — 녹음·재생을 멈춘다.</summary>
    public void Stop()
    {
        // Cancelling the recording token makes StartAsync finish its own cleanup; playback is
        // stopped right away.
        _recordCts?.Cancel();
        _clock.Stop();
        StopPlayback();
    }
}
