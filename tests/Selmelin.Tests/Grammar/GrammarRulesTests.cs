/*
 * Pins the grammar scoring, sharing-out, mastery and review rules of GrammarSessionService with
 * worked tables. It also checks that GrammarExamViewModel skips empty submits and judges multiple
 * choice by each choice's original number. NoGrader throws if called, so the blank short answer
 * shows the exam does not send it to grading.
 */
using Selmelin.Learning.Grammar.Services;
using Selmelin.Learning.Grammar.ViewModels.Phases;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Models.Content.Grammar;

namespace Selmelin.Tests.Grammar;

public sealed class GrammarRulesTests
{
    /// <summary>
    /// 5 of 8 is 62.5%, rounded half up to 63. With retests, 7+2 of 10 is 90. 3+3 of 4 would exceed
    /// the item count, so correct is capped at 4 and the total at 100. Zero items give zeros rather
    /// than a division by zero.
    /// </summary>
    [Theory]
    [InlineData(8, 5, 0, 63, 63, 5)]
    [InlineData(10, 7, 2, 70, 90, 9)]
    [InlineData(4, 3, 3, 75, 100, 4)]
    [InlineData(0, 0, 0, 0, 0, 0)]
    public void Scores_round_half_up_and_cap_at_the_item_count(int total, int first, int retest, int firstPct, int totalPct, int correct) =>
        Assert.Equal((firstPct, totalPct, correct), GrammarSessionService.CalcScores(total, first, retest));

    [Fact]
    public void Questions_and_review_difficulty_are_shared_out_as_the_tables_say()
    {
        // 10 over 3 gives 4,3,3, with the remainder going to the front; 3 over 5 leaves the last
        // two slots at zero.
        Assert.Equal([4, 3, 3], GrammarSessionService.SplitEvenly(10, 3));
        Assert.Equal([1, 1, 1, 0, 0], GrammarSessionService.SplitEvenly(3, 5));
        // Per-tag question counts follow a table: 4 tags give 3,3,2,2 and 7 tags give five 2s.
        Assert.Equal([3, 3, 2, 2], GrammarSessionService.QuestionCountPerTag(4));
        Assert.Equal([2, 2, 2, 2, 2], GrammarSessionService.QuestionCountPerTag(7));
        var session = new GrammarSessionService(null!, null!);
        Assert.Equal((1, 2, 0), session.GetDifficultyDistribution(2, 3));
        Assert.Equal((0, 0, 5), session.GetDifficultyDistribution(4, 5));
        Assert.Equal((4, 4, 2), session.GetDifficultyDistribution(0, 10));
    }

    /// <summary>
    /// 6 of 7 (85.7%) passes, 5 of 7 (71.4%) fails, and 0 of 0 fails. Mastery rises by one on a
    /// pass, stays at 4 in the third case, and is unchanged on a fail. With base 3, the interval
    /// doubles with mastery: 3, 6, 12, 24.
    /// </summary>
    [Theory]
    [InlineData(6, 7, 2, true, 3, 12)]
    [InlineData(5, 7, 2, false, 2, 6)]
    [InlineData(10, 10, 4, true, 4, 24)]
    [InlineData(0, 0, 1, false, 1, 3)]
    public void Tag_passes_at_85_percent_and_mastery_sets_the_next_review(int correct, int total, int oldMastery, bool pass, int newMastery, int interval)
    {
        var session = new GrammarSessionService(null!, null!);
        Assert.Equal(pass, session.JudgeTagSuccess(correct, total));
        Assert.Equal(newMastery, GrammarSessionService.NextMastery(oldMastery, pass));
        Assert.Equal(interval, GrammarSessionService.ReviewInterval(newMastery, 3));
    }

    [Fact]
    public void Exam_ignores_an_empty_answer_and_counts_only_original_choice_one_as_right()
    {
        var items = new List<GrammarItem>
        {
            new() { GrammarId = 1, CNum = 1, Choice1 = "is", Choice2 = "are", Choice3 = "be" },
            new() { GrammarId = 2, CNum = 1, Choice1 = "went", Choice2 = "goed" },
            new() { GrammarId = 3, CNum = 4, Answer = "has" },
        };
        // The null! content is not touched by these steps.
        var exam = new GrammarExamViewModel(items, null!, new NoGrader(), 1, 12, 101);
        var finished = false;
        exam.OnNextRequested = () => finished = true;

        // Nothing is selected yet, so this submit is ignored.
        exam.SubmitCommand.Execute(null);
        // Choices are picked by OriginalNumber, since that number, not the display position,
        // decides right and wrong.
        exam.SelectChoiceCommand.Execute(exam.Choices.Single(c => c.OriginalNumber == 2));
        exam.SubmitCommand.Execute(null);
        exam.SelectChoiceCommand.Execute(exam.Choices.Single(c => c.OriginalNumber == 1));
        exam.SubmitCommand.Execute(null);
        // A whitespace-only answer on the short-answer item is ignored; NoGrader would throw if it
        // were graded.
        exam.StudentAnswer = "   ";
        exam.SubmitCommand.Execute(null);

        Assert.Equal([false, true], exam.Results);
        Assert.Equal([2, 1], exam.SelectedNumberHistory);
        // Still on item 3 and not finished, because the blank submit did not count.
        Assert.Equal(3, exam.CurrentNumber);
        Assert.False(finished);
        // Only item 1, answered with choice 2, is wrong.
        Assert.Equal([1], exam.GetWrongItems().Select(i => i.GrammarId));
    }

    private sealed class NoGrader : IGrammarAnswerGrader
    {
        public Task<ScoringService.GrammarScoringResult> ScoreGrammarAnswerAsync(int courseId, int unitId, int itemId, string direction,
            string example, string mainAnswer, IReadOnlyList<string> extraAnswers, string studentAnswer, int? studentId = null, int? academyId = null) =>
            throw new InvalidOperationException("a blank answer is never graded");
    }
}
