/*
 * Checks the kit rules for intro-unit state and turn order, the Whisper-based speech verdict, the
 * file recording store's layout and the exam countdown's ticking. The rule and grader tests are
 * plain calls. The store test writes to a temporary folder that is removed in finally, and the
 * timer tests wait on real time.
 */
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Kit.Timers;

namespace Selmelin.Tests.Kit;

public class KitRuleTests
{
    /// <summary>
    /// By the cases, an unfinished inning gives InProgress even with two done, a finished one today
    /// gives Completed, nothing done gives NotStarted and one earlier inning gives Skimming.
    /// </summary>
    [Theory]
    [InlineData(0, false, false, IntroUnitState.NotStarted)]
    [InlineData(2, true, true, IntroUnitState.InProgress)]
    [InlineData(2, false, true, IntroUnitState.Completed)]
    [InlineData(1, false, false, IntroUnitState.Skimming)]
    public void Intro_state_prefers_unfinished_then_today_then_earlier_innings(int done, bool incomplete, bool today, IntroUnitState expected)
        => Assert.Equal(expected, IntroUnitRule.StateOf(done, incomplete, today));

    [Fact]
    public void Today_waits_on_an_unfinished_yesterday()
    {
        // Entry 0 is still in progress and keeps the turn, so entry 1 is locked by order and
        // cannot start.
        var states = new[] { IntroUnitState.InProgress, IntroUnitState.NotStarted };
        Assert.Equal(0, IntroUnitRule.TurnIndex(states));
        Assert.True(IntroUnitRule.IsOrderLocked(states, 1));
        Assert.False(IntroUnitRule.CanStart(states, 1));

        // With both entries finished there is no turn (-1), and the scene index lands on the last
        // entry.
        var done = new[] { IntroUnitState.Done, IntroUnitState.Complete };
        Assert.Equal(-1, IntroUnitRule.TurnIndex(done));
        Assert.Equal(1, IntroUnitRule.SceneIndex(done));
    }

    [Theory]
    [InlineData("I am going to school", SpeechGradeMode.FullSentence, true, 100)]
    [InlineData("I going to", SpeechGradeMode.FullSentence, false, 60)]
    [InlineData("I'm going to school today", SpeechGradeMode.Classroom, true, 100)]
    [InlineData("", SpeechGradeMode.Classroom, false, 0)]
    public void Speech_verdict_takes_the_best_matching_answer(string heard, SpeechGradeMode mode, bool correct, int score)
    {
        var v = WhisperSpeechGrader.Judge(heard, "I am going to school.", new[] { "I'm going to school." },
            Array.Empty<string>(), Array.Empty<string>(), mode);
        Assert.Equal((correct, score, SpeechJudgeSource.Whisper), (v.IsCorrect, v.Score, v.Source));
    }

    [Fact]
    public void Speech_verdict_needs_every_required_word()
    {
        // "school" is required and not heard, so the verdict is wrong even though 5 of the
        // reference's 6 words match, in line with the score of 83.
        var v = WhisperSpeechGrader.Judge("I am going to the park", "I am going to the school", Array.Empty<string>(),
            new[] { "school" }, Array.Empty<string>(), SpeechGradeMode.FullSentence);
        Assert.False(v.IsCorrect);
        Assert.Equal(83, v.Score);
    }

    [Fact]
    public void Recording_store_keeps_files_by_area_student_and_folder()
    {
        var root = Path.Combine(Path.GetTempPath(), "kit-rec-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new FileRecordingStore(root);
            // Without a subfolder the file sits under the area and the student id with .wav added,
            // and Save returns that full path.
            var top = store.Save("Speaking", 7, fileName: "r1_s10", data: new byte[] { 1, 2 });
            store.Save("Speaking", 7, null, "r2_s11", new byte[] { 3 });
            store.Save("Speaking", 7, "course3", "q01", new byte[] { 4 });

            Assert.Equal(Path.Combine(root, "Speaking", "7", "r1_s10.wav"), top);
            // Files filters by name prefix within one student folder, while AllFiles spans the
            // whole area and reports top-level files with an empty subfolder.
            Assert.Equal(new[] { "r1_s10" }, store.Files("Speaking", 7, prefix: "r1_").Select(f => f.Name));
            Assert.Equal(new[] { ("", "r1_s10"), ("", "r2_s11"), ("course3", "q01") },
                store.AllFiles("Speaking").Select(f => (f.SubFolder, f.Name)).OrderBy(f => f.SubFolder).ThenBy(f => f.Name));

            // Clear with a subfolder removes only that folder's files and leaves the two top-level
            // recordings.
            store.Clear("Speaking", 7, "course3");
            Assert.Empty(store.Files("Speaking", 7, "course3"));
            Assert.Equal(2, store.Files("Speaking", 7).Count);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task Countdown_of_zero_ticks_once_and_elapses()
    {
        using var timer = new ExamCountdownTimer();
        var ticks = new List<int>();
        var elapsed = new TaskCompletionSource();
        timer.Tick += ticks.Add;
        timer.Elapsed += () => elapsed.TrySetResult();
        // Start(0) raises one Tick with 0 and then Elapsed. The wait is capped at five seconds, so
        // a timer that never elapses fails the test instead of hanging it.
        timer.Start(0);
        await elapsed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new[] { 0 }, ticks);
    }

    [Fact]
    public async Task Stopped_countdown_never_elapses()
    {
        using var timer = new ExamCountdownTimer();
        var ticks = new List<int>();
        bool elapsed = false;
        timer.Tick += ticks.Add;
        timer.Elapsed += () => elapsed = true;
        // Start(1) ticks 1 at once. Stopping right away keeps any later tick and Elapsed from
        // firing during the 1.3 s wait, which is longer than one second.
        timer.Start(1);
        timer.Stop();
        await Task.Delay(1300);
        Assert.Equal(new[] { 1 }, ticks);
        Assert.False(elapsed);
    }
}
