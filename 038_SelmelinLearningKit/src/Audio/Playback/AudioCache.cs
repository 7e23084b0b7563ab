using System.Collections.Concurrent;
using Selmelin.WPF.Common.Services.Network;
using System.Net.Http;

namespace Selmelin.Learning.Kit.Audio.Playback
{
    /// <summary>
    /// Selmelin.WPF.Academy — 오디오 캐시 (In-Memory, 세션 스코프).
    /// 앱 시작 시 Singleton으로 등록되며 PreloadAsync로 오디오 바이너리를 캐시합니다.
    /// 캐시 미스 시 즉시 다운로드 후 캐시에 저장합니다.
    /// </summary>
    public sealed class AudioCache : IAudioCache
    {
        private readonly ICdnService _cdnService;
        private readonly HttpClient _http;

        /// <summary>
        /// In-Memory 캐시 저장소.
        /// Key: 원본 audioUrl (상대경로 또는 전체 URL)
        /// Value: 오디오 바이너리 (byte[])
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _cache = new();

        /// <summary>
        /// 동일 audioUrl에 대한 중복 다운로드 방지용 SemaphoreSlim.
        /// audioUrl마다 별도 락을 만들기엔 복잡하므로 단일 락 사용.
        /// </summary>
        private readonly SemaphoreSlim _downloadLock = new(1, 1);

        public AudioCache(ICdnService cdnService)
        {
            _cdnService = cdnService;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <inheritdoc />
        public async Task PreloadAsync(string audioUrl, CancellationToken ct = default)
        {
            // Null or empty URLs are ignored and never cached.
            if (string.IsNullOrEmpty(audioUrl)) return;

            // 이미 캐시에 있으면 스킵
            if (_cache.ContainsKey(audioUrl)) return;

            // 다운로드 락 획득 (중복 다운로드 방지)
            await _downloadLock.WaitAsync(ct);
            try
            {
                // 락 획득 후 재확인 (다른 스레드가 이미 받았을 수 있음)
                if (_cache.ContainsKey(audioUrl)) return;

                string fullUrl;

                // 상대경로면 Workers에서 서명 URL 발급
                if (audioUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    audioUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    fullUrl = audioUrl;
                }
                else
                {
                    // Relative paths go through the CDN service for a full URL; an empty result
                    // leaves the entry uncached so a later call retries.
                    var signed = await _cdnService.GetSignedUrlAsync(audioUrl);
                    if (string.IsNullOrEmpty(signed)) return;
                    fullUrl = signed;
                }

                // 오디오 바이너리 다운로드
                var bytes = await _http.GetByteArrayAsync(fullUrl, ct);

                // 메모리 캐시에 저장 (원본 audioUrl을 키로 사용)
                _cache[audioUrl] = bytes;
            }
            catch (Exception)
            {
                // 네트워크 실패 시 조용히 무시 (다음 재생 시도 때 재시도됨)
            }
            finally
            {
                // Release always runs, including on the early returns inside the try.
                _downloadLock.Release();
            }
        }

        /// <inheritdoc />
        public byte[]? GetCachedBytes(string audioUrl)
        {
            return _cache.TryGetValue(audioUrl, out var bytes) ? bytes : null;
        }

        /// <inheritdoc />
        public bool IsCached(string audioUrl)
        {
            return _cache.ContainsKey(audioUrl);
        }

        /// <inheritdoc />
        public void Clear()
        {
            System.Diagnostics.Debug.WriteLine($"[AudioCache] 캐시 정리 — {_cache.Count}개 항목");
            _cache.Clear();
        }
    }
}
