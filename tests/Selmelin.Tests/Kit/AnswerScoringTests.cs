/*
 * Pins the answer normalizer and the word spelling scorer to sample inputs and their expected
 * results.
 */
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Shared.Scoring;

namespace Selmelin.Tests.Kit;

public class AnswerScoringTests
{
    [Theory]
    [InlineData("  사과를 먹다! ", "사과를먹다")]
    [InlineData("Run, Fast 2", "runfast2")]
    [InlineData("ㅋㅋ 사과", "사과")]
    [InlineData("   ", "")]
    public void NormalizeKorean_keeps_hangul_syllables_letters_and_digits(string input, string expected)
        => Assert.Equal(expected, AnswerNormalizer.NormalizeKorean(input));

    /// <summary>
    /// "deceive" is only one letter away from "receive" yet scores 0 because its first letter
    /// differs, while "recieve" keeps the first letter and scores 71. Trimming, case and a trailing
    /// period do not change the score.
    /// </summary>
    [Theory]
    [InlineData("receive", "receive", 100)]
    [InlineData(" Receive. ", "receive", 100)]
    [InlineData("recieve", "receive", 71)]
    [InlineData("deceive", "receive", 0)]
    [InlineData("", "receive", 0)]
    [InlineData("rxxxxxxxxxxx", "receive", 0)]
    public void Spelling_score_follows_first_letter_and_edit_distance(string student, string correct, int expected)
        => Assert.Equal(expected, WordSpellingScorer.Score(student, correct));

    /// <summary>
    /// The empty candidate does not stop the search, and the exact match wins with 100 over the
    /// near match "color".
    /// </summary>
    [Fact]
    public void Spelling_best_takes_the_closest_candidate()
        => Assert.Equal(100, WordSpellingScorer.ScoreBest("colour", new[] { "color", "", "colour" }));
}
