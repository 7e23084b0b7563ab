using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelin.Learning.Kit.Network
{
    /// <summary>
    /// Each grading call returns a status-bearing result instead of throwing for server, HTTP or
    /// timeout failures; only caller-requested cancellation escapes as OperationCanceledException.
    /// </summary>
    public interface IGptClient
    {
        /// <summary>
        /// On Success, Scores holds exactly one entry per chunk, in the same order as chunks; any
        /// other count is reported as Error.
        /// </summary>
        Task<GptGradeResult> GradeKoreanAsync(
            int? senno,
            IReadOnlyList<GptChunkInput> chunks,
            CancellationToken ct = default);

        // 영작 채점 — EngText/EngText2/KorText는 meaning_groups 정답, StudentAnswer는 학생 입력
        Task<GptWritingGradeResult> GradeWritingAsync(
            int? sentenceId,
            GptWritingInput input,
            CancellationToken ct = default);

        // 문법 채점
        Task<GptGrammarGradeResult> GradeGrammarAsync(
            int? itemId,
            GptGrammarInput input,
            CancellationToken ct = default);

        // 단어뜻 채점
        Task<GptWordMeaningGradeResult> GradeWordMeaningAsync(
            int? wordId,
            GptWordMeaningInput input,
            CancellationToken ct = default);

        // 영단어 철자 채점 — answer 는 정답 단어, studentAnswer 는 학생 입력
        Task<GptEnglishWordGradeResult> GradeEnglishWordAsync(
            long? wordId,
            string answer,
            string studentAnswer,
            CancellationToken ct = default);
    }

    /// <summary>
    /// One translation chunk; Eng and Kor are sent as the eng and kor fields of one element in the
    /// chunks array.
    /// </summary>
    public class GptChunkInput
    {
        public string Eng { get; set; } = "";
        public string Kor { get; set; } = "";
    }

    // 영작 채점 입력
    public class GptWritingInput
    {
        public string EngText { get; set; } = "";       // mg1 (주관식 정답)
        public string? EngText2 { get; set; }            // mg2 (선택형 정답, nullable)
        public string KorText { get; set; } = "";        // kor
        public string StudentAnswer { get; set; } = "";  // 입력 또는 선택된 텍스트
    }

    // 영작 채점 결과
    public class GptWritingGradeResult
    {
        /// <summary>
        /// When Status is Success, Score is always 100, 50 or 0, because any other server value is
        /// folded to 0.
        /// </summary>
        public GptResultStatus Status { get; set; }
        public int Score { get; set; }       // 100/50/0
        public string ErrorMessage { get; set; } = "";
    }

    public class GptGradeResult
    {
        public GptResultStatus Status { get; set; }
        /// <summary>
        /// Empty unless Status is Success; callers should check Status before indexing.
        /// </summary>
        public int[] Scores { get; set; } = System.Array.Empty<int>();
        public string ErrorMessage { get; set; } = "";
    }

    // 문법 채점 입력
    public class GptGrammarInput
    {
        public string Direction { get; set; } = "";        // Korean→English / English→Korean
        public string Example { get; set; } = "";          // 출제된 문장 (Direction 기준 제시어)
        public string MainAnswer { get; set; } = "";       // 주 정답 (Direction 기준의 대응 문장)
        public List<string> ExtraAnswers { get; set; } = new();  // 허용 동의어 문장들
        public string StudentAnswer { get; set; } = "";    // 학생 입력
    }

    // 문법 채점 결과
    public class GptGrammarGradeResult
    {
        public GptResultStatus Status { get; set; }
        /// <summary>
        /// When Status is Success, this is 100 or 0; any server score other than exactly 100
        /// becomes 0.
        /// </summary>
        public int Score { get; set; }               // 100/0
        public string ErrorMessage { get; set; } = "";
    }

    // 단어뜻 채점 입력
    public class GptWordMeaningInput
    {
        public string Word { get; set; } = "";              // 출제 영단어
        public string AnswerMeaning { get; set; } = "";     // 정답 뜻 (콤마 구분 전체)
        public string StudentAnswer { get; set; } = "";     // 학생 입력
    }

    // 단어뜻 채점 결과
    public class GptWordMeaningGradeResult
    {
        public GptResultStatus Status { get; set; }
        /// <summary>
        /// When Status is Success, this is 100 or 0; for example, a server score of 80 is reported
        /// as 0.
        /// </summary>
        public int Score { get; set; }               // 100/0
        public string ErrorMessage { get; set; } = "";
    }

    // 영단어 철자 채점 결과
    public class GptEnglishWordGradeResult
    {
        public GptResultStatus Status { get; set; }
        /// <summary>
        /// When Status is Success, this is 0 to 100; only 100 counts as correct.
        /// </summary>
        public int Score { get; set; }
        public bool IsCorrect => Status == GptResultStatus.Success && Score == 100;
        public string ErrorMessage { get; set; } = "";
    }
}
