/*
 * Pins the level-test decision rules in LevelTestSessionService with table cases. The cases cover
 * when a word batch moves up or down, adds ten more words or confirms a level, and when a batch
 * may stop early. They also cover how a grammar band ends, which grammar and reading bands to
 * start from, and that blank answers fail. The service is built with both dependencies null, so
 * every call here must complete without them.
 */
using Selmelin.Learning.LevelTest.Services;
using Selmelin.WPF.Common.Models.Content.LevelTest;
using static Selmelin.Learning.LevelTest.Services.LevelTestArrival;
using static Selmelin.Learning.LevelTest.Services.LevelTestDecision;

namespace Selmelin.Tests.LevelTest;

public class LevelTestRulesTests
{
    private static readonly LevelTestSessionService Service = new(null!, null!);

    /// <summary>
    /// In the first batch, 5 or fewer right moves down, 6 to 8 adds ten more at the same level and
    /// 9 or more moves up; the second batch confirms at 7 and does not at 6. Failing after arriving
    /// from below confirms the level below, passing after arriving from above confirms the current
    /// one, and the floor and ceiling confirm instead of moving. Example: level 5 with 6 right adds
    /// ten at level 5, and 7 right in that second batch confirms 5.
    /// </summary>
    [Theory]
    [InlineData(10, 9, 1, Start, Confirm, 0, 10, LevelTestConfirmReason.MaxLevelCeiling)]
    [InlineData(1, 5, 1, Start, Confirm, 0, 1, LevelTestConfirmReason.MinLevelFloor)]
    [InlineData(5, 4, 1, FromLower, Confirm, 0, 4, LevelTestConfirmReason.ReturnedFromUpper)]
    [InlineData(5, 9, 1, FromUpper, Confirm, 0, 5, LevelTestConfirmReason.PassedAfterDescent)]
    [InlineData(5, 9, 1, Start, MoveUp, 6, 0, LevelTestConfirmReason.None)]
    [InlineData(5, 6, 1, FromLower, AddTen, 5, 0, LevelTestConfirmReason.None)]
    [InlineData(5, 5, 1, Start, MoveDown, 4, 0, LevelTestConfirmReason.None)]
    [InlineData(5, 7, 2, Start, Confirm, 0, 5, LevelTestConfirmReason.SecondBatchPass)]
    [InlineData(1, 6, 2, Start, Confirm, 0, 1, LevelTestConfirmReason.MinLevelSecondBatch)]
    [InlineData(5, 6, 2, FromLower, Confirm, 0, 4, LevelTestConfirmReason.ReturnedFromUpper)]
    [InlineData(5, 6, 2, FromUpper, MoveDown, 4, 0, LevelTestConfirmReason.None)]
    public async Task Word_batch_moves_adds_ten_or_confirms_by_score_batch_and_arrival(
        int level, int correct, int batchNo, LevelTestArrival arrival,
        LevelTestDecision decision, int nextLevel, int finalLevel, LevelTestConfirmReason reason)
    {
        var d = await Service.DecideWordBatchAsync(level, correct, batchNo, arrival);

        Assert.Equal((decision, nextLevel, finalLevel, reason), (d.Decision, d.NextLevel, d.FinalLevel, d.ConfirmReason));
    }

    /// <summary>
    /// With ten items per batch, 0 right after 5 can reach at most 5, which is already a move down.
    /// 2 right after 6 in the second batch can reach at most 6, short of the 7 it needs.
    /// </summary>
    [Theory]
    [InlineData(0, 5, 1, true)]   // at most 5 right: moves down
    [InlineData(6, 8, 1, true)]   // 6 to 8 whatever comes: ten more
    [InlineData(5, 7, 1, false)]  // 5 to 8 still open
    [InlineData(2, 6, 2, true)]   // second batch: 7 can no longer be reached
    [InlineData(6, 8, 2, false)]
    public void Batch_stops_early_only_when_the_rest_cannot_change_the_outcome(int correct, int answered, int batchNo, bool determined)
        => Assert.Equal(determined, LevelTestSessionService.IsBatchOutcomeDetermined(correct, answered, batchNo));

