/*
 * Shared base for the phonics step screens. Derived steps call SetProgress when a step loads,
 * PlayAsync and PauseAsync inside their run loops, and Complete when done; the host wires
 * OnCompleted and OnExitRequested. One CancellationTokenSource ties these together. Dispose
 * cancels it, which ends a pending sound or pause, makes PauseAsync return false so loops stop,
 * and blocks any later Complete.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 한 스텝 화면의 공통 뼈대 — 지시문·진행 표시, 나가기, 끝 알림, 소리 한 번 내기.
/// </summary>
public abstract class PhonicsStepViewModelBase : BaseViewModel
{
    protected readonly IAudioCache AudioCache;
    protected readonly IAudioPlayer AudioPlayer;
    protected readonly LogService Log;
    /// <summary>
    /// One token is shared by every sound and pause of the step, so a single Cancel stops them all.
    /// </summary>
    protected readonly CancellationTokenSource Cts = new();
    private bool _completed;

    protected PhonicsStepViewModelBase(IAudioCache audioCache, IAudioPlayer audioPlayer, LogService log)
    {
        AudioCache = audioCache;
        AudioPlayer = audioPlayer;
        Log = log;
        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
    }

    public Action? OnCompleted { get; set; }
    public Action? OnExitRequested { get; set; }
    public RelayCommand ExitCommand { get; }

    private string _direction = "";
    public string Direction { get => _direction; set => SetProperty(ref _direction, value); }

    private string _progressText = "";
    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }

    private int _progressNo;
    public int ProgressNo { get => _progressNo; set => SetProperty(ref _progressNo, value); }

    private int _progressTotal;
    public int ProgressTotal { get => _progressTotal; set => SetProperty(ref _progressTotal, value); }

    private string _counterText = "";
    public string CounterText { get => _counterText; set => SetProperty(ref _counterText, value); }

    protected void SetProgress(PhonicsStep step, int stepNo, int totalSteps, string defaultDirection)
    {
        // When the step's own Direction is blank, the text passed in by the derived step is used
        // instead.
        Direction = string.IsNullOrWhiteSpace(step.Direction) ? defaultDirection : step.Direction;
        ProgressText = $"{stepNo} / {totalSteps}";
        ProgressNo = stepNo;
        ProgressTotal = totalSteps;
    }

    /// <summary>스텝을 한 번만 끝낸다.</summary>
    protected void Complete()
    {
        // A step being torn down never reports completion, and any call after the first is
        // ignored, so OnCompleted fires at most once.
        if (_completed || Cts.IsCancellationRequested) return;
        _completed = true;
        OnCompleted?.Invoke();
    }

    /// <summary>번들 음원을 받아 한 번 낸다. 받지 못하면 넘어가고, 8초를 넘기면 끊는다.</summary>
    protected async Task PlayAsync(string path)
    {
        var ct = Cts.Token;
        try
        {
            // The sound is preloaded and then read back from the cache. A null result means it
            // could not be fetched; that case is logged at info level and skipped rather than
            // treated as an error.
            await AudioCache.PreloadAsync(path, ct);
            var bytes = AudioCache.GetCachedBytes(path);
            if (bytes is null)
            {
                Log.Info($"[{GetType().Name}] 음원 없음 — {path}");
                return;
            }
            var playTask = AudioPlayer.PlayAsync(bytes, ct);
            // If the 8-second delay finishes first, or is cancelled first, the player is stopped.
            // WhenAny does not throw for a cancelled task; it just returns that task.
            if (await Task.WhenAny(playTask, Task.Delay(TimeSpan.FromSeconds(8), ct)) != playTask)
                AudioPlayer.Stop();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation above ends quietly. Any other failure is logged as a warning instead of
            // being thrown into the step's loop.
            AppLog.Warn($"[{GetType().Name}] 재생 실패 — {path}", ex);
        }
    }

    /// <summary>스텝이 치워졌으면 false.</summary>
    protected async Task<bool> PauseAsync(int ms)
    {
        // The result is false only when the token is cancelled; callers use it to leave their
        // loops without completing.
        try { await Task.Delay(ms, Cts.Token); return true; }
        catch (OperationCanceledException) { return false; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling before disposing lets pending delays and sounds see the cancel; the
            // player is then also stopped directly.
            Cts.Cancel();
            Cts.Dispose();
            AudioPlayer.Stop();
        }
        base.Dispose(disposing);
    }
}
