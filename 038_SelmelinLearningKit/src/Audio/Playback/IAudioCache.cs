using System.Threading;
using System.Threading.Tasks;

namespace Selmelin.Learning.Kit.Audio.Playback;

/// <summary>
/// 큐 아이템 audioUrl을 백그라운드에서 선제 다운로드해두고,
/// 파트 재생 시 캐시된 바이트를 꺼내 씁니다.
/// </summary>
public interface IAudioCache
{
    /// <summary>백그라운드에서 audioUrl을 다운로드해 메모리에 캐시합니다.</summary>
    Task PreloadAsync(string audioUrl, CancellationToken ct = default);

    /// <summary>캐시에 있으면 바이트 반환, 없으면 null.</summary>
    byte[]? GetCachedBytes(string audioUrl);

    /// <summary>이미 캐시된 항목 여부.</summary>
    bool IsCached(string audioUrl);

    /// <summary>세션 종료 또는 페이지 이탈 시 캐시 전체 제거.</summary>
    void Clear();
}
