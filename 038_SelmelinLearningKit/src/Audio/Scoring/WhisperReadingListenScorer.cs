using Selmelin.WPF.Common.Models.Result;
using System.IO;
using System.Linq;
using Whisper.net;

namespace Selmelin.Learning.Kit.Audio.Scoring
{
    /// <summary>
    /// Whisper.net 기반 Reading/Listen 점수 계산 구현체.
    /// DI Singleton으로 등록하여 모델 로딩 비용을 1회로 제한합니다.
    /// </summary>
    public sealed class WhisperReadingListenScorer : IReadingListenScorer, IDisposable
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

        public WhisperReadingListenScorer()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _modelPath = Path.Combine(appData, "Selmelin", "Models", "active.bin");
        }

        /// <summary>
        /// Whisper 팩토리를 최초 1회 초기화합니다.
        /// 모델 파일이 없으면 FileNotFoundException을 던집니다.
        /// </summary>
        private async Task EnsureFactoryAsync()
        {
            // Fast path without the lock; once the factory is set it is never replaced until
            // Dispose, so a non-null read can return straight away.
            if (_factory != null)
                return;

            await _initLock.WaitAsync();
            try
            {
                // 락 획득 후 재확인 (다른 호출이 이미 로딩했을 수 있음)
                if (_factory != null)
                    return;

                // A missing model file throws here; ScoreAsync turns it into a score of 0.
                if (!File.Exists(_modelPath))
                {
                    throw new FileNotFoundException(
                        "Whisper 모델 파일이 없습니다. 앱을 재설치하거나 관리자에게 문의하세요. (" + _modelPath + ")");
                }

                // Loading the model is the expensive step, so it runs under the lock to keep
                // concurrent first calls from loading it twice.
                _factory = WhisperFactory.FromPath(_modelPath);
            }
            finally
            {
                _initLock.Release();
            }
        }

        /// <summary>
        /// 오디오 WAV 데이터와 정답 텍스트를 비교하여 재생 완성도 점수(0~100)를 계산합니다.
        /// </summary>
        /// <param name="audioWavData">마이크 1회 입력 WAV 바이트 배열.</param>
        /// <param name="answerText">정답 문장.</param>
        /// <param name="wordPlus">추가 단어 배열 (빈 배열 가능).</param>
        /// <returns>ReadingListenScore.</returns>
        public async Task<ReadingListenScore> ScoreAsync(
            byte[] audioWavData,
            string answerText,
            string[] wordPlus)
        {
            string studentText = "";
            try
            {
                // 1. 팩토리 초기화 (최초 1회)
                await EnsureFactoryAsync();

                // 2. Whisper STT 처리
                // A new processor is built per call over the shared factory; WithNoContext keeps
                // one answer's text from conditioning the next, and one core is left free for the
                // UI.
                using var processor = _factory!.CreateBuilder()
                    .WithLanguage("en")
                    .WithThreads(Math.Max(1, Environment.ProcessorCount - 1))
                    .WithNoContext()
                    .Build();

                using var memStream = new MemoryStream(audioWavData);

                await foreach (var segment in processor.ProcessAsync(memStream))
                {
                    // Segments are joined with a leading space and trimmed afterwards, so two
                    // segments "Hello" and "world" become "Hello world".
                    studentText += " " + segment.Text;
                }

                studentText = studentText.Trim();
            }
            catch (Exception)
            {
                // STT 실패 → 인식 불가로 처리, 0점 반환
                return new ReadingListenScore
                {
                    StudentInput = "",
                    Score = 0
                };
            }

            // 3. 점수 계산
            var score = ComputeScore(answerText, studentText, wordPlus);

            return new ReadingListenScore
            {
                StudentInput = studentText,
                Score = score
            };
        }

        // ══════════════════════════════════════════
        // 점수 계산 로직
        // ══════════════════════════════════════════

        /// <summary>
        /// 정답 텍스트와 학생 발화 텍스트를 비교하여 0~100 점수를 계산합니다.
        /// </summary>
        private static int ComputeScore(string answerText, string studentText, string[] wordPlus)
        {
            // 정규화: 소문자 + 구두점 제거
            var answer = NormalizeText(answerText);
            var student = NormalizeText(studentText);

            if (string.IsNullOrWhiteSpace(answer))
                return 0;

            // wordPlus를 학생 입력에 병합 (허용 단어)
            if (wordPlus is { Length: > 0 })
            {
                // wordPlus words are prepended to the student words, so they take up the first
                // compared positions and count as correct whenever they appear in the answer.
                var normalizedPlus = wordPlus.Select(w => NormalizeText(w));
                student = string.Join(" ", normalizedPlus) + " " + student;
                student = student.Trim();
            }

            // 단어 단위 비교
            var answerWords = answer.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var studentWords = student.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (answerWords.Length == 0)
                return 0;

            int correctCount = 0;
            // Only the first answer-length student words are checked, so extra words neither help
            // nor cost points, and a short reply caps the count at its own length.
            int studentLen = Math.Min(answerWords.Length, studentWords.Length);

            for (int i = 0; i < studentLen; i++)
            {
                // 순서 무관: student word가 answer 단어 중에 있으면 OK
                if (answerWords.Contains(studentWords[i]))
                    correctCount++;
            }

            // Example: 3 of 4 correct gives 75, which is under 80 and becomes 80; 2 of 4 gives 50
            // and becomes 65.
            int raw = (int)Math.Round((double)correctCount / answerWords.Length * 100);

            // 유연 채점: 80 미만이면 +15 보정, 보정은 80 상한 (더 맞힌 답이 낮게 나오지 않게)
            if (raw < 80)
                raw = Math.Min(raw + 15, 80);

            return Math.Min(raw, 100);
        }

        /// <summary>
        /// 텍스트를 정규화합니다: 소문자 변환 + 구두점 제거.
        /// </summary>
        private static string NormalizeText(string text)
        {
            // Null and whitespace normalize to an empty string, so an empty answer makes
            // ComputeScore return 0.
            if (string.IsNullOrWhiteSpace(text))
                return "";

            // 구두점 제거 (점/쉼표/물음표/느낌표/따옴표/괄호/세미콜론/콜론)
            return System.Text.RegularExpressions.Regex.Replace(text, @"[.,!?'`""\(\)\[\];:]", "")
                .ToLowerInvariant()
                .Trim();
        }

        public void Dispose()
        {
            // Dispose leaves the instance unusable: the lock is disposed, so a later
            // EnsureFactoryAsync call would throw.
            _factory?.Dispose();
            _factory = null;
            _initLock.Dispose();
        }
    }
}
