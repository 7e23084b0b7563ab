/*
 * Checks rules of the writing lesson: how EngTextParser splits English text into numbered slots,
 * how WritingLearningViewModel.DoneStepsOf counts finished steps on resume, and two view-model
 * walks on a temporary SQLite file. The step 1 vocabulary walk checks matching and the progress
 * saved after each word. The step 3 practice walk checks the hint shown after repeated misses.
 * Each walk creates its own folder and deletes it in finally, clearing SQLite pools first so the
 * file can be removed.
 */
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Writing.Services;
using Selmelin.Learning.Writing.ViewModels;
using Selmelin.Learning.Writing.ViewModels.Phases;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Services.Database;
using static Selmelin.Tests.Reading.ReadingStepsTests;

namespace Selmelin.Tests.Writing;

public sealed class WritingRulesTests
{
    /// <summary>
    /// Tokens split on whitespace and are numbered from 1, keep any brackets and punctuation
    /// attached, and blank or null text gives no slots.
    /// </summary>
    [Theory]
    [InlineData("I am a [boy].", "I@1 am@2 a@3 [boy].@4")]
    [InlineData("[Tom], run!", "[Tom],@1 run!@2")]
    [InlineData("a[b] [] [c", "a[b]@1 []@2 [c@3")]
    [InlineData("  ", "")]
    [InlineData(null, "")]
    public void Slots_start_with_a_bracket_and_keep_their_trailing_punctuation(string? eng, string expected) =>
        Assert.Equal(expected, string.Join(" ", EngTextParser.Parse(eng)));

    /// <summary>
    /// Same unit with saved step 4 gives 3, while a stamp of 5 on another unit gives 3 and a saved
    /// step of 7 with a stamp of -1 gives 0.
    /// </summary>
    [Theory]
    [InlineData(5, 5, 4, 1, 3)]
    [InlineData(5, 5, 1, 2, 2)]
    [InlineData(5, 6, 4, 5, 3)]
    [InlineData(5, 5, 7, -1, 0)]
    public void Done_steps_come_from_saved_progress_in_the_resumed_unit_else_from_the_stamp(int unit, int progressUnit, int progressStep, int stamped, int expected) =>
        Assert.Equal(expected, WritingLearningViewModel.DoneStepsOf(unit, progressUnit, progressStep, stamped));

    [Fact]
    public async Task Vocabulary_takes_words_in_order_ignoring_case_and_a_blank_entry()
    {
        var dir = Directory.CreateTempSubdirectory("selmelin-writing-").FullName;
        try
        {
            var db = new DataDatabaseService(Path.Combine(dir, "data.db"));
            await db.InitializeAsync();
            var unit = new WritingUnit { UnitId = 9012, UnitTitle = "Tall" };
            var vm = new WritingStep1_VocaViewModel([new() { WordNo = 1, Word = "tall" }, new() { WordNo = 2, Word = "Apple" }], unit, 101, db, new Dictionary<int, string>());
            var done = false;
            vm.OnNextRequested = () => done = true;
            await vm.InitializeAsync();

            // The blank entry is skipped, "tal" is refused and "TALL" is accepted, so only the
            // first word is done.
            foreach (var typed in new[] { " ", "tal", "TALL" }) { vm.UserInput = typed; await vm.SubmitAsync(); }
            Assert.Equal(("Apple", "2 / 2"), (vm.CurrentWord.Word, vm.Progress));
            Assert.Equal((9012, 1, 2), await db.GetWritingProgressAsync(101));

            // The trailing space and the different case still match "Apple".
            vm.UserInput = "apple ";
            await vm.SubmitAsync();
            Assert.True(done);
            // Finishing the last word changes the saved progress from (9012, 1, 2) to (9012, 2,
            // 0).
            Assert.Equal((9012, 2, 0), await db.GetWritingProgressAsync(101));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task Practice_hint_after_three_misses_follows_the_phrasing_still_alive()
    {
        var dir = Directory.CreateTempSubdirectory("selmelin-writing-").FullName;
        try
        {
            var db = new DataDatabaseService(Path.Combine(dir, "data.db"));
            await db.InitializeAsync();
            // One question has two phrasings that differ only in "like" and "love"; the lookup
            // maps are empty because this walk does not use them.
            var bundle = new WritingLearningViewModel.WritingStep3DataBundle
            {
                SentenceLines =
                [
                    new() { SentenceId = 1, QueNo = 1, LineNo = 1, KorText = "나는 사과를 좋아한다.", EngText = "I like apples." },
                    new() { SentenceId = 2, QueNo = 1, LineNo = 2, KorText = "나는 사과를 좋아한다.", EngText = "I love apples." },
                ],
                ModulePathsByWord = [], LineWrongWordsBySentence = [], ModuleWrongWordsByWord = [],
                CommentMastersByCode = [], CommentMp3UrlsByCode = [],
            };
            var vm = new WritingStep3_PracticeViewModel(new WritingUnit { UnitId = 9012, UnitTitle = "Tall" }, 101, db,
                Present.Of<IAudioPlayer>(), Present.Of<IAudioCache>(), bundle);
            var done = false;
            vm.OnNextRequested = () => done = true;
            await vm.InitializeAsync();

            // "I" fits both phrasings and "love" leaves only the second, so after three misses the
            // hint is that line's next word.
            foreach (var typed in new[] { "I", "love", "x", "x", "x" }) { vm.UserInput = typed; await vm.SubmitAsync(); }
            Assert.Equal("apples.", vm.AutoFillHint);

            vm.UserInput = "apples.";
            await vm.SubmitAsync();
            // Typing the hint finishes the line, and the accumulated text is the surviving
            // phrasing.
            Assert.Equal(("I love apples.", true), (vm.AccumulatedText, done));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, recursive: true);
        }
    }
}
