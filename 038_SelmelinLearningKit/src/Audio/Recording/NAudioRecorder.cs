using System.IO;
using NAudio.Wave;

namespace Selmelin.Learning.Kit.Audio.Recording
{
    /// <summary>
    /// NAudio 기반 마이크 녹음 구현체.
    /// WaveInEvent로 16kHz·16bit·Mono PCM을 캡처하고 WAV blob을 반환합니다.
    /// </summary>
    public sealed class NAudioRecorder : IAudioRecorder
    {
        /// <summary>음성 감지 전환 임계값 (RMS 기준 0.01 = 약 -40dBFS).</summary>
        private const float SILENCE_THRESHOLD = 0.01f;

        /// <summary>녹음 시작 후 이 시간 이내엔 무음 타임아웃 판정 억제 (ms).</summary>
        private const int START_GRACE_MS = 1000;

        // ─────────────────────── IAudioRecorder ───────────────────────

        /// <inheritdoc />
        public async Task<RecordingResult> RecordAsync(
            int maxSeconds = 20,
            int silenceMs = 1500,
            CancellationToken ct = default,
            Action<double>? onLevelChanged = null,
            int startGraceMs = START_GRACE_MS,
            int leadingSkipMs = 0)
        {
            var result = new RecordingResult();

            // ── 마이크 장치 자체가 없는 경우 즉시 거부 처리 ──
            if (WaveInEvent.DeviceCount == 0)
            {
                // No input device is reported through MicPermissionDenied as well, so callers see
                // one flag for "cannot record".
                result.MicPermissionDenied = true;
                result.ErrorMessage = "마이크 입력 장치가 없습니다.";
                return result;
            }

            WaveInEvent? waveIn = null;
            MemoryStream? pcmStream = null;

            // 상태 변수
            int silenceMsAccum = 0;       // 현재 무음으로 누적된 ms
            bool stopRequested = false;   // 종료 요청 플래그
            var startedAt = DateTime.UtcNow;
            var tcs = new TaskCompletionSource<bool>();

            try
            {
                waveIn = new WaveInEvent
                {
                    DeviceNumber = 0,
                    WaveFormat = new WaveFormat(16000, 16, 1), // 16kHz·16bit·Mono
                    BufferMilliseconds = 50
                };

                pcmStream = new MemoryStream();

                waveIn.DataAvailable += (_, e) =>
                {
                    // Buffers that arrive after a stop request are dropped so the WAV ends where
                    // the stop was decided.
                    if (stopRequested) return;
                    if ((DateTime.UtcNow - startedAt).TotalMilliseconds < leadingSkipMs) return;

                    pcmStream.Write(e.Buffer, 0, e.BytesRecorded);

                    // RMS 계산
                    float rms = ComputeRms(e.Buffer, e.BytesRecorded);
                    onLevelChanged?.Invoke(rms);
                    // Elapsed time comes from the wall clock, while silence is counted in buffer
                    // lengths; the two can drift if callbacks are delayed.
                    int elapsed = (int)(DateTime.UtcNow - startedAt).TotalMilliseconds;

                    if (elapsed >= startGraceMs)
                    {
                        // 무음 판정
                        if (rms < SILENCE_THRESHOLD)
                        {
                            // Each quiet buffer adds 50 ms; with the default 1500 ms, 30
                            // consecutive quiet buffers end the recording.
                            silenceMsAccum += waveIn.BufferMilliseconds;
                            if (silenceMsAccum >= silenceMs)
                            {
                                stopRequested = true;
                                try { waveIn.StopRecording(); } catch { }
                            }
                        }
                        else
                        {
                            silenceMsAccum = 0;
                        }
                    }
                    else
                    {
                        // 시작 1초 이내: 무음 타임아웃 누적 억제
                        silenceMsAccum = 0;
                    }

                    // maxSeconds 도달 시 종료
                    if (elapsed >= maxSeconds * START_GRACE_MS)
                    {
                        stopRequested = true;
                        try { waveIn.StopRecording(); } catch { }
                    }
                };

                waveIn.RecordingStopped += (_, _) =>
                {
                    // RecordAsync only completes when NAudio raises RecordingStopped, whether stop
                    // came from silence, the time limit or cancellation.
                    tcs.TrySetResult(true);
                };

                waveIn.StartRecording();

                // CancellationToken 연결
                using var ctReg = ct.Register(() =>
                {
                    stopRequested = true;
                    try { waveIn?.StopRecording(); } catch { }
                });

                await tcs.Task;

                // PCM → WAV 변환
                var pcmBytes = pcmStream.ToArray();
                result.WavData = WrapPcmAsWav(pcmBytes, waveIn.WaveFormat);
            }
            catch (NAudio.MmException mmEx)
            {
                // 마이크 권한 없음 / 장치 점유 등
                result.MicPermissionDenied = true;
                result.ErrorMessage = mmEx.Message;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                try { waveIn?.Dispose(); } catch { }
                try { pcmStream?.Dispose(); } catch { }
            }

            return result;
        }

        public bool HasMicrophone() => WaveInEvent.DeviceCount > 0;

        /// <summary>
        /// PCM 버퍼에서 RMS(Root Mean Square) 값을 계산합니다.
        /// </summary>
        /// <param name="buffer">PCM 바이트 배열.</param>
        /// <param name="bytesRecorded">유효 바이트 수.</param>
        /// <returns>0.0(무음) ~ 1.0(최대) 범위의 RMS 값.</returns>
        private static float ComputeRms(byte[] buffer, int bytesRecorded)
        {
            if (bytesRecorded == 0) return 0f;

            long sum = 0;
            // Samples are 16-bit little-endian, so every two bytes form one signed sample; an odd
            // trailing byte is not expected.
            int samples = bytesRecorded / 2; // 16bit = 2bytes per sample

            for (int i = 0; i < bytesRecorded; i += 2)
            {
                short sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                sum += (long)sample * sample;
            }

            double meanSquare = (double)sum / samples;
            double rms = Math.Sqrt(meanSquare);

            // Int16 최댓값 32768 기준으로 정규화 (0.0~1.0)
            return (float)(rms / 32768.0);
        }

        /// <summary>
        /// PCM 바이트 배열을 WAV 컨테이너 byte[]로 변환합니다.
        /// </summary>
        /// <param name="pcmData">PCM 16bit Mono 16kHz 데이터.</param>
        /// <param name="fmt">녹음에 사용한 WaveFormat.</param>
        private static byte[] WrapPcmAsWav(byte[] pcmData, WaveFormat fmt)
        {
            using var ms = new MemoryStream();
            // The writer is disposed before ToArray so the RIFF header sizes are filled in;
            // reading earlier would give a header with wrong lengths.
            using (var writer = new WaveFileWriter(ms, fmt))
            {
                writer.Write(pcmData, 0, pcmData.Length);
            }
            return ms.ToArray();
        }
    }
}
