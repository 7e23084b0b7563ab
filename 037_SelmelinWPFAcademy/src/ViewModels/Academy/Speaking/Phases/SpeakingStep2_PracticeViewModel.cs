using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Speaking.Phases;

/// <summary>
/// Step 2 — 발음 연습. 각 문장을 영상으로 보여주고 VAD로 5회 반복 측정한다.
///
/// 흐름:
/// 1. 뷰가 VideoUrl(Signed URL)에서 영상 재생
/// 2. 영상 끝나면 VAD 감지 시작
/// 3. 발성 감지 → RepeatCount++ (도트 1개 ON)
///    - RepeatCount &lt; 5 → 영상 재재생 요청 후 1단계로 돌아옴
///    - RepeatCount = 5 → 다음 문장으로 진행
/// 4. 마지막 문장까지 완료 시 Completed 호출
/// </summary>
public class SpeakingStep2_PracticeViewModel : BaseViewModel
{
    private readonly IReadOnlyList<SpeakingSentence> _sentences;
    private readonly IVadDetector _vad;
    private readonly CdnService _cdn;

    private int _currentSentenceIndex;
    private string? _videoUrl;
    private int _repeatCount;
    private bool _isListening;

    private const int RequiredRepeatCount = 5;

    /// <summary>모든 문장을 다 끝내면 호출됨</summary>
    public Action? Completed { get; set; }

    /// <summary>뷰가 영상을 처음부터 다시 재생하라고 요청하는 이벤트 (반복 횟수가 남았을 때 호출됨)</summary>
    public Action? ReplayVideoRequested { get; set; }

    // ── 공개 상태 ────────────────────────────────────────────────

    public int CurrentSentenceIndex
    {
        get => _currentSentenceIndex;
        private set
        {
            // The equality check skips notifying the five dependent properties when the index is
            // unchanged; InitializeAsync relies on this by raising them itself.
            if (_currentSentenceIndex == value) return;
            SetProperty(ref _currentSentenceIndex, value);
            // 문장이 바뀌면 모든 표시 정보가 통째로 바뀌니, 한 번에 알려줍니다.
            OnPropertyChanged(nameof(CurrentSentence));
            OnPropertyChanged(nameof(SituationQuestion));
            OnPropertyChanged(nameof(SentenceKo));
            OnPropertyChanged(nameof(SentenceEn));
            OnPropertyChanged(nameof(ProgressLabel));
        }
    }

    public SpeakingSentence? CurrentSentence =>
        _currentSentenceIndex >= 0 && _currentSentenceIndex < _sentences.Count
            ? _sentences[_currentSentenceIndex]
            : null;

    public string? VideoUrl
    {
        get => _videoUrl;
        private set => SetProperty(ref _videoUrl, value);
    }

    public string SituationQuestion => CurrentSentence?.SituationQuestion ?? "";
    public string SentenceKo => CurrentSentence?.SentenceKo ?? "";
    public string SentenceEn => CurrentSentence?.SentenceEn ?? "";
    public string ProgressLabel => _sentences.Count > 0
        ? $"{_currentSentenceIndex + 1} / {_sentences.Count}"
        : "0 / 0";

    public int RepeatCount
    {
        get => _repeatCount;
        private set
        {
            if (_repeatCount == value) return;
            SetProperty(ref _repeatCount, value);
            // The dots are rebuilt from _repeatCount, so the field must already hold the new value
            // here.
            RebuildRepeatDots();
        }
    }

    public bool IsListening
    {
        get => _isListening;
        private set => SetProperty(ref _isListening, value);
    }

    // 5개 도트의 켜짐/꺼짐 상태. bool 하나로 표현 (true=켜짐)
    public ObservableCollection<bool> RepeatDots { get; } = new();

    // ── 생성자 ──────────────────────────────────────────────────

    public SpeakingStep2_PracticeViewModel(
        IReadOnlyList<SpeakingSentence> sentences,
        IVadDetector vad,
        CdnService cdn)
    {
        _sentences = sentences ?? throw new ArgumentNullException(nameof(sentences));
        _vad = vad ?? throw new ArgumentNullException(nameof(vad));
        _cdn = cdn ?? throw new ArgumentNullException(nameof(cdn));

        RebuildRepeatDots();
    }

    // ── 라이프사이클 ────────────────────────────────────────────

