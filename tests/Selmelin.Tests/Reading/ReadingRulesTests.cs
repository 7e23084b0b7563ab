/*
 * Checks reading scoring rules with no database. It covers per-chunk translation scores and the
 * result averages built from them, the listening result tally, and the syntax script built for a
 * suggestion sentence with its lead word, narration steps and judging.
 */
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Reading.Services;
using Selmelin.Learning.Reading.ViewModels.Phases;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Models.Content.Syntax;
using static Selmelin.Learning.Reading.Services.ReadingSyntaxRule;

namespace Selmelin.Tests.Reading;

public class ReadingRulesTests
{
    [Fact]
    public async Task Translation_scores_each_chunk_and_the_result_averages_every_chunk_with_a_blank_as_zero()
    {
        var sentence = new SentenceWriteItem(new ReadingSentence
        {
            SentenceId = 5, EngChunk = """["The boy","ate","an apple"]""", KorChunk = """["소년은","먹었다","사과를"]""",
        });
        var student = new[] { "소년은", "", "사과" };

        // The mock scorer takes the sentence id, the English chunks, the answer chunks and the
        // student's inputs, one input per chunk.
        var scores = await new MockReadingTranslateScorer().ScoreSentenceAsync(5,
            sentence.Chunks.Select(c => c.EngChunk).ToList(), sentence.AnsChunks, student);
        // An exact chunk scores 100, a blank one 0 as WRONG, and a truncated one 50.
        Assert.Equal([(100, "MORPH"), (0, "WRONG"), (50, "MORPH")], scores.Select(s => (s.Score, s.GradeStep)));

        for (var i = 0; i < scores.Count; i++) sentence.Chunks[i].Score = scores[i].Score;
        // The average of 100, 0 and 50 is 50, and the result view counts one full, one half and
        // one zero score.
        sentence.RecalculateAverage();
        var result = new ReadingStep3_3ResultViewModel([sentence]);
        Assert.Equal((50d, 1, 1, 1), (result.AverageScore, result.FullScoreCount, result.HalfScoreCount, result.ZeroScoreCount));
    }

    [Fact]
    public void Listening_result_counts_only_recorded_sentences()
    {
        SentenceListenItem Item(int id, int? score) => new(new ReadingSentence { SentenceId = id })
        {
            // IsScored marks a recorded sentence; the unscored one is given 0 but is left out of
            // the average.
            Score = score ?? 0, IsScored = score.HasValue,
        };

        var result = new ReadingStep4_2ResultViewModel([Item(1, 90), Item(2, 60), Item(3, null)]);

        // Only the two scored sentences are averaged, (90 + 60) / 2 = 75, while TotalCount still
        // counts all three.
        Assert.Equal((75d, 1, 1, 0, 3), (result.AverageScore, result.GoodCount, result.MidCount, result.BadCount, result.TotalCount));
        Assert.Equal("Bad", Item(4, 49).ScoreCategory);
    }

    [Fact]
    public void Suggestion_plan_keeps_its_lead_word_out_of_grading_and_a_blank_korean_part_is_wrong()
    {
        var s = new SyntaxSentence
        {
            SentenceId = 9, EngText = "Let's learn English.", EngChunk = "Let's learn / English.",
            KorChunk = "배우자 / 영어를", SyntaxChunk = "V / O",
        };
        var plan = ReadingSyntaxScript.Build(s, "Unit 1", 2, true);
        // "Let's" at word 0 becomes the lead with its own Korean, so the plan keeps only the two
        // graded chunks.
        Assert.Equal((ReadingSyntaxSentenceForm.Suggestion, 0, "~하자"), (plan.Form!.Kind, plan.Lead!.WordIndex, plan.Lead.Kor));
        Assert.Equal(["V(동사원형)", "O(직접)"], plan.Chunks.Select(c => c.Symbol));

        var steps = ReadingSyntaxScript.BuildSteps(plan, ReadingSyntaxGuide.Band1Long(), null, 2);
        Assert.Contains(steps, st => st.Kind == ReadingSyntaxScript.StepKind.PickSub && st.Text == ReadingSyntaxSentenceForm.Suggestion);
        var lines = ReadingSyntaxNarrationKey.LinesOf(steps);
        // No narration line repeats across the built steps.
        Assert.Equal(lines.Distinct().Count(), lines.Count);

        var student = new List<StudentChunk>
        {
            new() { ComponentCode = "V", Kind = "BASE", WordIndices = [1] },
            new() { ComponentCode = "O", Kind = "DO", WordIndices = [2] },
        };
        // The student chunks cover words 1 and 2 only; leaving the lead out still scores a full
        // ratio of 1.
        Assert.Equal(1d, JudgeSentence(plan, 9, student, ReadingSyntaxSentenceForm.Suggestion).ScoreRatio);

        var answers = new List<SyntaxKorAnswer> { new() { ChunkIdx = 0, KorInput = "배우자" }, new() { ChunkIdx = 1, KorInput = "영어를" } };
        // A Korean input that is only a space is judged wrong.
        var kor = new ReadingSyntaxRule(null!).JudgeKoreanInputs(2, answers, ["배우자", " "]);
        Assert.Equal([true, false], kor.Select(k => k.IsCorrect));
    }
}
