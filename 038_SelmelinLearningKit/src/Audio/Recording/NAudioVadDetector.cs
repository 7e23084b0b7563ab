using NAudio.Wave;

namespace Selmelin.Learning.Kit.Audio.Recording
{
    /// <summary>
    /// NAudio 기반 VAD(Voice Activity Detection) 구현체.
    /// RMS 임계값(0.02)으로 발화 판정.
    /// 버퍼 단위 50ms 간격 처리.
    /// </summary>
    public sealed class NAudioVadDetector : IVadDetector
    {
        #region 상수

        /// <summary>소리/무음 판정 임계값 (RMS 기준 0.02 ≈ -34dBFS).</summary>
        private const float SPEECH_THRESHOLD = 0.02f;

        /// <summary>발화 시작 판정 최소 지속 시간 기본값 (ms). StartAsync 파라미터 미지정 시 사용.</summary>
        private const int SPEECH_MIN_DEFAULT_MS = 500;

        /// <summary>발화 중 이 시간 이상 무음이 이어지면 발화 구간 종료로 판정 (ms).</summary>
        private const int SILENCE_BREAK_MS = 1000;

        /// <summary>최초 무음 타임아웃 판정 (ms).</summary>
        private const int SILENCE_TIMEOUT_MS = 10_000;

        /// <summary>WaveIn 버퍼 단위 (ms). 각 OnDataAvailable 호출 당 이 값만큼 증가.</summary>
        private const int BUFFER_MS = 50;

        #endregion

        #region 멤버

        /// <summary>NAudio 캡처 인스턴스.</summary>
        private WaveInEvent? _waveIn;

        /// <summary>발화 감지 시 호출할 콜백 (UI 스레드 Dispatcher 보장).</summary>
        private Action? _onSpeech;

        /// <summary>최초 무음 타임아웃 시 호출할 콜백 (UI 스레드 Dispatcher 보장).</summary>
        private Action? _onTimeout;

        /// <summary>리스너 실행 중 여부.</summary>
        private bool _isRunning;

        /// <summary>RMS 로그용 카운터.</summary>
        private int _rmsLogCounter;

        /// <summary>직전 버퍼의 소리/무음 판정 결과.</summary>
        private bool _lastIsLoud;

        #endregion

        #region VAD 상태 머신 필드

        /// <summary>발화 중 여부 — true면 speech 누적 중, false면 silence 누적 중.</summary>
        private bool _isSpeaking;

        /// <summary>연속 소리 누적 ms (발화 구간 종료 시 _speechMinMs 이상이면 onSpeech 호출).</summary>
        private int _currentSpeechMs;

        /// <summary>발화 중 짧은 무음 누적 ms (SILENCE_BREAK_MS 도달 시 발화 종료 처리).</summary>
        private int _currentPauseMs;

        /// <summary>발화 시작 전 연속 무음 누적 ms (SILENCE_TIMEOUT_MS 도달 시 onTimeout 호출).</summary>
        private int _silenceTotalMs;

        /// <summary>onTimeout 중복 호출 방지 플래그.</summary>
        private bool _timeoutFired;

        /// <summary>발화 인정 최소 지속 시간 (ms). StartAsync에서 주입.</summary>
        private int _speechMinMs = SPEECH_MIN_DEFAULT_MS;

        #endregion

        #region 프로퍼티

        /// <summary>
        /// 마이크 권한/장치를 사용할 수 없을 때 true.
        /// StartAsync 호출 직전 초기화되며, WaveInEvent 생성 실패 시 true로 설정됩니다.
        /// </summary>
        public bool MicPermissionDenied { get; private set; }

        #endregion

        #region IVadDetector 구현

