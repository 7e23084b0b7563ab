using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelin.Learning.Kit.Audio.Recording;

public interface IVadDetector
{
    /// <summary>
    /// VAD 감지 시작. onSpeechDetected 최초 1회 발화, onSilenceTimeout 최초 1회 발화.
    /// </summary>
    Task<bool> StartAsync(
        Action onSpeechDetected,
        Action onSilenceTimeout,
        int minSpeechMs = 500,
        CancellationToken ct = default);

    Task StopAsync();

    /// <summary>
    /// Lets callers tell a denied microphone apart from plain silence.
    /// </summary>
    bool MicPermissionDenied { get; }
}
