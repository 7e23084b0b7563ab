using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.WPF.Academy.Services.Learning.Sessions;

/// <summary>
/// 구문 학습 세션 서비스
///
/// DB 연결 서비스 역할:
///   - Content DB : SyntaxUnit / SyntaxSentence / SyntaxKorAnswer / SyntaxHelper 조회
///   - Data    DB : SyntaxCurrentUnit 조회, 복습 대상 태그 조회
///
/// SessionService 책임:
///   - DB 조회 (GetCurrentUnitId, GetUnit, LoadSentences 등)
///   - 채점 (JudgeSentence, JudgeKoreanInputs)
/// </summary>
public class SyntaxSessionService
{
    private readonly ContentDatabaseService _contentDb;
    private readonly DataDatabaseService    _dataDb;

    // 레벨별 문법성분 코드/이름 팔레트
    private static readonly Dictionary<int, List<(string code, string name)>> LevelPalettes = new()
    {
        [1] = new()
        {
            ("S", "주어"),
            ("V", "동사"),
            ("SC", "주격보어"),
            ("O", "목적어"),
            ("M", "수식어"),
        },
    };

    public SyntaxSessionService(
        ContentDatabaseService contentDb,
        DataDatabaseService    dataDb)
    {
        _contentDb = contentDb;
        _dataDb    = dataDb;
    }

    /// <summary>현재 진행 중인 구문 유닛 ID 조회</summary>
    public async Task<int> GetCurrentUnitIdAsync(int studentId)
    {
        int unitId = await _dataDb.GetSyntaxCurrentUnitIdAsync(studentId);
        return unitId;
    }

    /// <summary>Content DB — 현재 유닛 정보(제목, 그룹 등) 조회</summary>
    public async Task<SyntaxUnit?> GetUnitAsync(int unitId)
    {
        var unit = await _contentDb.GetSyntaxUnitByIdAsync(unitId);
        return unit;
    }

    /// <summary>Content DB — 현재 유닛 학습 문장 로드</summary>
    public async Task<List<SyntaxSentence>> LoadStudySentencesAsync(int unitId)
    {
        var result = await _contentDb.GetSyntaxStudySentencesAsync(unitId);
        return result;
    }

    /// <summary>
    /// Content DB — 시험용 문장 로드
    /// </summary>
    public async Task<List<SyntaxSentence>> LoadExamSentencesAsync(int unitId)
    {
        var result = await _contentDb.GetSyntaxExamSentencesAsync(unitId);
        return result;
    }

    /// <summary>
    /// Data DB — 복습 대상 문장 로드.
    /// 복습 마감 태그 중 최대 5개를 골라 태그별 출제 수만큼 문장을 뽑음.
    ///       1태그 → 5문항 / 2태그 → 3+2 / 3태그 → 2+2+1 / 4태그 → 2+1+1+1 / 5태그 → 1+1+1+1+1
    /// </summary>
    public async Task<List<SyntaxReviewSentence>> LoadReviewSentencesAsync(int studentId, int unitId, int count = 5)
    {
        // 마감 태그 조회
        var dueTags = await _dataDb.GetSyntaxReviewDueTagsAsync(studentId, unitId);
        // With no due tags there is no review round, and the result is an empty list.
        if (dueTags.Count == 0) return new();

        // 앞에서부터 최대 5개 태그 선택
        var selectedTags = dueTags.Take(5).ToList();

        // 태그별 출제 수
        var perTagCounts = GetQuestionCountPerTag(selectedTags.Count);

        // 문장별 마지막 출제 시각 맵 조회
        var seenMap = await _dataDb.GetSyntaxReviewSeenMapAsync(studentId);

        var random = new Random();
        var result = new List<SyntaxReviewSentence>();

        // 태그별 문장 따로 추출
        for (int i = 0; i < selectedTags.Count; i++)
        {
            int needed = perTagCounts[i];
            // A tag with no sentences is skipped, and its share is not moved to other tags, so
            // fewer than 5 questions can come back.
            if (needed <= 0) continue;

            var sentences = await _contentDb.GetSyntaxReviewSentencesByTagAsync(selectedTags[i].TagCode);
            if (sentences.Count == 0) continue;

            // 안 본 것 → LastSeenAt 오래된 것 → 랜덤 순으로 필요 수량만큼 선택
            var tagSelected = sentences
                .OrderBy(s => seenMap.TryGetValue(s.SentenceId, out string? ts) ? ts : "")
                .ThenBy(_ => random.Next())
                .Take(needed)
                .ToList();

            result.AddRange(tagSelected);
        }

        // 최종 문장 순서는 랜덤
        return result.OrderBy(_ => random.Next()).ToList();
    }