        /// <summary>
        /// 마이크 입력을 감지하는 리스너를 시작합니다.
        /// 장치가 없거나 WaveInEvent 생성 실패 시 false를 반환하고 MicPermissionDenied를 true로 설정합니다.
        /// </summary>
        /// <param name="onSpeechDetected">발화 감지 시 호출 (UI 스레드 보장).</param>
        /// <param name="onSilenceTimeout">10초 무음 타임아웃 시 호출 (UI 스레드 보장).</param>
        /// <param name="minSpeechMs">발화 인정 최소 지속 시간 (ms). 기본값 500ms.</param>
        /// <param name="ct">취소 토큰.</param>
        public Task<bool> StartAsync(Action onSpeechDetected, Action onSilenceTimeout, int minSpeechMs = SPEECH_MIN_DEFAULT_MS, CancellationToken ct = default)
        {
            // minSpeechMs is stored before the running check, so it applies to the new session
            // even when an old one is still stopping.
            _speechMinMs = minSpeechMs;

            if (_isRunning)
            {
                // 이전 세션 잔존 시 먼저 중지
                _ = StopAsync();
            }

            // The flag is reset on every start so a previous denial does not stick once a device
            // appears.
            MicPermissionDenied = false;

            if (WaveInEvent.DeviceCount == 0)
            {
                MicPermissionDenied = true;
                return Task.FromResult(false);
            }

            _onSpeech = onSpeechDetected;
            _onTimeout = onSilenceTimeout;

            // VAD 상태 머신 초기화
            _isSpeaking = false;
            // All counters restart at zero so a new session never inherits partial speech or
            // silence from the previous one.
            _currentSpeechMs = 0;
            _currentPauseMs = 0;
            _silenceTotalMs = 0;
            _timeoutFired = false;

            try
            {
                _waveIn = new WaveInEvent
                {
                    DeviceNumber = 0,
                    WaveFormat = new WaveFormat(16000, 16, 1),
                    BufferMilliseconds = BUFFER_MS
                };

                // The handler is attached before StartRecording so the first buffer is not missed.
                _waveIn.DataAvailable += OnDataAvailable;
                _waveIn.StartRecording();

                // CancellationToken 연동
                ct.Register(() => { _ = StopAsync(); });

                // _isRunning is set only after StartRecording succeeds; OnDataAvailable ignores
                // buffers until then.
                _isRunning = true;
                return Task.FromResult(true);
            }
            catch (NAudio.MmException)
            {
                MicPermissionDenied = true;
                // On failure the device is released but _isRunning stays false, so StopAsync is a
                // no-op afterwards.
                CleanupWaveIn();
                return Task.FromResult(false);
            }
            catch (Exception)
            {
                CleanupWaveIn();
                return Task.FromResult(false);
            }
        }

        /// <summary>마이크 리스너를 중지하고 모든 리소스를 해제합니다.</summary>
        public Task StopAsync()
        {
            if (!_isRunning)
                return Task.CompletedTask;

            // _isRunning is cleared first so any buffer still being delivered returns early in
            // OnDataAvailable.
            _isRunning = false;
            try { _waveIn?.StopRecording(); } catch { }

            CleanupWaveIn();

            // Callbacks are dropped after stopping so a late buffer cannot raise speech or timeout
            // events.
            _onSpeech = null;
            _onTimeout = null;
            return Task.CompletedTask;
        }

        /// <summary>WaveIn 리소스를 해제합니다.</summary>
        private void CleanupWaveIn()
        {
            if (_waveIn != null)
            {
                // The handler is detached before disposing so the disposed device cannot call back
                // into this instance.
                try { _waveIn.DataAvailable -= OnDataAvailable; } catch { }
                try { _waveIn.Dispose(); } catch { }
                _waveIn = null;
            }
        }

        #endregion

        #region 오디오 처리

        /// <summary>
        /// 50ms 버퍼 단위 RMS 콜백 핸들러.
        ///
        /// VAD 상태 머신:
        /// - 현재 무음(_isSpeaking == false):
        ///     - loud → 발화 시작, 카운터 리셋. silenceMs 누적 중단.
        ///     - quiet → silenceMs 누적. SILENCE_TIMEOUT_MS(10s) 도달 시 onTimeout + _timeoutFired = true
        /// - 현재 발화(_isSpeaking == true):
        ///     - loud → currentSpeechMs 누적, currentPauseMs 리셋
        ///     - quiet → currentPauseMs 누적.
        ///         - SILENCE_BREAK_MS(1000ms) 도달 시:
        ///             - currentSpeechMs >= _speechMinMs(기본 500ms) → _onSpeech 호출
        ///             - currentSpeechMs < _speechMinMs → 잡음으로 무시
        ///         - _isSpeaking = false 리셋
        ///         - silenceMs / currentPauseMs / _timeoutFired 모두 리셋
        /// </summary>
        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            if (!_isRunning) return;

