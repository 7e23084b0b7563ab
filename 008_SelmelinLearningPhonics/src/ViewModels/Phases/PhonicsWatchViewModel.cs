/*
 * Runs the video step. SetStepAsync reads the letter from the step's Val, sets the intro sound
 * path, asks for a signed mouth-video address and sets how many playbacks are needed: two for
 * phonicsWatch2, one otherwise. The view then calls OnViewLoaded, which completes at once when no
 * address was obtained. PlayIntroAsync plays the intro with the video hidden,
 * HandleMediaEndedAsync runs after each playback to decide on a replay, and a media failure logs
 * and completes.
 */
using System.Windows;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 영상 보기 — 안내 소리 뒤 입모양 영상을 튼다. phonicsWatch2는 두 번 본다. 영상이 없으면 넘어간다.
/// </summary>
public class PhonicsWatchViewModel : PhonicsStepViewModelBase
{
    private readonly ICdnService _cdn;
    private string _introSound = "";
    /// <summary>
    /// This counts down in HandleMediaEndedAsync, and reaching zero completes the step.
    /// </summary>
    private int _playsLeft;

    public PhonicsWatchViewModel(ICdnService cdn, IAudioCache audioCache, IAudioPlayer audioPlayer, LogService log)
        : base(audioCache, audioPlayer, log) => _cdn = cdn;

    private string? _videoUrl;
    public string? VideoUrl { get => _videoUrl; set => SetProperty(ref _videoUrl, value); }

    private Visibility _videoVisibility = Visibility.Hidden;
    public Visibility VideoVisibility { get => _videoVisibility; set => SetProperty(ref _videoVisibility, value); }

    private double _videoOpacity;
    public double VideoOpacity { get => _videoOpacity; set => SetProperty(ref _videoOpacity, value); }

    private bool _isIntroVisible;
    public bool IsIntroVisible { get => _isIntroVisible; set => SetProperty(ref _isIntroVisible, value); }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        SetProgress(step, stepNo, totalSteps, "영상을 보고 입모양을 따라하세요.");
        _playsLeft = step.StudyType == "phonicsWatch2" ? 2 : 1;
        var val = string.IsNullOrWhiteSpace(step.Val) ? "" : step.Val.Trim();
        _introSound = val.Length > 0 ? PhonicsMediaPaths.LetterSound(val) : "";
        // With a blank Val, both the intro sound and the video address stay empty, so OnViewLoaded
        // completes the step right away.
        if (val.Length == 0) return;
        try
        {
            VideoUrl = await _cdn.GetSignedUrlAsync(PhonicsMediaPaths.MouthVideo(val));
        }
        catch (Exception ex)
        {
            // A failed lookup leaves VideoUrl unset, which OnViewLoaded treats the same as having
            // no video.
            AppLog.Warn($"[PhonicsWatch] 영상 주소 실패 — {val}", ex);
        }
    }

    public void OnViewLoaded()
    {
        if (string.IsNullOrEmpty(VideoUrl))
        {
            Log.Info("[PhonicsWatch] 영상 없음 — 넘어감");
            Complete();
        }
    }

    /// <summary>안내 소리를 내는 동안 영상을 가린다.</summary>
    public async Task PlayIntroAsync()
    {
        IsIntroVisible = true;
        // Opacity drops to 0 before the sound and returns to 1 afterwards. VideoVisibility starts
        // as Hidden and becomes Visible only here.
        VideoOpacity = 0;
        if (_introSound.Length > 0) await PlayAsync(_introSound);
        IsIntroVisible = false;
        VideoVisibility = Visibility.Visible;
        VideoOpacity = 1;
    }

    /// <summary>영상이 끝났다 — 더 볼 차례면 true, 아니면 스텝을 끝낸다.</summary>
    public Task<bool> HandleMediaEndedAsync()
    {
        // For phonicsWatch2, the first end moves the count from 2 to 1 and returns true. The
        // second end moves it from 1 to 0, completes the step and returns false.
        if (--_playsLeft > 0) return Task.FromResult(true);
        Complete();
        return Task.FromResult(false);
    }

    public void HandleMediaFailed()
    {
        Log.Info($"[PhonicsWatch] 영상 재생 실패 — {VideoUrl}");
        Complete();
    }
}
