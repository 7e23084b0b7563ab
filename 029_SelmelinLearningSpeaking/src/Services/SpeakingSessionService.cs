/*
 * Builds a day's speaking session from the student's location, the due review statuses and the
 * unit's sentences, then records exam results. ApplyExamStatusAsync moves mastery by a self-grade
 * delta, clamped to 0–100, and raises the review count; that count sets the next review unit and
 * marks graduation at GraduateCount. SaveReviewStageAsync and SaveExamStageAsync take the returned
 * outcomes, total and score them, write logs and mark the step passed. BuildExamLogsAsync waits a
 * bounded time for machine grading before writing exam log rows. The static helpers hold the pure
 * arithmetic, so they can be checked without either database.
 */
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Speaking.ViewModels.Phases;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>
/// 말하기 학습 세션 구성과 단계별 결과 저장.
/// 성취도/복습 일정/정오답/졸업 계산 담당.
/// </summary>
public class SpeakingSessionService
{
    /// <summary>
    /// Per-student state (location, statuses, results, logs) is read and written here, while
    /// _contentDb only supplies levels, units and sentences.
    /// </summary>
    private readonly DataDatabaseService _dataDb;
    private readonly ContentDatabaseService _contentDb;

    /// <summary>복습으로 오늘 세션에 포함될 수 있는 최대 문장 수 (용량)</summary>
    public const int ReviewCapacity = 20;

    /// <summary>졸업 횟수 — 횟수가 쌓인 문장을 제외 (확정)</summary>
    public const int GraduateCount = 7;

    /// <summary>
    /// 자기평가 기반 성취도 변화량.
    /// 1 = +10, 2 = +20, 그 외 = -10.
    /// </summary>
    public static int MasteryDelta(int selfGrade) => selfGrade switch
    {
        1 => 10,
        2 => 20,
        _ => -10
    };

    public SpeakingSessionService(DataDatabaseService dataDb, ContentDatabaseService contentDb)
    {
        _dataDb = dataDb;
        _contentDb = contentDb;
    }

    /// <summary>
    /// 오늘 세션(신규+복습) 구성.
    /// </summary>
    public async Task<SpeakingSession> LoadSessionAsync(int studentId, int unitNo, int? level = null)
    {
        // With no location row, an empty session is returned with a null UserLoc and zero unit and
        // mastery counts, so callers must check UserLoc before using level data.
        var userLoc = await _dataDb.GetSpeakingUserLocAsync(studentId);
        if (userLoc == null)
        {
            return new SpeakingSession
            {
                UserLoc = null,
                SessionUnitNo = unitNo,
                NewSentences = new List<SpeakingSentence>(),
                ReviewSentences = new List<SpeakingSentence>()
            };
        }

        // An explicit level wins over the stored current level, and LevelOverride below keeps the
        // raw argument, which may be null.
        var sessionLevel = level ?? userLoc.CurrentLevel;
        var totalUnits = await _contentDb.GetSpeakingTotalUnitsByLevelAsync(sessionLevel);
        // A non-positive unit count falls back to 30, so with no level data day 31 onward is
        // treated as review-only.
        if (totalUnits <= 0) totalUnits = 30;

        // For example, totalUnits 30 and unitNo 31 gives true: no new sentences are loaded, and
        // the due-status query is told it is a review-only day.
        var isReviewOnlyDay = IsReviewOnlyDay(unitNo, totalUnits);

        // 1) 신규: 해당 Unit 의 문장 전체, 복습만 하는 날은 생략
        var newSentences = new List<SpeakingSentence>();
        if (!isReviewOnlyDay)
        {
            var unit = await _contentDb.GetSpeakingUnitByCourseNoAsync(sessionLevel, unitNo);
            // A missing unit leaves the new list empty instead of failing the session.
            if (unit != null)
            {
                var inUnit = await _contentDb.GetSpeakingSentencesByUnitAsync(unit.UnitId);
                newSentences = inUnit;
            }
        }

        // 2) 복습: 오늘 기한이 된 status, 최대 ReviewCapacity개, 신규와 겹치는 문장 제외
        var statuses = await _dataDb.GetSpeakingDueStatusesAsync(studentId, unitNo, ReviewCapacity, isReviewOnlyDay);
        var newIds = newSentences.Select(s => s.SentenceId).ToHashSet();
        var reviewIds = statuses.Select(s => s.SentenceId).Where(id => !newIds.Contains(id)).ToList();
        var reviewSentences = new List<SpeakingSentence>();
        if (reviewIds.Count > 0)
        {
            var reviewSents = await _contentDb.GetSpeakingSentencesByIdsAsync(reviewIds);
            var byId = reviewSents.ToDictionary(s => s.SentenceId);
            // Review order follows the due statuses, and ids without a content row are dropped;
            // ToDictionary throws if the content query returns the same id twice.
            reviewSentences = reviewIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
        }

        var (emerald, green) = await _dataDb.GetSpeakingMasteryStatsAsync(studentId);

        return new SpeakingSession
        {
            UserLoc = userLoc,
            LevelOverride = level,
            SessionUnitNo = unitNo,
            NewSentences = newSentences,
            ReviewSentences = reviewSentences,
            TotalUnitsInLevel = totalUnits,
            MasteryEmeraldCount = emerald,
            MasteryGreenCount = green,
        };
    }

