/*
 * Tests phonics results against a fresh SQLite data file. Units are started, stepped and completed
 * through the result store, schedule service and database calls, then drained as outbox letters.
 * Final tests are checked as letters that carry speak recordings. Other tests drive the served
 * content through a new student's unit and a due final test, and check the daily pace arithmetic
 * in TodayQuota. The last test covers onset mapping of spelled sounds.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Phonics.Services;
using Selmelin.Learning.Phonics.ViewModels.Phases;
using Selmelin.Shared.Academy;
using Selmelin.Tests.Content;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.Phonics;

public sealed class PhonicsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-phonics-").FullName;
    /// <summary>
    /// Every test takes letters for student 7 with this same round.
    /// </summary>
    private static readonly SyncRound Round = new(10, false, 7);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<DataDatabaseService> DbAsync()
    {
        var db = new DataDatabaseService(Path.Combine(_dir, "data.db"));
        await db.InitializeAsync();
        return db;
    }

    [Fact]
    public async Task Unit_started_stepped_and_completed_goes_out_as_one_letter_then_is_not_taken_again()
    {
        var db = await DbAsync();
        // The store's step list maps step numbers to step ids, so step 1 here is step id 11.
        var store = new PhonicsResultStore(db) { Steps = [new PhonicsStep { StepId = 11 }, new PhonicsStep { StepId = 12 }] };
        var outbox = new PhonicsResultOutbox(db);

        var id = await store.StartRowAsync(7, 3, 1);
        await db.InsertPhonicsLogAsync(id, 7, 11, "phonicsCheck2", "cat", "a", true);
        await db.InsertPhonicsLogAsync(id, 7, 12, "phonicsCheck2", "dog", "u", false);
        // Only step 1 is marked as reached, although both steps have a log.
        await store.MarkStepAsync(id, 1);
        Assert.Equal(new IncompleteRow(id, 1, 1), await store.FindIncompleteAsync(7, 3));

        // After resuming at step 1, the letter holds only the step-11 log, so the wrong answer
        // logged under step 12 no longer counts and the score comes out as 100.
        await store.PrepareResumeAsync(id, 1);
        await store.CompleteAsync(id, 90, ResultBody.None);
        Assert.Null(await store.FindIncompleteAsync(7, 3));
        Assert.Equal(1, await store.MaxCompletedInningAsync(7, 3));

        var letter = Assert.Single(await outbox.TakeAsync(Round));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        Assert.True(letter.Head.IsCompleted);
        Assert.Equal(100, letter.Head.Score);
        Assert.Equal(1, body.GetProperty("logs").GetArrayLength());
        Assert.Equal("cat", body.GetProperty("logs")[0].GetProperty("question").GetString());

        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(Round));
    }

    [Fact]
    public async Task New_students_unit_opens_on_the_served_content_scores_its_checked_answers_and_moves_their_place_on()
    {
        var db = await DbAsync();
        var content = ServedContent.Service(_dir);
        // A new student's plan holds a single unit. The third dependency is passed as null, so
        // these calls must not need it.
        var unit = Assert.Single((await new PhonicsScheduleService(content, db, null!).GetTodayPlanAsync(7))!.Units);
        var steps = await content.GetPhonicsStepsByUnitAsync(unit.UnitId);
        var store = new PhonicsResultStore(db) { Steps = steps };
        var id = await store.StartRowAsync(7, (int)unit.UnitId, 1);

        foreach (var step in steps)
        {
            var rows = await content.GetPhonicsDataByStepAsync(step.StepId);
            // Each study type code must have a display name that differs from the raw code.
            Assert.NotEqual(step.StudyType, PhonicsSessionStartViewModel.GetStudyTypeDisplayName(step.StudyType));
            // A step can open only if it has data rows or a Val to work from.
            Assert.True(rows.Count > 0 || step.Val is not null, step.StudyType);
            foreach (var row in rows.Where(r => r.WordChoice is not null))
            {
                // Exactly one listed choice must count as correct against WordRed, and that choice
                // is logged as a correct answer.
                var pick = row.WordChoice!.Split(',', StringSplitOptions.TrimEntries).Single(c => PhonicsCheckViewModel.IsCorrect(c, row.WordRed!));
                await db.InsertPhonicsLogAsync(id, 7, step.StepId, step.StudyType, row.Word, pick, true);
            }
            await store.MarkStepAsync(id, step.StepNo);
        }
        await store.CompleteAsync(id, 60, ResultBody.None);

        Assert.Equal((1, 5), (unit.UnitNo, steps.Count));
        Assert.Equal(100, Assert.Single(await db.GetPhonicsStepScoresAsync(id)).Value);
        // Completing unit 1 moves the student's location on to unit 2.
        Assert.Equal(2, (await db.GetPhonicsLocAsync(7))!.Value.unitId);
    }

    [Fact]
    public async Task Final_test_due_at_the_course_end_opens_on_the_served_content_and_then_waits_for_the_teacher()
    {
        var db = await DbAsync();
        // Places student 7 so that, by the next assert, the final test falls due.
        await db.UpdatePhonicsLocAsync(7, 1, 0, false, 0);
        var content = ServedContent.Service(_dir);
        var schedule = new PhonicsScheduleService(content, db, null!);
        var plan = (await schedule.GetTodayPlanAsync(7))!;
        Assert.True(plan.IsFinalTestDue);
        var questions = await content.GetPhonicsFinalTestAsync(plan.FinalTestCourseId);

        var id = await db.StartPhonicsFinalTestAsync(7, plan.FinalTestCourseId);
        foreach (var q in questions)
        {
            // A question with a blank Answer expects its Question text, and for masked questions
            // that text must be among the choices.
            var expected = string.IsNullOrWhiteSpace(q.Answer) ? q.Question : q.Answer;
            if (q.WordMask is not null) Assert.Contains(expected, q.Choices!.Split(',', StringSplitOptions.TrimEntries));
            // Speak questions log an empty answer, a wav file name and no correctness, while the
            // others log the expected answer as correct.
            await db.InsertPhonicsFinalTestLogAsync(id, 7, q.FinalTestId, q.QuestionNo, q.QuestionType, q.Question,
                q.IsSpeak ? "" : expected, q.IsSpeak ? $"q{q.QuestionNo}.wav" : null, q.IsSpeak ? null : true);
        }
        await db.CompletePhonicsFinalTestAsync(id);

        Assert.Equal((2, 2), (questions.Count(q => q.IsSpeak), questions.Count(q => !q.IsSpeak)));
        // After completion the plan reports the final test as pending, not due.
        Assert.True((await schedule.GetTodayPlanAsync(7))!.IsFinalTestPending);
    }

    [Fact]
    public async Task Unit_in_progress_is_sent_once_per_step_reached()
    {
        var db = await DbAsync();
        var outbox = new PhonicsResultOutbox(db);
        var id = await db.StartPhonicsResultAsync(7, 3, 1);

        // A unit that has only been started is already sent once as an incomplete letter.
        var first = Assert.Single(await outbox.TakeAsync(Round));
        Assert.False(first.Head.IsCompleted);
        await outbox.AcceptedAsync(first, default);
        Assert.Empty(await outbox.TakeAsync(Round));

        await db.MarkPhonicsStepPassedAsync(id, 2);
        // Reaching step 2 makes the same row due again, and the letter's tag carries the new last
        // step.
        Assert.Equal(2, ((PhonicsResultPending)Assert.Single(await outbox.TakeAsync(Round)).Tag!).LastStepNo);
    }

    [Fact]
    public async Task Final_test_letter_carries_speak_recordings_and_skips_a_speak_answer_with_no_file()
    {
        var db = await DbAsync();
        var recordings = new PhonicsFinalTestRecordingStore(new FileRecordingStore(Path.Combine(_dir, "rec")));
        var outbox = new PhonicsFinalOutbox(db, recordings);

        var id = await db.StartPhonicsFinalTestAsync(7, 2);
        // Only question 1 gets a recording file, and question 2 is a speak answer with no file.
        var saved = recordings.SaveQuestion(7, 2, 1, [1, 2, 3, 4]);
        await db.InsertPhonicsFinalTestLogAsync(id, 7, 501, 1, "speak", "cat", "", Path.GetFileName(saved.FilePath), null);
        await db.InsertPhonicsFinalTestLogAsync(id, 7, 502, 2, "speak", "dog", "", null, null);
        await db.InsertPhonicsFinalTestLogAsync(id, 7, 503, 3, "cloze", "pig", "pig", null, true);
        await db.InsertPhonicsFinalTestLogAsync(id, 7, 504, 4, "cloze", "hen", "han", null, false);
        // A final test is not sent before it is completed.
        Assert.Empty(await outbox.TakeAsync(Round));

        await db.CompletePhonicsFinalTestAsync(id);
        var letter = Assert.Single(await outbox.TakeAsync(Round));
        // Only the two cloze answers are graded, and one of them is right, so the score is 50 over
        // a count of 2.
        Assert.Equal(50, letter.Head.Score);
        Assert.Equal(2, letter.Head.SentenceCount);
        // The speak answer without a file has no attachment, which leaves one attachment, for
        // question 1.
        var att = Assert.Single(letter.Attachments);
        Assert.Equal("1", att.Fields["questionNo"]);
        Assert.Equal((id, true, (int?)50), await db.GetPhonicsFinalTestStateAsync(7, 2));

        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(Round));
        // After acceptance the recording file is still listed as a leftover attachment.
        Assert.Single(await outbox.LeftoverAttachmentsAsync());
    }

    [Fact]
    public async Task Completing_the_current_unit_moves_the_location_and_counts_toward_todays_pace()
    {
        var db = await DbAsync();
        // Puts student 7 at unit 3, the unit that is then completed.
        await db.UpdatePhonicsLocAsync(7, 1, 3, false, 0);
        var id = await db.StartPhonicsResultAsync(7, 3, 1);
        await db.CompletePhonicsResultAsync(id, 60);

        var loc = (await db.GetPhonicsLocAsync(7))!.Value;
        var today = AppClock.Today;
        Assert.Equal(4, loc.unitId);
        // One unit was advanced today, so with a pace of 2 one is done, pace 1 counts as finished
        // and pace 2 does not.
        Assert.Equal(1, TodayQuota.DoneToday(loc.lastStudied, loc.lastAdvance, 2, today));
        Assert.True(TodayQuota.IsFinished("PHONICS", 1, loc.lastStudied, loc.lastAdvance, today));
        Assert.False(TodayQuota.IsFinished("PHONICS", 2, loc.lastStudied, loc.lastAdvance, today));
        // One unit of the pace of 2 is left, so today's range from unit 4 covers only unit 4.
        Assert.Equal((4, 4), TodayQuota.RangeOf("PHONICS", 4, 2, loc.lastStudied, loc.lastAdvance, today, false));
        Assert.Contains(3L, await db.GetPhonicsUnitIdsCompletedTodayAsync(7));
    }

    [Theory]
    [InlineData("2024-03-04", 2, false, 5, 6)]
    [InlineData("2024-03-05", 2, false, 5, 5)]
    [InlineData("2024-03-04", 2, true, 5, 7)]
    [InlineData(null, 1, false, 5, 5)]
    public void Todays_range_is_what_is_left_of_the_pace_plus_a_carried_unit(string? lastStudied, int pace, bool carry, int start, int end)
    {
        // From unit 5 with one unit already advanced: last studied the day before leaves the full
        // pace of 2 (5 to 6), last studied today leaves one (5 to 5), a carried unit adds one more
        // (5 to 7), and never studied with pace 1 gives 5 to 5.
        Assert.Equal((start, end), TodayQuota.RangeOf("PHONICS", 5, pace, lastStudied, 1, "2024-03-05", carry));
        // For these inputs, a stamp from the day before counts as carry-over and a stamp from the
        // same day does not.
        Assert.Equal(carry, TodayQuota.IsCarryOver(carry ? "2024-03-04 18:00:00" : "2024-03-05 09:00:00", "2024-03-05"));
    }

    [Fact]
    public void Onset_map_takes_letter_bursts_then_stretch_and_word_clusters()
    {
        // Six bursts, each 0.2 s long, start at the listed seconds.
        var bursts = new[] { 0.1, 0.5, 0.9, 1.6, 1.9, 3.0 }
            .Select(s => new PhonicsSoundOnsetDetector.SoundBurst(s, s + 0.2)).ToList();
        var result = new PhonicsSoundOnsetDetector.OnsetResult(bursts, 3.5);

        // For three letters, the first three bursts are the letter onsets. The bursts at 1.6 and
        // 1.9 form the stretch from 1.6 to 1.9 + 0.2 = 2.1, and the burst at 3.0 starts the word.
        var map = PhonicsSoundOnsetDetector.MapSpelling(result, 3)!;
        Assert.Equal(new[] { 0.1, 0.5, 0.9 }, map.LetterOnsetsSec);
        Assert.Equal((1.6, 2.1, 3.0), (map.StretchStartSec, map.StretchEndSec, map.WordStartSec));
        // The same six bursts cannot be mapped for five letters.
        Assert.Null(PhonicsSoundOnsetDetector.MapSpelling(result, 5));
        // Spreads four onsets evenly over 2.0 s, 0.5 s apart.
        Assert.Equal(new[] { 0.0, 0.5, 1.0, 1.5 }, PhonicsSoundOnsetDetector.EvenOnsets(2.0, 4));
        Assert.Equal("b-a-ll", PhonicsSoundOnsetDetector.SpellingFileName("ball"));
        // A four-sample input yields no onsets.
        Assert.Null(PhonicsSoundOnsetDetector.Detect([0, 1, 2, 3]));
    }
}