    /// <summary>tagCount(1~5)에 따른 태그별 출제 수 — 총 5문항</summary>
    private static List<int> GetQuestionCountPerTag(int tagCount) => tagCount switch
    {
        1 => new List<int> { 5 },
        2 => new List<int> { 3, 2 },
        3 => new List<int> { 2, 2, 1 },
        4 => new List<int> { 2, 1, 1, 1 },
        _ => new List<int> { 1, 1, 1, 1, 1 },
    };

    /// <summary>Content DB — 문장의 청크별 한글 정답 로드</summary>
    public async Task<List<SyntaxKorAnswer>> LoadKoreanAnswersAsync(int sentenceId)
    {
        var answers = await _contentDb.GetSyntaxKorAnswersAsync(sentenceId);
        return answers;
    }

    /// <summary>Content DB — 복습 한글 입력 정답 로드</summary>
    public async Task<List<SyntaxKorAnswer>> LoadReviewKoreanAnswersAsync(int sentenceId)
    {
        var answers = await _contentDb.GetSyntaxReviewKorAnswersAsync(sentenceId);
        return answers;
    }

    /// <summary>Content DB — 문법 요소별 기본 도우미 메시지 로드</summary>
    public async Task<SyntaxHelper?> GetDefaultHelperAsync(int courseId, string chunkCode, string messageType)
    {
        var helper = await _contentDb.GetSyntaxHelperAsync(courseId, chunkCode, messageType);
        return helper;
    }

    /// <summary>레벨별 팔레트 조회 (정의되지 않은 레벨은 1레벨 팔레트)</summary>
    public List<(string code, string name)> GetLevelPalette(int level)
    {
        if (!LevelPalettes.TryGetValue(level, out var palette))
            return new List<(string, string)>(LevelPalettes[1]);
        return new List<(string, string)>(palette);
    }
    
    // ─── 조립 단계 영어 채점 ────────────────────────────

    /// <summary>
    /// 조립 단계 구문 채점 + 정답률 계산
    /// 청크별로 학생이 묶은 단어 위치와 문법성분 코드가 정답과 모두 일치하면 정답.
    /// ScoreRatio = 정답 청크 수 / 전체 청크 수
    /// </summary>
    public SyntaxSentenceResult JudgeSentence(
        SyntaxSentence        sentence,
        List<StudentChunk>    studentChunks)
    {
        var eng    = sentence.GetEngChunks();
        var syntax = sentence.GetSyntaxChunks();

        // 청크별 정답: 단어 위치 배열 + 문법성분 코드
        var chunkAnswers = new List<(int[] wordIndices, string componentCode)>();

        // 현재 청크의 첫 단어 위치 (누적)
        int grpWIdx = 0;
        for (int gi = 0; gi < eng.Length; gi++)
        {
            var grpEng = eng[gi];

            // "My mother" --> "My", "mother"
            string[] grpWords      = grpEng.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // 정답 위치 배열 — 현재 청크 시작점부터 단어 수만큼
            int[] grpIndices = Enumerable.Range(grpWIdx, grpWords.Length).ToArray();

            // 같은 순번의 문법성분 코드 (없으면 빈 문자열)
            string grpSynt = gi < syntax.Length
                ? syntax[gi]
                : "";

            chunkAnswers.Add(new(grpIndices, grpSynt));

            grpWIdx += grpWords.Length;
        }

        // 구문별 채점
        var chunkResults = new List<SyntaxChunkResult>();

        int correctChunks = 0;
        for (int ci = 0; ci < chunkAnswers.Count; ci++)
        {
            var (ansIndices, ansCode) = chunkAnswers[ci];

            // 정답 인덱스 배열
            int[] ansIdx = ansIndices ?? Array.Empty<int>();

            // 학생 인덱스 배열 (입력 없으면 빈 배열)
            int[] stuIdx = ci < studentChunks.Count
                ? studentChunks[ci]?.WordIndices?.ToArray() ?? Array.Empty<int>()
                : Array.Empty<int>();

            // 학생 문법성분 코드 (입력 없으면 null)
            string? stuCode = ci < studentChunks.Count
                ? studentChunks[ci]?.ComponentCode
                : null;

            // indices 일치 확인
            bool indicesMatch = stuIdx.SequenceEqual(ansIdx);

            // component 일치 확인
            bool compMatch = stuCode == ansCode;

            bool isCorrect = indicesMatch && compMatch;
            if (isCorrect) correctChunks++;

            chunkResults.Add(new SyntaxChunkResult
            {
                ChunkIdx          = ci,
                AnswerCode        = ansCode,
                StudentCode       = stuCode,
                AnswerWordIndices = ansIdx,
                StudentWordIndices = stuIdx,
                IsCorrect         = isCorrect,
            });
        }

        // 정답 청크 비율 (청크가 없으면 0)
        double LscoreRatio = chunkAnswers.Count > 0
            ? (double)correctChunks / chunkAnswers.Count
            : 0;

        return new SyntaxSentenceResult
        {
            SentenceId   = sentence.SentenceId,
            ChunkResults = chunkResults,
            ScoreRatio   = LscoreRatio,
        };
    }

