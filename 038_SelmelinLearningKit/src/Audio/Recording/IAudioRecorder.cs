using System.Threading;
using System.Threading.Tasks;

namespace Selmelin.Learning.Kit.Audio.Recording;

public interface IAudioRecorder
{
    /// <summary>
    /// 마이크 녹음을 시작합니다. 무음 또는 최대 시간 초과 시 자동으로 종료됩니다.
    /// </summary>
    Task<RecordingResult> RecordAsync(
        int maxSeconds = 20,
        int silenceMs = 1500,
        CancellationToken ct = default,
        Action<double>? onLevelChanged = null,
        int startGraceMs = 1000,
        int leadingSkipMs = 0);

    bool HasMicrophone();
}
