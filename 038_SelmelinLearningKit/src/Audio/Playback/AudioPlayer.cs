/*
 * Plays an in-memory audio byte array, whole or as a time range, by writing it to a temp file,
 * reading it with MediaFoundationReader and sending it to a WaveOutEvent. Each play call first
 * tears down the previous playback, because the fields track one playback at a time. The returned
 * task completes when the output raises PlaybackStopped or the caller's token fires. Meanwhile a
 * background loop checks the position every 50 ms and stops output at the range end. Stop, Pause
 * and Resume act on the current output, and Dispose runs the same teardown.
 */
using System.IO;
using NAudio.Wave;

namespace Selmelin.Learning.Kit.Audio.Playback
{
    /// <summary>
    /// NAudio 기반 오디오 재생 구현체.
    /// MediaFoundationReader + WaveOutEvent 조합으로 MP3/WAV를 재생.
    /// 구간 재생(PlaySegmentAsync) 지원.
    /// 재생 관련 예외는 모두 조용히 처리 (UI 비차단, 무음 처리).
    /// </summary>
    public sealed class AudioPlayer : IAudioPlayer, IDisposable
    {
        private WaveOutEvent? _waveOut;
        private MediaFoundationReader? _reader;
        private string? _tempFilePath;

        /// <summary>
        /// Linked to the caller's token; Stop and DisposePlayback cancel it to end the
        /// position-monitor loop.
        /// </summary>
        private CancellationTokenSource? _segmentCts;

        /// <inheritdoc />
        public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;

        /// <inheritdoc />
        public TimeSpan Position => _reader?.CurrentTime ?? TimeSpan.Zero;

        /// <inheritdoc />
        public Task PlayAsync(byte[] audioData, CancellationToken ct = default)
        {
            // 전체 재생은 구간 재생에서 (0, maxValue) 설정으로 재사용.
            // endSec이 파일 길이보다 크면 자동으로 파일 끝까지 재생됨.
            return PlaySegmentInternalAsync(audioData, 0, double.MaxValue, ct);
        }

        /// <inheritdoc />
        public Task PlaySegmentAsync(byte[] audioData, double startSec, double endSec, CancellationToken ct = default)
        {
            return PlaySegmentInternalAsync(audioData, startSec, endSec, ct);
        }

        /// <summary>
        /// 구간 재생 내부 구현.
        /// WaveOutEvent.PlaybackStopped 이벤트 + TaskCompletionSource로 완료 대기.
        /// 별도 모니터 작업이 50ms 간격으로 재생 위치를 확인하여 구간 끝에서 정지합니다.
        /// </summary>
        private async Task PlaySegmentInternalAsync(byte[] audioData, double startSec, double endSec, CancellationToken ct)
        {
            if (audioData == null || audioData.Length == 0) return;

            // The previous output, reader, token source and temp file must be released before the
            // fields are overwritten, or they would be orphaned.
            DisposePlayback();

            _segmentCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var tcs = new TaskCompletionSource<bool>();

            try
            {
                // The reader is opened from a path, so the bytes go to a uniquely named temp file,
                // which is deleted by the next DisposePlayback.
                var tempPath = Path.Combine(Path.GetTempPath(), $"selmelin_audio_{Guid.NewGuid():N}.bin");
                _tempFilePath = tempPath;
                await System.IO.File.WriteAllBytesAsync(tempPath, audioData, _segmentCts.Token);

                _reader = new MediaFoundationReader(tempPath);

                var totalSec = _reader.TotalTime.TotalSeconds;
                var clampedStart = Math.Max(0, Math.Min(startSec, totalSec));
                // Example with a 12 s file: start 3 and end 20 give 3..12; start 3 and end 2 give
                // 3..3; start -1 gives 0. PlayAsync's double.MaxValue end always becomes totalSec.
                var clampedEnd = endSec >= totalSec ? totalSec : Math.Max(clampedStart, endSec);

                _reader.CurrentTime = TimeSpan.FromSeconds(clampedStart);

                _waveOut = new WaveOutEvent();
                _waveOut.Init(_reader);

                _waveOut.PlaybackStopped += (_, _) =>
                {
                    tcs.TrySetResult(true);
                };

                _waveOut.Play();

                // Captured locally so the loop keeps watching its own token even after a later
                // call replaces _segmentCts.
                var monitorCts = _segmentCts;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!monitorCts.IsCancellationRequested)
                        {
                            if (_waveOut == null || _reader == null) break;

                            if (_reader.CurrentTime.TotalSeconds >= clampedEnd ||
                                _waveOut.PlaybackState == PlaybackState.Stopped)
                            {
                                break;
                            }

                            await Task.Delay(50, monitorCts.Token);
                        }

                        // Stopping the output raises PlaybackStopped, which completes the awaited
                        // task.
                        try { _waveOut?.Stop(); } catch { }
                    }
                    catch (OperationCanceledException) { }
                });

                // Caller cancellation stops output and completes the task directly; the
                // registration is removed when the method returns.
                using var ctReg = ct.Register(() =>
                {
                    try { _waveOut?.Stop(); } catch { }
                    tcs.TrySetResult(true);
                });

                await tcs.Task;
            }
            catch (Exception)
            {
                // 재생 실패는 UI 흐름을 중단하지 않음.
            }
        }

        /// <inheritdoc />
        public void Stop()
        {
            try { _waveOut?.Stop(); } catch { }
            // Cancelling ends the monitor loop; the awaiting play call finishes through
            // PlaybackStopped.
            _segmentCts?.Cancel();
        }

        /// <inheritdoc />
        public void Pause()
        {
            try { _waveOut?.Pause(); } catch { }
        }

        /// <inheritdoc />
        public void Resume()
        {
            try { _waveOut?.Play(); } catch { }
        }

        private void DisposePlayback()
        {
            _segmentCts?.Cancel();
            _segmentCts?.Dispose();
            _segmentCts = null;

            try { _waveOut?.Stop(); } catch { }
            _waveOut?.Dispose();
            _waveOut = null;

            _reader?.Dispose();
            _reader = null;

            // Delete failures are ignored, and the path is cleared either way.
            if (_tempFilePath != null && System.IO.File.Exists(_tempFilePath))
            {
                try { System.IO.File.Delete(_tempFilePath); } catch { }
            }
            _tempFilePath = null;
        }

        /// <summary>IDisposable — 인스턴스 해제 시 재생 중단 및 리소스 정리.</summary>
        public void Dispose()
        {
            DisposePlayback();
        }
    }
}