    // ─── 조립 단계 한글 채점 ────────────────────────────

    /// <summary>
    /// 한글 입력을 Content DB 한글 정답과 공백 제거 후 문자열 비교
    /// 청크 순서대로 학생 입력과 1:1 대응.
    /// </summary>
    public List<SyntaxKorChunkResult> JudgeKoreanInputs(
        int expectedChunkCount,
        List<SyntaxKorAnswer> answers,
        string[] studentParts)
    {
        // A chunk can have several accepted answers. Each is normalized once and kept in a set for
        // quick lookup.
        var answerSetByIdx = answers
            .GroupBy(a => a.ChunkIdx)
            .ToDictionary(g => g.Key, g => g.Select(a => Normalize(a.KorInput)).ToHashSet());

        var result = new List<SyntaxKorChunkResult>();
        for (int idx = 0; idx < expectedChunkCount; idx++)
        {
            string? studentInput = idx < studentParts.Length ? studentParts[idx] : null;
            string normalized = Normalize(studentInput ?? "");
            // Empty input is always wrong, even if an accepted answer normalizes to empty.
            bool isCorrect = normalized.Length > 0
                && answerSetByIdx.TryGetValue(idx, out var set)
                && set.Contains(normalized);
                
            result.Add(new SyntaxKorChunkResult 
            { 
                ChunkIdx = idx, 
                StudentInput = studentInput, 
                IsCorrect = isCorrect 
            });
        }
        return result;
    }

    /// <summary>공백 제거 + 문자열 끝 구두점 제거</summary>
    private static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s
            .Replace(" ",  "").Replace("\t", "")
            .Replace("\n", "").Replace("\r", "")
            .TrimEnd('.', ',', '!', '?', '。', '~');
    }

    // ════════════════════════════════════════════════════
    // 복습 주기 / 태그 판정
    // ════════════════════════════════════════════════════

    /// <summary>
    /// 복습 주기 계산 — 주간 수업 횟수 기반
    /// </summary>
    public async Task<int> GetSyntaxReviewIntervalAsync(int mastery)
    {
        int weeklyClassCount = await _dataDb.GetWeeklyClassCountAsync();

        // Any mastery other than 1, 2 or 3, including 0 or a negative value, gets the longest
        // interval.
        return mastery switch
        {
            1 => weeklyClassCount,      // 1주 분량
            2 => weeklyClassCount * 2,  // 2주 분량
            3 => weeklyClassCount * 4,  // 4주 분량
            _ => weeklyClassCount * 8   // 8주 분량
        };
    }

    /// <summary>
    /// 태그 합격 판정 — 모든 관련 문제를 맞혀야 함
    /// </summary>
    public bool JudgeTagSuccess(int correct, int total)
    {
        // Zero questions counts as a failure, not a pass.
        if (total == 0) return false;
        return correct == total;
    }

    // ─── 채점 모델 ───

    // 학생이 묶은 청크: 단어 위치 + 선택한 문법성분 코드
    public class StudentChunk
    {
        public List<int> WordIndices   { get; set; } = new();
        public string    ComponentCode { get; set; } = "";
    }
    
    // 청크별 구문 채점 결과
    public class SyntaxChunkResult
    {
        public int ChunkIdx { get; set; }
        // 정답 문법성분 코드
        public string AnswerCode { get; set; } = "";
        // 학생이 입력한 문법성분 코드
        public string? StudentCode { get; set; }
        // 정답 단어 위치
        public int[] AnswerWordIndices { get; set; } = Array.Empty<int>();
        // 학생이 묶은 단어 위치
        public int[] StudentWordIndices { get; set; } = Array.Empty<int>();
        public bool IsCorrect { get; set; }
    }

    // 문장 단위 채점 결과
    public class SyntaxSentenceResult
    {
        public int SentenceId { get; set; }
        public List<SyntaxChunkResult> ChunkResults { get; set; } = new();
        public double ScoreRatio { get; set; }
        public List<SyntaxKorChunkResult> KorChunkResults { get; set; } = new();
        public double KorScoreRatio { get; set; }
        public double CombinedScoreRatio { get; set; }
    }

    // 청크별 한글 입력 채점 결과
    public class SyntaxKorChunkResult
    {
        public int ChunkIdx { get; set; }
        public string? StudentInput { get; set; }
        public bool IsCorrect { get; set; }
        public double Score { get; set; }
        public string GradeStep { get; set; } = "WRONG";
    }

}
