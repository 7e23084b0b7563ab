/*
 * Checks the syntax rules that need no database. SyntaxDemoScript.Build turns a slash-chunked
 * sentence into numbered words, chunk symbols and the sentence pattern. JudgeSentence scores a
 * student's split, including the There-be form. BuildSteps orders the demo's lines and clicks.
 * Korean pieces are matched after spaces and end marks are dropped, and the step a resumed lesson
 * enters is computed from the last step done.
 */
using Selmelin.Learning.Syntax.Services;
using Selmelin.WPF.Common.Models.Content.Syntax;
using static Selmelin.Learning.Syntax.Services.SyntaxSessionService;

namespace Selmelin.Tests.Syntax;

public class SyntaxRulesTests
{
    /// <summary>
    /// Chunks are separated by " / ", and removing the separators gives the plain English text.
    /// </summary>
    private static SyntaxSentence Sentence(string eng, string kor, string roles, string mKind = "") => new()
    {
        SentenceId = 1, EngText = eng.Replace(" / ", " "), EngChunk = eng, KorChunk = kor, SyntaxChunk = roles, MKind = mKind,
    };

    /// <summary>
    /// Builds a student chunk from a role code, a kind and the indices of its words.
    /// </summary>
    private static StudentChunk Chunk(string code, string kind, params int[] words) =>
        new() { ComponentCode = code, Kind = kind, WordIndices = [.. words] };

    [Fact]
    public void Plan_numbers_words_across_chunks_and_names_their_kinds()
    {
        var plan = SyntaxDemoScript.Build(Sentence("The boy / ate / an apple / yesterday.", "소년은 / 먹었다 / 사과를 / 어제", "S / V / O / M", "ADV"),
            "Unit 3", 2, true);

        // Words are numbered across chunk boundaries, so "an apple" is words 3 and 4.
        Assert.Equal(["The", "boy", "ate", "an", "apple", "yesterday."], plan.Words);
        Assert.Equal([[0, 1], [2], [3, 4], [5]], plan.Chunks.Select(c => c.WordIndices));
        // Each symbol is the role plus a qualifier taken from the chunk: past tense for V, direct
        // for O, and the MKind for M.
        Assert.Equal(["S", "V(과거형)", "O(직접)", "M(부사)"], plan.Chunks.Select(c => c.Symbol));
        Assert.Equal("언제", plan.Chunks[3].Ask);
        Assert.Equal(3, SyntaxDemoScript.PatternOf(plan));
        Assert.Null(plan.Form);
    }

    [Fact]
    public void There_be_sentence_is_graded_without_its_lead_word_and_with_its_form()
    {
        // Word 0 ("There") is the lead word and is left out of the chunks the student marks.
        var plan = SyntaxDemoScript.Build(Sentence("There is / a cat / on the mat.", "있다 / 고양이가 / 매트 위에", "V / S / M", "PREP"), null, 2, true);
        Assert.Equal((SyntaxSentenceForm.ThereBe, 0), (plan.Form!.Kind, plan.Lead!.WordIndex));

        // The student's chunks begin at word 1, which matches the plan with the lead left out.
        var student = new List<StudentChunk> { Chunk("V", "PRES", 1), Chunk("S", "", 2, 3), Chunk("M", "PREP", 4, 5, 6) };
        Assert.Equal(1d, JudgeSentence(plan, 1, student, SyntaxSentenceForm.ThereBe).ScoreRatio);

        // Without the ThereBe form, the chunks still match but the form is wrong, so the ratio
        // falls to 0.75.
        var noForm = JudgeSentence(plan, 1, student, null);
        Assert.Equal((false, 0.75), (noForm.FormCorrect, noForm.ScoreRatio));
    }

    [Fact]
    public void Demo_steps_open_with_the_opening_line_and_click_each_chunk_in_order()
    {
        var plan = SyntaxDemoScript.Build(Sentence("I / am / happy.", "나는 / ~이다 / 행복한", "S / V / SC"), "", 1, true);
        // Step 0 precedes the opening line, so the opening line is steps[1].
        var steps = SyntaxDemoScript.BuildSteps(plan, SyntaxGuide.Band1Long("S"), null, 2);

        Assert.Equal("다음 문장의 구문을 알아보자.", steps[1].Text);
        // ClickWords steps click each chunk in sentence order, one word each here.
        Assert.Equal([[0], [1], [2]], steps.Where(s => s.Kind == SyntaxDemoScript.StepKind.ClickWords).Select(s => s.WordIndices!));
        // The last Say step sums up the roles as pattern 2.
        Assert.StartsWith("정리하면, 이 문장은 주어, 동사, 보어로 이루어진 2형식", steps.Last(s => s.Kind == SyntaxDemoScript.StepKind.Say).Text);
    }

    [Theory]
    [InlineData("소년은 .", true)]
    [InlineData("소 년 은", true)]
    [InlineData("", false)]
    [InlineData("소녀는", false)]
    public void Translation_piece_is_matched_after_spaces_and_end_marks_are_dropped(string input, bool correct)
    {
        // The answers hold only chunk 0, and a single input is given for two chunks.
        var answers = new List<SyntaxKorAnswer> { new() { ChunkIdx = 0, KorInput = "소년은" } };
        var results = new SyntaxSessionService(null!, null!, null!).JudgeKoreanInputs(2, answers, [input]);

        Assert.Equal(correct, results[0].IsCorrect);
        // Chunk 1 has neither answer nor input and is always wrong.
        Assert.False(results[1].IsCorrect);
    }

    /// <summary>
    /// Step 2 enters 3 only when exam logs exist; otherwise step 2 is re-entered.
    /// </summary>
    [Theory]
    [InlineData(0, false, 1)]
    [InlineData(1, false, 2)]
    [InlineData(2, true, 3)]
    [InlineData(2, false, 2)]
    public void Resume_enters_the_step_after_the_last_one_done(int lastStep, bool hasExamLogs, int entry)
        => Assert.Equal(entry, Selmelin.Learning.Syntax.ViewModels.SyntaxLearningViewModel.EntryStepOf(lastStep, hasExamLogs));
}
