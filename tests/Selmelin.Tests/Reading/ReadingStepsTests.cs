/*
 * Drives each reading step's view model the way its view does: through bound commands, notify
 * calls, input properties and the OnNextRequested callback, checking what the student can do next.
 * Audio, recording and graders come from the nested classes at the end. Present answers every call
 * by its return type, while MicDeniedOnce and GradingDownOnce fail only their first call.
 * WaitUntil polls for work the view models finish after the awaited call returns.
 */
using System.Reflection;
using System.Text.Json;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Reading.Services;
using Selmelin.Learning.Reading.ViewModels.Phases;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Models.Content.Syntax;

namespace Selmelin.Tests.Reading;

/// <summary>The reading steps driven the way their views drive them: the calls, commands and inputs each view binds.</summary>
public class ReadingStepsTests
{
    /// <summary>
    /// Polls every 50 ms for up to 200 tries, about ten seconds, then asserts, so a condition that
    /// is never reached fails the test instead of hanging it.
    /// </summary>
    private static async Task WaitUntil(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public void Read_step_is_left_only_once_every_sentence_the_view_lists_is_clicked()
    {
        var vm = new ReadingStep2_1ReadViewModel(new ReadingUnit(),
            [new ReadingSentence { SentenceId = 3, EngText = "I like\r\ncats." }, new ReadingSentence { SentenceId = 4, EngText = "You like dogs." }]);
        var left = false;
        vm.OnNextRequested = () => left = true;
        // SentencesJson is the list the view renders; its engText has the line break folded into a
        // space, and each entry carries the id the view reports back.
        var listed = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(vm.SentencesJson)!;
        Assert.Equal("I like cats.", listed[0]["engText"].ToString());

        vm.NotifySentenceClicked(listed[0]["id"].GetInt32());
        // A second click on the same sentence counts once, so progress stays at 1 of 2 and saving
        // does not leave the step.
        vm.NotifySentenceClicked(listed[0]["id"].GetInt32());
        vm.NotifySaveTriggered();
        Assert.Equal(("1 / 2", false), (vm.ProgressDisplay, left));

        vm.NotifySentenceClicked(listed[1]["id"].GetInt32());
        // With both listed sentences clicked, saving calls OnNextRequested.
        vm.NotifySaveTriggered();
        Assert.True(left);
    }

    [Fact]
    public async Task Enter_walks_the_chunks_scores_the_sentence_on_the_last_one_and_then_allows_complete()
    {
        var vm = new ReadingStep3_2WriteViewModel(
            [new ReadingSentence { SentenceId = 5, EngChunk = """["The boy","ate"]""", KorChunk = """["소년은","먹었다"]""" }],
            new MockReadingTranslateScorer());
        var (first, last) = (vm.Sentences[0].Chunks[0], vm.Sentences[0].Chunks[1]);
        var focused = false;
        last.FocusRequested += (_, _) => focused = true;

        // Enter on an empty chunk only flags it as empty.
        await vm.OnChunkEnterPressedAsync(first);
        Assert.True(first.IsEmpty);
        first.StudentInput = "소년은";
        // Enter on a filled chunk asks the next chunk for focus.
        await vm.OnChunkEnterPressedAsync(first);
        Assert.True(focused);
        last.StudentInput = "먹었다";
        // Enter on the last chunk scores the whole sentence, which then allows completion.
        await vm.OnChunkEnterPressedAsync(last);

        Assert.Equal((100d, true), (vm.Sentences[0].AverageScore, vm.CanComplete));
    }

    [Fact]
    public async Task Listening_with_no_speech_model_scores_each_sentence_0_and_lets_the_student_continue()
    {
        // Present serves the cache, player, effects and recorder, and the recorder yields a
        // 2000-byte clip on each call.
        var vm = new ReadingStep4_1ListenViewModel(new ReadingUnit { AudioUrl = "reading/unit-1.mp3" },
            [new ReadingSentence { SentenceId = 1, QueNo = 1, EngText = "I like cats." }, new ReadingSentence { SentenceId = 2, QueNo = 2, EngText = "You like dogs." }],
            Present.Of<IAudioCache>(), Present.Of<IAudioPlayer>(), Present.Of<ISoundEffectPlayer>(), Present.Of<IAudioRecorder>(),
            new WhisperReadingListenScorer());
        var next = false;
        vm.OnNextRequested = () => next = true;

        await vm.InitializeAsync();
        // Recording and scoring continue after InitializeAsync returns, so the test waits for
        // CanComplete before completing.
        await WaitUntil(() => vm.CanComplete);
        vm.CompleteCommand.Execute(null);

        Assert.Equal([(true, 0), (true, 0)], vm.Sentences.Select(s => (s.IsScored, s.Score)));
        Assert.True(next);
    }

    [Fact]
    public async Task Listening_denied_the_mic_goes_on_from_that_sentence_on_restart_and_can_be_finished()
    {
        var vm = new ReadingStep4_1ListenViewModel(new ReadingUnit { AudioUrl = "reading/unit-1.mp3" },
            [new ReadingSentence { SentenceId = 1, QueNo = 1, EngText = "I like cats." }],
            Present.Of<IAudioCache>(), Present.Of<IAudioPlayer>(), Present.Of<ISoundEffectPlayer>(), DispatchProxy.Create<IAudioRecorder, MicDeniedOnce>(),
            new WhisperReadingListenScorer());

        await vm.InitializeAsync();
        // The first RecordAsync reports the mic as denied, which the view model exposes as
        // MicPermissionDenied.
        await WaitUntil(() => vm.MicPermissionDenied);
        // Restart goes on from the denied sentence, and the second recording succeeds and gets it
        // scored.
        vm.RestartCommand.Execute(null);
        await WaitUntil(() => vm.CanComplete);

        Assert.True(vm.Sentences[0].IsScored);
    }

    [Fact]
    public async Task Meaning_quiz_answer_whose_grading_fails_can_be_sent_again()
    {
        var vm = new ReadingStep1_1PassageViewModel([new ReadingSentence { SentenceId = 1, QueNo = 1, EngText = "I like cats." }],
            [new ReadingWordItem { WordId = 9, SentenceId = 1, WordIndex = 2, Word = "cats", Meaning = "고양이들" }],
            null!, null!, null!, new GradingDownOnce());
        var next = false;
        vm.OnNextRequested = () => next = true;
        await vm.InitializeAsync();
        // ProceedCommand moves from the passage to the meaning quiz, and word 2 of sentence 1 is
        // the quiz word.
        vm.ProceedCommand.Execute(null);
        var word = vm.Sentences[0].Words[2];
        word.InputAnswer = "고양이들";

        vm.SubmitAnswerCommand.Execute(null);
        // After the failed grading the input is enabled again, so the same answer can be submitted
        // a second time.
        await WaitUntil(() => word.InputEnabled);
        vm.SubmitAnswerCommand.Execute(null);
        await WaitUntil(() => next);

        // The retried answer still counts for the first round, which scores 100.
        Assert.Equal(100, vm.FirstRoundScore);
    }

    [Fact]
    public async Task Syntax_exam_is_cut_labelled_translated_and_confirmed_through_the_commands_its_view_binds()
    {
        var sentence = new SyntaxSentence
        {
            SentenceId = 7, EngText = "The boy ate an apple.", EngChunk = "The boy / ate / an apple.",
            KorChunk = "소년은 / 먹었다 / 사과를", SyntaxChunk = "S / V / O",
        };
        // The Korean answer loader returns an empty list, and the Korean grader is a Present proxy
        // whose list also comes back empty.
        var vm = new ReadingStep6_2SyntaxExamViewModel([sentence], 1, new ReadingSyntaxRule(null!).GetDemoPalette(1),
            _ => Task.FromResult(new List<SyntaxKorAnswer>()), Present.Of<ISyntaxKorGrader>(), 1);
        var done = false;
        vm.OnNextRequested = () => done = true;
        await vm.InitializeAsync();

        // Two cut toggles leave the words in three groups that match the sentence's chunks.
        vm.ToggleCutCommand.Execute(vm.ChunkGroups[0].Cells[1]);
        vm.ToggleCutCommand.Execute(vm.ChunkGroups[1].Cells[0]);
        Assert.Equal(["The boy", "ate", "an apple."], vm.ChunkGroups.Select(g => string.Join(" ", g.Cells.Select(c => c.Text))));
        // Confirm is not yet available while the groups are unlabelled and unanswered.
        Assert.False(vm.ConfirmCommand.CanExecute(null));
        foreach (var (group, code, kind) in new[] { (0, "S", ""), (1, "V", ReadingSyntaxChunkKind.VerbGeneral), (2, "O", "") })
        {
            vm.PickGroupCommand.Execute(vm.ChunkGroups[group]);
            var button = vm.ComponentButtons.Single(b => b.Code == code);
            vm.ComponentClickCommand.Execute(button);
            // Only the verb needs a sub-kind, picked from the subs of its component button.
            if (kind.Length > 0) vm.SubClickCommand.Execute(button.Subs.Single(s => s.Kind == kind));
        }
        foreach (var (group, answer) in vm.ChunkGroups.Zip(["소년은", "먹었다", "사과를"]))
            group.Answer = answer;
        vm.ConfirmCommand.Execute(null);
        // Confirming finishes asynchronously, and the step reports through OnNextRequested.
        await WaitUntil(() => done);

        var result = Assert.Single(vm.Results);
        // The structure is fully right at 1, while the combined ratio is 0.5 with the Korean
        // grader returning no chunk results.
        Assert.Equal((1d, 0.5d), (result.ScoreRatio, result.CombinedScoreRatio));
    }

    /// <summary>A recorder whose first recording finds the mic denied.</summary>
    public class MicDeniedOnce : Present
    {
        private bool _denied;

        /// <summary>
        /// The assignment inside the condition sets _denied and yields true, so only the first
        /// RecordAsync returns a denied result and every later call falls through to Present.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == nameof(IAudioRecorder.RecordAsync) && !_denied && (_denied = true)
                ? Task.FromResult(new RecordingResult { MicPermissionDenied = true })
                : base.Invoke(method, args);
    }

    /// <summary>A meaning grader that fails once and then accepts every answer.</summary>
    private sealed class GradingDownOnce : IWordMeaningScorer
    {
        private bool _failed;

        /// <summary>
        /// Uses the same one-shot pattern: the first call returns a faulted task, and every later
        /// call returns a correct score of 100.
        /// </summary>
        public Task<WordMeaningScoreResult> ScoreMeaningAsync(int wordId, string word, string mainMeaning, string? studentInput, int? studentId, int? academyId) =>
            !_failed && (_failed = true)
                ? Task.FromException<WordMeaningScoreResult>(new InvalidOperationException("grading unavailable"))
                : Task.FromResult(new WordMeaningScoreResult { Score = 100, IsCorrect = true });
    }

    /// <summary>
    /// Audio and graders that are always there: every Task finishes at once, a recording holds a short clip,
    /// checks answer true and bytes are one byte; a grader's list comes back empty.
    /// </summary>
    public class Present : DispatchProxy
    {
        /// <summary>
        /// Create&lt;T, Present&gt; builds a proxy of interface T whose calls all route to Invoke.
        /// </summary>
        public static T Of<T>() where T : class => Create<T, Present>();

        /// <summary>
        /// Results are chosen only by return type; any type not listed, including other
        /// Task&lt;T&gt; types, returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.ReturnType switch
        {
            var t when t == typeof(Task) => Task.CompletedTask,
            var t when t == typeof(Task<RecordingResult>) => Task.FromResult(new RecordingResult { WavData = new byte[2000] }),
            var t when t == typeof(Task<List<SyntaxKorChunkResult>>) => Task.FromResult(new List<SyntaxKorChunkResult>()),
            var t when t == typeof(bool) => true,
            var t when t == typeof(byte[]) => new byte[1],
            _ => null,
        };
    }
}
