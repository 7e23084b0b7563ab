/*
 * Pins down small library rules that need no database: which remembered area a student reopens,
 * how translation lines average into a score, how a mock day score is formed, and how leftover
 * exam time is spread over questions.
 */
using Selmelin.Learning.Library.Services;
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.Shared.Academy;
using Selmelin.Shared.Scoring;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Tests.Library;

public sealed class LibraryRulesTests
{
    [Theory]
    [InlineData(null, "STORY")]
    [InlineData("NONFICTION", "NONFICTION")]
    [InlineData("READBOOK", "STORY")]
    [InlineData("MOCK", "STORY")]
    [InlineData("", "STORY")]
    public void Remembered_area_opens_only_when_it_is_a_ready_tab(string? remembered, string opens)
    {
        // Only NONFICTION opens as remembered, while null, empty and other codes fall back to
        // STORY, and a student with nothing remembered (6) also gets STORY.
        var areas = new LibraryAreaMemory();
        if (remembered != null) areas.Remember(5, remembered);
        Assert.Equal(opens, areas.AreaOf(5));
        Assert.Equal("STORY", areas.AreaOf(6));
    }

    [Fact]
    public void Translation_score_averages_every_line_and_an_ungraded_line_counts_zero()
    {
        var lines = new[] { "I like apples.", "She runs fast.", "" }
            .Select((s, i) => new LibraryTranslateLine(new TranslateSentence(i, [s], [""]), i)).ToList();
        lines[0].Grade = new LibraryTranslationGrade { Success = true, SentenceScore = 90 };
        lines[1].Grade = new LibraryTranslationGrade { Success = true, SentenceScore = 85 };

        // The empty third line has no grade, yet it still reports a score.
        Assert.Equal((90, false), (lines[0].Score, lines[2].IsGraded));
        // The ungraded line counts as zero, so (90 + 85 + 0) / 3 = 58.3 is shown as 58.
        Assert.Equal(58, ScorePercent.AverageOf(lines.Select(l => l.Score)));
        // (90 + 85) / 2 = 87.5 is shown as 88, so halves round up here.
        Assert.Equal(88, ScorePercent.AverageOf(lines.Take(2).Select(l => l.Score)));
    }

    [Fact]
    public void Mock_day_score_skips_unscored_reading_and_counts_the_test()
    {
        // The unscored READ step is skipped, so the day is the mean of 70 and the test's 80, which
        // is 75. With no steps and no test the score is 0.
        Assert.Equal(75, MocktestScore.Of([("TRANSLATE", 70), ("READ", null)], 80));
        Assert.Equal(0, MocktestScore.Of([], null));
    }

    [Fact]
    public void Leftover_exam_time_goes_to_the_first_blank_question()
    {
        var clock = new MockSolveClock();
        clock.Mark(1, 30);
        clock.Mark(2, 45);
        clock.Mark(2, 40);
        // Marks are elapsed times. Question 1 takes 30 s and question 2 takes 45 - 30 = 15 s, and
        // the repeated mark at 40 does not change that. The remaining 70 - 45 = 25 s go to
        // question 3, the first blank one.
        var spent = clock.Finish(70, [1, 2, 3], q => q == 3);
        Assert.Equal([30, 15, 25], spent.Values);
    }
}