            float rms = ComputeRms(e.Buffer, e.BytesRecorded);
            bool isLoud = rms >= SPEECH_THRESHOLD;

            // 50 ms buffers: 10 s of silence is 200 quiet buffers before onTimeout fires.
            _lastIsLoud = isLoud;

            // ── 상태 머신 ──────────────────────────────────────────────
            if (_isSpeaking)
            {
                // 현재 발화 중
                if (isLoud)
                {
                    // 소리 → 발화 누적
                    _currentSpeechMs += BUFFER_MS;
                    _currentPauseMs = 0;
                    // timeout 카운터는 발화 시작 전까지만 유효하므로 발화 중에는 silenceTotalMs 불변
                }
                else
                {
                    // 무음 → pause 누적
                    _currentPauseMs += BUFFER_MS;

                    // Speech ends after 20 consecutive quiet buffers; a loud buffer in between
                    // resets the pause count to zero.
                    if (_currentPauseMs >= SILENCE_BREAK_MS)
                    {
                        // 발화 구간 종료
                        var qualified = _currentSpeechMs >= _speechMinMs;

                        _isSpeaking = false;
                        _currentSpeechMs = 0;
                        _currentPauseMs = 0;
                        _silenceTotalMs = 0;
                        // After a speech segment ends, the 10 s timeout starts over and may fire
                        // again.
                        _timeoutFired = false;

                        if (qualified)
                        {
                            InvokeOnUi(_onSpeech);
                        }
                    }
                }
            }
            else
            {
                // 현재 무음 (발화 시작 전 대기 중)
                if (isLoud)
                {
                    // 발화 시작
                    _isSpeaking = true;
                    // The first loud buffer already counts toward the minimum speech duration.
                    _currentSpeechMs = BUFFER_MS; // 이번 버퍼부터 카운트
                    _currentPauseMs = 0;
                    _silenceTotalMs = 0;
                    _timeoutFired = false;
                }
                else
                {
                    // Once the timeout has fired, silence stops accumulating until speech starts
                    // again, so onTimeout fires once per silent stretch.
                    if (_timeoutFired) return;

                    _silenceTotalMs += BUFFER_MS;

                    if (_silenceTotalMs >= SILENCE_TIMEOUT_MS)
                    {
                        _timeoutFired = true;
                        InvokeOnUi(_onTimeout);
                    }
                }
            }
        }

        /// <summary>
        /// 콜백을 UI 스레드의 Dispatcher를 통해 호출합니다.
        /// 이미 UI 스레드면 즉시 호출, 아니면 Dispatcher.BeginInvoke로 전달합니다.
        /// </summary>
        /// <param name="action">실행할 콜백.</param>
        private static void InvokeOnUi(Action? action)
        {
            if (action == null) return;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without a WPF application the callback runs directly on the capture thread.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // BeginInvoke queues the callback without waiting, so the capture thread is never
                // blocked by UI work.
                dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// PCM 버퍼에서 RMS 값을 계산합니다 (0.0 ~ 1.0 범위).
        /// </summary>
        private static float ComputeRms(byte[] buffer, int bytesRecorded)
        {
            if (bytesRecorded == 0) return 0f;

            long sum = 0;
            int samples = bytesRecorded / 2;

            for (int i = 0; i < bytesRecorded; i += 2)
            {
                short sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                sum += (long)sample * sample;
            }

            double meanSquare = (double)sum / samples;
            double rms = Math.Sqrt(meanSquare);

            return (float)(rms / 32768.0);
        }

        #endregion
    }
}
