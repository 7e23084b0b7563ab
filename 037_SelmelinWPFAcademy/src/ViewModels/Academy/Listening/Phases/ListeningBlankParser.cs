using Selmelin.Shared.Scoring;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases
{
    /// <summary>받아쓰기 문장을 낱말로 나누고, 빈칸 자리를 고르고, 빈칸 답을 채점한다.</summary>
    public static class ListeningBlankParser
    {
        public static string[] Tokenize(string sentence) =>
            (sentence ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// 글자가 든 낱말 가운데 긴 것부터(같으면 앞의 것) blankNo 개를 골라 자리 순으로 돌려준다.
        /// </summary>
        public static List<int> SelectBlankIndices(string sentence, int blankNo) =>
            Tokenize(sentence)
                .Select((word, index) => (Length: AnswerNormalizer.NormalizeKorean(word).Length, Index: index))
                .Where(t => t.Length > 0)
                .OrderByDescending(t => t.Length).ThenBy(t => t.Index)
                .Take(blankNo)
                .Select(t => t.Index)
                .Order()
                .ToList();

        /// <summary>대소문자·문장부호를 빼고 낱말과 같으면 정답.</summary>
        public static bool IsAnswerCorrect(string input, string word)
        {
            var answer = AnswerNormalizer.NormalizeKorean(input);
            return answer.Length > 0 && answer == AnswerNormalizer.NormalizeKorean(word);
        }
    }
}
