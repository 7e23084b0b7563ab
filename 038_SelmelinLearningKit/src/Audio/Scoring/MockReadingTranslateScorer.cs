using Selmelin.WPF.Common.Models.Result;
using System.Text.RegularExpressions;

namespace Selmelin.Learning.Kit.Audio.Scoring;

/// <summary>
/// 독해해석 chunk 채점 mock.
///
/// 4단계 시뮬레이션:
///  1. 캐시 exact match (mock: 항상 미일치)
///  2. admin 수동 점수 (mock: 항상 미일치)
///  3. 형태소 정도 일치 또는 GPT mockup → 맞다 판정 (logic_score = 50 점)
///  4. 모두 실패 → 틀리다 (0 점)
/// </summary>
public sealed class MockReadingTranslateScorer : IReadingTranslateScorer
{
    public Task<IReadOnlyList<ReadingChunkScore>> ScoreSentenceAsync(
        int sentenceId,
        IReadOnlyList<string> engChunks,
        IReadOnlyList<string> ansChunks,
        IReadOnlyList<string> studentChunks)
    {
        // There is one result per English chunk. Missing answer or student chunks become empty, so
        // a short list scores 0 for the extra chunks.
        int n = engChunks.Count;
        var results = new ReadingChunkScore[n];
        for (int i = 0; i < n; i++)
        {
            string ansChunk     = i < ansChunks.Count     ? ansChunks[i]     : "";
            string studentChunk = i < studentChunks.Count ? studentChunks[i] : "";
            // Chunk indexes are 1-based.
            results[i] = ScoreChunk(i + 1, ansChunk, studentChunk);
        }
        return Task.FromResult<IReadOnlyList<ReadingChunkScore>>(results);
    }

    private static ReadingChunkScore ScoreChunk(int chunkIdx, string ansChunk, string studentChunk)
    {
        if (string.IsNullOrWhiteSpace(studentChunk))
            return Build(chunkIdx, 0, "WRONG", studentChunk, ansChunk);

        // 1단계: cache exact match
        if (TryCacheMatch(chunkIdx, studentChunk))
            return Build(chunkIdx, 100, "CACHE", studentChunk, ansChunk);

        // 2단계: admin grading match — 본 mock 은 생략
        if (TryAdminMatch(chunkIdx, studentChunk))
            return Build(chunkIdx, 100, "ADMIN", studentChunk, ansChunk);

        // 3단계 (1차): 형태소 키워드 일치 → 맞다 (logic_score=50)
        int morphScore = TryMorphMatch(ansChunk, studentChunk);
        // The morph step returns 100 for an exact match and 50 for a close partial match.
        if (morphScore > 0)
            return Build(chunkIdx, morphScore, "MORPH", studentChunk, ansChunk);

        // 3단계 (2차): 형태소 매칭 실패 시 GPT mock 항상 호출
        int gptScore = MockGpt(ansChunk, studentChunk);
        var gptStep = gptScore > 0 ? "GPT_MOCK" : "WRONG";
        return Build(chunkIdx, gptScore, gptStep, studentChunk, ansChunk);
    }

    private static bool TryCacheMatch(int chunkIdx, string studentChunk)
    {
        // mock: 빈 stub
        return false;
    }

    private static bool TryAdminMatch(int chunkIdx, string studentChunk)
    {
        // mock: 빈 stub
        return false;
    }

    private static int TryMorphMatch(string ansChunk, string studentChunk)
    {
        string a = NormalizeKorean(ansChunk);
        string s = NormalizeKorean(studentChunk);
        // An empty string after normalization would be contained in any string, so it is rejected
        // before the Contains check.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(s)) return 0;

        // 100% 일치 → 맞다(100)
        if (a == s) return 100;

        // 부분 일치 처리:
        //  ① 정확히 100% 일치 → 100
        //  ② 정규화 후 한쪽이 다른 쪽을 포함 (길이 비슷) → 맞다
        //  ③ 학생 답이 정답 + 여분 → 맞다
        //  ④ 완전 다른 경우 → 0 (GPT mock 대상)
        bool partialMatch = s.Contains(a) || a.Contains(s);
        if (partialMatch)
        {
            // 길이 차이 100% 이내인 경우만 부분 일치로 인정 (과도한 부분일치 방지)
            int min = Math.Min(a.Length, s.Length);
            int max = Math.Max(a.Length, s.Length);
            // The longer side may be at most twice the shorter. For example, lengths 4 and 8 give
            // 50, while 4 and 9 give 0.
            if (max <= min * 2) return 50;   // logic_score = 50
        }
        return 0;
    }

    /// <summary>
    /// GPT 호출 mockup.
    /// 형태소 완전 다른 chunk 도 호출. 정답 chunk 의 글자 중 50% 이상이
    /// 학생 답에 등장하면 해석 가능한 것으로 간주.
    /// </summary>
    private static int MockGpt(string ansChunk, string studentChunk)
    {
        string a = NormalizeKorean(ansChunk);
        string s = NormalizeKorean(studentChunk);
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(s)) return 0;

        // 정답 chunk 의 글자 중 학생 답에 등장하는 비율 — 해석 가능한지 추정
        int matchCount = 0;
        foreach (char ch in a)
        {
            // This counts character presence only, not order or how often a character appears, so
            // a repeated answer character matches every time.
            if (s.Contains(ch)) matchCount++;
        }
        double ratio = (double)matchCount / a.Length;
        // For example, a 6-character answer needs at least 3 of its characters to appear in the
        // student text.
        return ratio >= 0.5 ? 50 : 0;  // 형태소 일치 케이스와 동일하게 50 (logic_score=50)
    }

    private static string NormalizeKorean(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";
        // Unlike AnswerNormalizer, the input is not trimmed here and ToLower uses the current
        // culture.
        return Regex.Replace(input, @"[^\uAC00-\uD7A3a-zA-Z0-9]", "").ToLower();
    }

    private static ReadingChunkScore Build(int chunkIdx, int score, string gradeStep, string studentInput, string answerInput)
        => new ReadingChunkScore
        {
            ChunkIdx    = chunkIdx,
            Score       = score,
            GradeStep   = gradeStep,
            StudentInput = studentInput,
            AnswerInput = answerInput,
        };
}