    /// <summary>
    /// Mastering band 2 gives level 5 and mastering band 4 gives 9, failing band 3 after climbing
    /// gives 5, and failing the floor band 2 gives 3. A band exhausted with 15 right and 2 wrong
    /// moves down, band 2 with 18 right and none wrong moves up, and 10 right with 1 wrong
    /// continues.
    /// </summary>
    [Theory]
    [InlineData(2, 10, 1, false, Start, 1, LevelTestGrammarProgress.Continue, 0, 0, LevelTestGrammarConfirmReason.None)]
    [InlineData(4, 18, 0, false, Start, 1, LevelTestGrammarProgress.Confirm, 0, 9, LevelTestGrammarConfirmReason.TopBandMastered)]
    [InlineData(2, 18, 2, true, FromUpper, 1, LevelTestGrammarProgress.Confirm, 0, 5, LevelTestGrammarConfirmReason.MasteredAfterDescent)]
    [InlineData(2, 18, 0, false, Start, 1, LevelTestGrammarProgress.MoveUp, 3, 0, LevelTestGrammarConfirmReason.None)]
    [InlineData(3, 5, 3, false, FromLower, 1, LevelTestGrammarProgress.Confirm, 0, 5, LevelTestGrammarConfirmReason.FailedAfterAscent)]
    [InlineData(2, 5, 3, false, Start, 2, LevelTestGrammarProgress.Confirm, 0, 3, LevelTestGrammarConfirmReason.FloorNotMastered)]
    [InlineData(3, 15, 2, true, Start, 1, LevelTestGrammarProgress.MoveDown, 2, 0, LevelTestGrammarConfirmReason.None)]
    public async Task Grammar_band_masters_fails_or_continues(
        int band, int correct, int wrong, bool exhausted, LevelTestArrival arrival, int floor,
        LevelTestGrammarProgress progress, int nextBand, int finalLevel, LevelTestGrammarConfirmReason reason)
    {
        var d = await Service.DecideGrammarBandAsync(band, correct, wrong, exhausted, arrival, floor);

        Assert.Equal((progress, nextBand, finalLevel, reason), (d.Progress, d.NextBand, d.FinalLevel, d.ConfirmReason));
    }

    [Theory]
    [InlineData(5, "초등 3~4학년", "없음", 2)]   // word band 3, no grammar yet: one band lower
    [InlineData(3, "초등 5~6학년", "3년 이상", 3)] // progress 5 raises the word band 2 by one only
    [InlineData(1, "중2", "2년", 4)]            // middle school: progress 5 clamped to the top band
    [InlineData(1, "중1", "없음", 3)]           // middle school never starts below band 3
    public void Grammar_start_band_follows_word_band_grade_and_grammar_period(int wordLevel, string grade, string period, int band)
        => Assert.Equal(band, LevelTestSessionService.MapGrammarStartBand(wordLevel, grade, period));

    [Theory]
    [InlineData(5, 10, 4)]  // word band 5 is two above grammar band 3: one band up
    [InlineData(5, 7, 3)]
    [InlineData(9, 10, 4)]  // grammar top result stays in band 4
    [InlineData(1, 1, 1)]
    public void Reading_center_band_leans_on_grammar_and_rises_for_a_far_higher_word_band(int grammarLevel, int wordLevel, int center)
        => Assert.Equal(center, LevelTestSessionService.ResolveReadingCenterBand(grammarLevel, wordLevel));

    /// <summary>
    /// Empty and whitespace-only answers fail alike for words, grammar and reading.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    public async Task Blank_answers_are_wrong_without_asking_the_grader(string answer)
    {
        Assert.False(await Service.GradeWordAnswerAsync(new LevelTestWordItem { Word = "apple", PrimaryMeaning = "사과" }, answer));
        Assert.False(await Service.GradeGrammarAnswerAsync(new LevelTestGrammarItem { PrimaryAnswer = "is" }, answer));
        Assert.False(await Service.GradeReadingAnswerAsync(new LevelTestReadingItem { PrimaryTranslation = "사과" }, answer));
    }
}