    /// <summary>
    /// 시험 결과를 status에 반영 (단계 공통, persist=false면 DB 쓰기 생략 — 미리보기용).
    /// 성취도(자기평가 기반, 0~100 클램프)를 갱신하고,
    /// 회차(count)를 늘려 next_review_unit_no을 [오늘 + ReviewOffset]로 재계산한다.
    /// </summary>
    public async Task<List<SpeakingSentenceOutcome>> ApplyExamStatusAsync(
        int studentId, int unitNo, IReadOnlyList<SpeakingExamResult> examResults, bool persist = true)
    {
        var outcomes = new List<SpeakingSentenceOutcome>();
        // An empty input returns an empty list without touching either database.
        if (examResults.Count == 0) return outcomes;

        var sentenceIds = examResults.Select(r => r.Sentence.SentenceId).ToList();
        var statusMap = await _dataDb.GetSpeakingStatusBatchAsync(studentId, sentenceIds);

        foreach (var r in examResults)
        {
            var sid = r.Sentence.SentenceId;
            // A sentence with no status row counts as mastery 0 and count 0.
            statusMap.TryGetValue(sid, out var existing);

            var beforeMastery = existing?.MasteryPercent ?? 0;
            // With persist=false, mastery is computed the same way, so a preview shows the same
            // grades and upgrades; only the database writes are skipped.
            var afterMastery = NextMastery(beforeMastery, r.SelfGrade);
            // Worked example: mastery 35 (grade 1) with self-grade 2 adds 20 to reach 55 (grade
            // 2), so GradeUpgraded is true; mastery 5 with self-grade 0 subtracts 10 and clamps to
            // 0.
            var beforeGrade = GetGradeIndex(beforeMastery);
            var afterGrade = GetGradeIndex(afterMastery);

            if (persist)
            {
                // Existing count 2 becomes 3, ReviewOffset gives 2, and unit 10 schedules the next
                // review at unit 12; existing count 6 becomes 7, gives offset 60 and sets
                // graduated.
                var afterCount = (existing?.Count ?? 0) + 1;
                var nextReviewUnit = unitNo + ReviewOffset(afterCount);
                var graduated = IsGraduated(afterCount);

                // A new row is inserted first, then updated in the same way as existing rows, so
                // count, mastery and the graduation flag are written for both.
                if (existing == null)
                {
                    await _dataDb.InsertSpeakingStatusAsync(studentId, sid, unitNo, nextReviewUnit);
                }
                await _dataDb.UpdateSpeakingStatusAsync(studentId, sid, afterCount, afterMastery,
                    unitNo, nextReviewUnit, graduated);
            }

            // BeforeMastery, AfterMastery and the grade indexes are filled even when persist is
            // false, so the save methods can total upgrades from preview outcomes too.
            outcomes.Add(new SpeakingSentenceOutcome
            {
                Sentence = r.Sentence,
                IsCorrect = r.IsCorrect,
                SelfGrade = r.SelfGrade,
                MatchRate = r.MatchRatePercent,
                RecognizedText = r.RecognizedText,
                Verdict = r.Verdict,
                BeforeMastery = beforeMastery,
                AfterMastery = afterMastery,
                GradeUpgraded = afterGrade > beforeGrade,
                FromGrade = beforeGrade,
                ToGrade = afterGrade
            });
        }

        return outcomes;
    }

