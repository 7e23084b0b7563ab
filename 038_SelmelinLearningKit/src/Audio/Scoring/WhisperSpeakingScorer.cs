using System.IO;
using Whisper.net;

namespace Selmelin.Learning.Kit.Audio.Scoring
{
    /// <summary>
    /// Whisper.net 기반 Speaking STT 전용 구현체.
    /// DI Singleton으로 등록하여 모델 로딩 비용을 1회로 제한합니다.
    /// </summary>
    public sealed class WhisperSpeakingScorer : IWhisperSpeakingScorer, IDisposable
    {
        /// <summary>Whisper 모델 파일(active.bin)의 로컬 경로.</summary>
        private readonly string _modelPath;

        /// <summary>
        /// Whisper 팩토리 — 모델 로딩 비용을 줄이기 위해 Singleton 유지.
        /// Lazy 초기화: 첫 호출 시 로딩, 이후 재사용.
        /// </summary>
        private WhisperFactory? _factory;

        /// <summary>팩토리 초기화 레이스 방지용 Semaphore.</summary>
        private readonly SemaphoreSlim _initLock = new(1, 1);

        public WhisperSpeakingScorer()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _modelPath = Path.Combine(appData, "Selmelin", "Models", "active.bin");
        }

        /// <summary>
        /// 모델 파일을 확인한 뒤 Whisper 팩토리를 한 번만 생성합니다.
        /// </summary>
        private async Task EnsureFactoryAsync()
        {
            if (_factory != null)
                return;

            await _initLock.WaitAsync();
            try
            {
                if (_factory != null)
                    return;

                if (!File.Exists(_modelPath))
                {
                    throw new FileNotFoundException(
                        "Whisper 모델 파일이 없습니다. 앱을 재설치하거나 관리자에게 문의하세요. (" + _modelPath + ")");
                }

                _factory = WhisperFactory.FromPath(_modelPath);
            }
            finally
            {
                _initLock.Release();
            }
        }

        /// <summary>
        /// 오디오 WAV 데이터를 게이트 없이 STT만 수행하여 텍스트를 반환합니다. (Speaking 전용)
        /// </summary>
        /// <param name="audioWavData">마이크 입력 WAV 바이트 배열.</param>
        /// <param name="ct">취소 토큰.</param>
        /// <returns>인식된 텍스트. STT 실패·침묵 등 무음이면 빈 문자열.</returns>
        public async Task<string> TranscribeAsync(byte[] audioWavData, CancellationToken ct = default)
        {
            // Clips under 1000 bytes are treated as silence and skip model loading entirely.
            if (audioWavData == null || audioWavData.Length < 1000)
            {
                return "";
            }

            try
            {
                // Factory setup is inside the try, so a missing model file also yields an empty
                // string here.
                await EnsureFactoryAsync();

                // No thread count or NoContext option is set here, so Whisper.net defaults apply
                // to speaking transcription.
                using var processor = _factory!.CreateBuilder()
                    .WithLanguage("en")
                    .Build();

                var studentText = "";

                using var memStream = new MemoryStream(audioWavData);

                // Cancellation surfaces as an exception inside the loop and is turned into an
                // empty string by the catch below, not rethrown.
                await foreach (var segment in processor.ProcessAsync(memStream, ct))
                {
                    studentText += " " + segment.Text;
                }

                return studentText.Trim();
            }
            catch (Exception)
            {
                // 침묵/인식실패/예외 일체 빈 문자열로 보호
                return "";
            }
        }

        public void Dispose()
        {
            _factory?.Dispose();
            _factory = null;
            _initLock.Dispose();
        }
    }
}