    /// <summary>화면 진입 시 호출</summary>
    public async Task InitializeAsync()
    {
        // With no sentences, Completed fires at once and no video or voice detection starts.
        if (_sentences.Count == 0)
        {
            Completed?.Invoke();
            return;
        }

        // 첫 문장부터 시작 (CurrentSentenceIndex는 이미 0이지만 강제 갱신)
        _currentSentenceIndex = 0;
        // The setter would skip notification because the index is already 0, so each dependent
        // property is raised directly.
        OnPropertyChanged(nameof(CurrentSentenceIndex));
        OnPropertyChanged(nameof(CurrentSentence));
        OnPropertyChanged(nameof(SituationQuestion));
        OnPropertyChanged(nameof(SentenceKo));
        OnPropertyChanged(nameof(SentenceEn));
        OnPropertyChanged(nameof(ProgressLabel));

        _repeatCount = 0;
        OnPropertyChanged(nameof(RepeatCount));
        RebuildRepeatDots();

        // Reading CurrentSentence here has no effect; the index and labels were already raised
        // above.
        _ = CurrentSentence;

        await LoadVideoUrlAsync();
    }

    private async Task LoadVideoUrlAsync()
    {
        var current = CurrentSentence;
        if (current is null || string.IsNullOrWhiteSpace(current.VideoClipUrl))
        {
            VideoUrl = null;
            return;
        }

        try
        {
            VideoUrl = await _cdn.GetSignedUrlAsync(current.VideoClipUrl);
        }
        catch
        {
            // Any failure while signing the URL leaves VideoUrl null rather than throwing into the
            // view.
            VideoUrl = null; // UI가 자체 fallback 메시지 표시
        }
    }

    /// <summary>
    /// 영상이 끝나면 호출. VAD 감지 시작.
    /// </summary>
    public async Task OnVideoEndedAsync()
    {
        if (CurrentSentence is null) return;
        await StartVadAsync();
    }

    private async Task StartVadAsync()
    {
        IsListening = true;
        // OnSpeechDetected and OnSilenceTimeout are async void, so an exception inside them is not
        // returned to this await.
        var ok = await _vad.StartAsync(OnSpeechDetected, OnSilenceTimeout);
        if (!ok)
        {
            // 마이크 권한 거부 등 → 사용자에게 알림
            IsListening = false;
            if (_vad.MicPermissionDenied)
            {
                MessageBox.Show(
                    "마이크에 접근할 수 없습니다. 마이크가 연결되어 있는지 확인해 주세요.",
                    "Selmelin English",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }

    private async void OnSpeechDetected()
    {
        // 도트 1개 ON
        RepeatCount++;

        // VAD 정리 (더는 발화 안 잡도록)
        await _vad.StopAsync();
        IsListening = false;

        // With RequiredRepeatCount of 5, the fifth detection advances; detections one to four
        // request a replay, and the view must call OnVideoEndedAsync again to listen.
        if (RepeatCount >= RequiredRepeatCount)
        {
            // 5회 완료 → 다음 문장으로
            await AdvanceToNextSentenceAsync();
        }
        else
        {
            // 5회 미만 → 영상을 처음부터 다시 재생 후 다시 1단계
            ReplayVideoRequested?.Invoke();
        }
    }

    private async void OnSilenceTimeout()
    {
        // 무발화 시간 초과 → 감지 중지 후 안내
        await _vad.StopAsync();
        IsListening = false;

        MessageBox.Show(
            "10초간 발화가 감지되지 않았습니다.\n마이크를 확인해 주세요.",
            "Selmelin English",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // 같은 문장에서 다시 감지 시작
        if (CurrentSentence is not null)
            await StartVadAsync();
    }

    private async Task AdvanceToNextSentenceAsync()
    {
        // On the last sentence RepeatCount stays at 5, so all dots remain lit when Completed
        // fires.
        if (_currentSentenceIndex >= _sentences.Count - 1)
        {
            // 마지막 문장까지 끝남 → 완료
            Completed?.Invoke();
            return;
        }

        // 다음 문장으로
        RepeatCount = 0;
        CurrentSentenceIndex++;
        await LoadVideoUrlAsync();
    }

    /// <summary>화면 퇴장 시 정리</summary>
    public async Task CleanupAsync()
    {
        await _vad.StopAsync();
        IsListening = false;
    }

    private void RebuildRepeatDots()
    {
        RepeatDots.Clear();
        for (int i = 0; i < RequiredRepeatCount; i++)
        {
            // Dot i is lit when i < count; for example a count of 2 gives true, true, false,
            // false, false.
            RepeatDots.Add(i < _repeatCount);
        }
    }
}