    /// <summary>
    /// 복습 단계 결과 저장 — 복습 문장들.
    /// </summary>
    public async Task SaveReviewStageAsync(
        int studentId, long resultId, IReadOnlyList<SpeakingSentenceOutcome> reviewOutcomes)
    {
        // In this stage the total and the review count are the same number, and no new sentences
        // are counted.
        var total = reviewOutcomes.Count;
        var correct = reviewOutcomes.Count(o => o.IsCorrect);
        var score = CalcScore(correct, total);
        var upgrades = reviewOutcomes.Count(o => o.GradeUpgraded);

        await _dataDb.UpdateSpeakingResultTotalsAsync(resultId,
            totalNewSentences: 0, totalReviewSentences: reviewOutcomes.Count,
            totalCount: total, correctCount: correct, score: score,
            masteryChangedCount: upgrades);

        if (reviewOutcomes.Count > 0)
        {
            // Each review sentence gets a plain step2 entry plus a step3 exam entry from
            // BuildExamLogsAsync, so every sentence writes two rows.
            var logs = reviewOutcomes.Select(o => new SpeakingLogEntry
            {
                SentenceId = o.Sentence.SentenceId,
                Step = "step2"
            }).ToList();
            logs.AddRange(await BuildExamLogsAsync(reviewOutcomes));
            await _dataDb.InsertSpeakingLogsAsync(resultId, studentId, logs);
        }

        // Step 1 is marked only after the totals and logs are written.
        await _dataDb.MarkSpeakingStepPassedAsync(resultId, stepPassed: 1);
    }

    /// <summary>
    /// 단계3(최종 시험) 결과 + 전 단계 합산 저장.
    /// </summary>
    public async Task<SpeakingResultSummary> SaveExamStageAsync(
        int studentId, long resultId, SpeakingSession session,
        IReadOnlyList<SpeakingSentenceOutcome> reviewOutcomes,
        IReadOnlyList<SpeakingSentenceOutcome> newOutcomes)
    {
        var unitNo = session.SessionUnitNo;
        // Score and upgrades cover review and new outcomes together, with review outcomes first.
        var all = reviewOutcomes.Concat(newOutcomes).ToList();
        var total = all.Count;
        var correct = all.Count(o => o.IsCorrect);
        var score = CalcScore(correct, total);
        var upgrades = all.Where(o => o.GradeUpgraded).Select(o => (o.FromGrade, o.ToGrade)).ToList();

        // totalNewSentences is five times the session's new sentence count, not the number of
        // outcomes; for example, 8 new sentences store 40.
        await _dataDb.UpdateSpeakingResultTotalsAsync(resultId,
            totalNewSentences: session.NewSentences.Count * 5,
            totalReviewSentences: reviewOutcomes.Count,
            totalCount: total, correctCount: correct, score: score,
            masteryChangedCount: upgrades.Count);

        // Only new outcomes are logged here, because review outcomes were logged by
        // SaveReviewStageAsync.
        if (newOutcomes.Count > 0)
        {
            var logs = newOutcomes.Select(o => new SpeakingLogEntry
            {
                SentenceId = o.Sentence.SentenceId,
                Step = "step1"
            }).ToList();
            logs.AddRange(await BuildExamLogsAsync(newOutcomes));
            await _dataDb.InsertSpeakingLogsAsync(resultId, studentId, logs);
        }

        // Step 3 is marked after the totals and logs are written, as in the review stage.
        await _dataDb.MarkSpeakingStepPassedAsync(resultId, stepPassed: 3);

        return new SpeakingResultSummary
        {
            ResultId = resultId,
            DayNo = unitNo,
            Score = score,
            CorrectCount = correct,
            TotalCount = total,
            GradeUpgrades = upgrades
        };
    }

    /// <summary>
    /// Fix 단계에서 다룬 문장들을 문장 ID 로 로그에 남긴다.
    /// </summary>
    public async Task LogFixAsync(long resultId, int studentId, IReadOnlyList<SpeakingSentence> fixedSentences)
    {
        // An empty list writes nothing.
        if (fixedSentences.Count == 0) return;

        var logs = fixedSentences.Select(s => new SpeakingLogEntry
        {
            SentenceId = s.SentenceId,
            Step = "fix"
        }).ToList();
        await _dataDb.InsertSpeakingLogsAsync(resultId, studentId, logs);
    }

