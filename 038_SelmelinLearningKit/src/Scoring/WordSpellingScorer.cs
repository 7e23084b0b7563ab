using System.Text.RegularExpressions;

namespace Selmelin.Learning.Kit.Scoring;

/// <summary>
/// 영어 단어 받아쓰기 채점.
/// - 첫 글자 불일치 시 즉시 0점.
/// - 이외에는 레벤슈타인 편집 거리 기반 점수.
/// </summary>
public static class WordSpellingScorer
{
    public static int Score(string studentAnswer, string correctAnswer)
    {
        // Both sides are normalized, so case, spaces and punctuation never cost points.
        string s = Normalize(studentAnswer);
        string c = Normalize(correctAnswer);

        if (s.Length == 0 || c.Length == 0) return 0;
        // A wrong first letter scores 0 however close the rest of the word is.
        if (s[0] != c[0]) return 0;

        // 레벤슈타인 거리: 총 변경(삽입/삭제/치환) 횟수.
        int lev = LevenshteinDistance(s, c);
        // The score is scaled by the correct word's length. For example, "recieve" vs "receive"
        // has distance 2 over 7 letters, giving 71.
        double baseScore = 1.0 - (double)lev / c.Length;
        // A distance equal to or longer than the correct word would give a negative score, so the
        // floor is 0.
        if (baseScore <= 0) return 0;

        return (int)Math.Round(baseScore * 100);
    }

    /// <summary>동의어 포함 채점.
    /// 주어진 후보(주 표기 + 동의어) 중 가장 높은 점수를 반환.
    /// 100% 가 나오면 즉시 반환 (단축 평가).
    /// </summary>
    public static int ScoreBest(string studentAnswer, IEnumerable<string> acceptableAnswers)
    {
        int best = 0;
        foreach (var cand in acceptableAnswers)
        {
            // Blank candidates are skipped so they cannot cause errors or inflate the score.
            if (string.IsNullOrWhiteSpace(cand)) continue;
            int score = Score(studentAnswer, cand);
            if (score > best) best = score;
            // Once a candidate scores 100, no other candidate can score higher, so the loop stops
            // early.
            if (best >= 100) break;
        }
        return best;
    }

    private static string Normalize(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";
        // 영숫자 외 문자 제거 + 소문자 정규화
        return Regex.Replace(input.Trim(), @"[^a-zA-Z0-9]", "").ToLowerInvariant();
    }

    /// <summary>레벤슈타인 편집 거리 (삽입/삭제/치환 각 비용 1).</summary>
    private static int LevenshteinDistance(string a, string b)
    {
        // Full (m+1)×(n+1) table; the first row and column are the costs from or to the empty
        // string.
        int[,] dp = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) dp[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) dp[0, j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                dp[i, j] = Math.Min(Math.Min(
                    dp[i - 1, j] + 1,
                    dp[i, j - 1] + 1),
                    dp[i - 1, j - 1] + cost);
            }
        }
        return dp[a.Length, b.Length];
    }
}
