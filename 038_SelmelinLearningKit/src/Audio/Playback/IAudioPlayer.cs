using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelin.Learning.Kit.Audio.Playback;

/// <summary>
/// Playback of in-memory audio bytes; Stop, Pause and Resume act on whatever PlayAsync or
/// PlaySegmentAsync is currently playing.
/// </summary>
public interface IAudioPlayer
{
    /// <summary>
    /// 메모리 바이트를 재생하고 완료 시 Task를 반환합니다.
    /// </summary>
    Task PlayAsync(byte[] audioData, CancellationToken ct = default);

    /// <summary>
    /// 문장 단위 TTS 바이트를 지정한 구간(startSec~endSec)만 잘라 재생합니다.
    /// </summary>
    Task PlaySegmentAsync(byte[] audioData, double startSec, double endSec, CancellationToken ct = default);

    /// <summary>
    /// 현재 재생을 즉시 중단합니다.
    /// </summary>
    void Stop();

    /// <summary>
    /// 현재 재생을 일시 정지합니다.
    /// </summary>
    void Pause();

    /// <summary>
    /// 일시 정지된 재생을 재개합니다.
    /// </summary>
    void Resume();

    /// <summary>
    /// 현재 재생 중인지 여부.
    /// </summary>
    bool IsPlaying { get; }

    /// <summary>
    /// 현재 재생 위치.
    /// </summary>
    TimeSpan Position { get; }
}