    /// <summary>
    /// 시험 응시 로그 공통 경로.
    /// 머신 채점 결과를 최대 5초까지 기다린 뒤, 성공적으로 완료된 결과만 머신 컬럼에 채운다.
    /// </summary>
    private static async Task<List<SpeakingLogEntry>> BuildExamLogsAsync(
        IReadOnlyList<SpeakingSentenceOutcome> outcomes)
    {
        // Only outcomes that have a verdict add a machine grading task to wait on.
        var machines = outcomes
            .Where(o => o.Verdict != null)
            .Select(o => o.Verdict!.Machine)
            .ToList();
        if (machines.Count > 0)
        {
            var allReady = Task.WhenAll(machines);
            // WhenAny with a delay caps the wait at five seconds and does not rethrow a faulted
            // grading task, so logging goes on either way.
            await Task.WhenAny(allReady, Task.Delay(TimeSpan.FromSeconds(5)));
        }

        var logs = new List<SpeakingLogEntry>();
        foreach (var o in outcomes)
        {
            var v = o.Verdict;
            ShadowVerdict? m = null;
            // Machine tasks that are faulted, cancelled or still running after the wait leave
            // every machine column null.
            if (v != null && v.Machine.IsCompletedSuccessfully)
            {
                m = v.Machine.Result;
            }
            // MachineVerdict is null without a machine result and passes NO_ATTEMPT through;
            // otherwise it is PASS or FAIL from the verdict's own IsCorrect, not from the
            // machine's verdict string.
            logs.Add(new SpeakingLogEntry
            {
                SentenceId = o.Sentence.SentenceId,
                Step = "step3",
                RecognizedText = o.RecognizedText,
                MatchRate = o.MatchRate,
                IsCorrect = o.IsCorrect,
                SelfGrade = o.SelfGrade,
                MasteryBefore = o.BeforeMastery,
                MasteryAfter = o.AfterMastery,
                GradingSource = v?.Source,
                MachineScore = m?.Score,
                MachineVerdict = m == null ? null
                               : m.Verdict == "NO_ATTEMPT" ? "NO_ATTEMPT"
                               : (v?.IsCorrect == true ? "PASS" : "FAIL"),
                RecognizerVersion = m?.RecognizerVersion,
                MachinePhoneme = m?.Phoneme
            });
        }
        return logs;
    }

    // ---- 순수 계산 헬퍼 (테스트 용이하도록 static/분리) ----

    /// <summary>점수 = round(정답수×100/총문장수)</summary>
    public static int CalcScore(int correct, int total)
    {
        // A zero or negative total returns 0. Otherwise 2 of 3 gives 66.67, which rounds to 67,
        // and 1 of 8 gives 12.5, which rounds away from zero to 13.
        if (total <= 0) return 0;
        return (int)Math.Round(correct * 100.0 / total, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// NextMastery = Clamp(before + delta) → 합을 0~100 범위 내로 유지.
    /// </summary>
    public static int NextMastery(int before, int selfGrade) => ClampMastery(before + MasteryDelta(selfGrade));

    /// <summary>졸업 대상 여부 — GraduateCount 도달 여부</summary>
    public static bool IsGraduated(int count) => count >= GraduateCount;

    /// <summary>
    /// 복습만 하는 날 판정 — Unit 초과 구간.
    /// totalUnits=30 이면 Day 31 에 복습만 진행.
    /// </summary>
    public static bool IsReviewOnlyDay(int unitNo, int totalUnits) => unitNo > totalUnits;

    /// <summary>
    /// Mastery is kept within 0–100, so repeated wrong answers stop at 0 and repeated good ones
    /// stop at 100.
    /// </summary>
    private static int ClampMastery(int v) => v < 0 ? 0 : (v > 100 ? 100 : v);

    /// <summary>
    /// 성취도에 따른 등급 인덱스: 0(0~19%), 1(20~39%), 2(40~59%), 3(60~79%), 4(80~100%).
    /// </summary>
    public static int GradeIndexOf(int masteryPercent) => GetGradeIndex(masteryPercent);

    private static int GetGradeIndex(int masteryPercent)
    {
        // Boundaries are inclusive lower bounds: 19 gives 0, 20 gives 1 and 80 gives 4, and
        // anything above 100 would still give 4.
        return masteryPercent >= 80 ? 4 : masteryPercent >= 60 ? 3 : masteryPercent >= 40 ? 2 : masteryPercent >= 20 ? 1 : 0;
    }

    /// <summary>
    /// 회차별 다음 복습까지의 Unit 간격 → next_review_unit_no = today + ReviewOffset.
    /// 1회 = 1, 2회 = 1, 3회 = 2, 4회 = 3, 5회 = 5, 6회 = 8, 그 외 = 60.
    /// </summary>
    public static int ReviewOffset(int newCount) => newCount switch
    {
        1 => 1,
        2 => 1,
        3 => 2,
        4 => 3,
        5 => 5,
        6 => 8,
        _ => 60
    };
}
