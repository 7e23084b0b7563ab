/*
 * Builds a speaking session from stored progress and, when the student finishes, records the
 * outcome. LoadSessionAsync reads the progress row from the data database, then the unit's
 * sentences, mastery counts and level unit total. If no progress row exists, it returns a session
 * with null progress and default values. CompleteSessionAsync needs a session with progress: it
 * scores the exam results and computes each sentence's new mastery and review schedule into
 * SentenceMutation records. It then writes the unit result row first, because its id keys the log
 * batch, followed by per-sentence status rows, the logs and a reset of the current step. The
 * service holds only its two database services, so calls share no state.
 */
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Academy.ViewModels.Academy.Speaking.Phases;

namespace Selmelin.WPF.Academy.Services.Learning.Sessions;

/// <summary>
/// 스피킹 학습 세션 서비스
/// </summary>
public class SpeakingSessionService
{
    private readonly DataDatabaseService    _dataDb;
    private readonly ContentDatabaseService _contentDb;

    public SpeakingSessionService(
        DataDatabaseService    dataDb,
        ContentDatabaseService contentDb)
    {
        _dataDb    = dataDb;
        _contentDb = contentDb;
    }

    // ════════════════════════════════════════════════════
    // 세션 로드
    // ════════════════════════════════════════════════════

    /// <summary>
    /// 스피킹 세션 로드.
    /// 1) user_loc 에서 진행 위치 조회 → 없으면 비정상 상태 (최소 기본값 반환)
    /// 2) UserLoc 있으면 현재 유닛 문장 로드 (테스트 모드는 빈 목록)
    /// </summary>
    public async Task<SpeakingSession> LoadSessionAsync(int studentId)
    {
        // A missing row is not an error here; it yields a session whose UserLoc is null, which
        // CompleteSessionAsync later rejects.
        var userLoc = await _dataDb.GetSpeakingUserLocAsync(studentId);

        // user_loc 없음 = 비정상 상태 (정상이면 항상 있어야 함)
        if (userLoc == null)
        {
            // Fallback values: no sentences, a fixed 80 units for the level and zero mastery
            // counts.
            return new SpeakingSession
            {
                UserLoc              = null,
                NewSentences         = new List<SpeakingSentence>(),
                ReviewSentences      = new List<SpeakingSentence>(),
                TotalUnitsInLevel    = 80,
                MasteryEmeraldCount  = 0,
                MasteryGreenCount    = 0,
            };
        }

        // 현재 유닛 학습 문장
        var newSentences = userLoc.IsTestMode
            ? new List<SpeakingSentence>()
            : await _contentDb.GetSpeakingSentencesByUnitAsync(userLoc.CurrentUnitId);

        var (emerald, green) = await _dataDb.GetSpeakingMasteryStatsAsync(studentId);

        // The unit total is looked up by the student's current level, not by the current unit.
        var totalUnits = await _contentDb.GetSpeakingTotalUnitsByLevelAsync(userLoc.CurrentLevel);

        // ReviewSentences is empty here as on the fallback path, and test mode also leaves
        // NewSentences empty.
        return new SpeakingSession
        {
            UserLoc             = userLoc,
            NewSentences        = newSentences,
            ReviewSentences     = new List<SpeakingSentence>(),
            TotalUnitsInLevel   = totalUnits,
            MasteryEmeraldCount = emerald,
            MasteryGreenCount   = green,
        };
    }

    // ════════════════════════════════════════════════════
    // 세션 완료
    // 결과 저장 + speaking_status 갱신 + speaking_log 배치 저장
    // ════════════════════════════════════════════════════

    /// <summary>
    /// 학습 완료 시 결과·숙련도·로그를 저장하고 결과 요약을 반환.
    /// </summary>
    public async Task<SpeakingResultSummary> CompleteSessionAsync(
        int studentId,
        SpeakingSession session,
        IReadOnlyList<SpeakingExamResult> examResults)
    {
        // Rejects sessions from the fallback path of LoadSessionAsync, which have no progress row
        // to attach results to.
        if (session.UserLoc == null)
            throw new InvalidOperationException(
                "UserLoc is null — 세션 미초기화 상태에서 완료 호출");

        var userLoc       = session.UserLoc;
        // The current unit id serves as the unit number for review scheduling, the result row and
        // the summary's DayNo.
        var currentUnitNo = userLoc.CurrentUnitId;
        // Step counts below come from this loaded sentence list, while score and mastery come from
        // examResults; the two lists need not be the same length.
        var examedSentences = session.NewSentences.ToList();
        var total   = examResults.Count;
        var correct = examResults.Count(r => r.IsCorrect);
        // Rounded with Math.Round's default to-even rule: 7 of 9 gives 77.78, stored as 78; 1 of 8
        // gives 12.5, stored as 12. No results gives 0.
        var score   = total > 0 ? (int)Math.Round(correct * 100.0 / total) : 0;

        // 시험 대상 문장들의 기존 숙련도 배치 조회 (O(1) 쿼리)
        var sIds = examResults.Select(r => r.Sentence.SentenceId).Distinct().ToList();
        // Statuses are looked up by the sentence IDs of examResults, which the loop below walks.
        // A result whose sentence has no status yet is treated as new.
        var statuses = await _dataDb.GetSpeakingStatusBatchAsync(studentId, sIds);

        var perSentence  = new List<SentenceMutation>();
        var upgrades     = new List<(int from, int to)>();
        int masteryUpCount = 0;

        foreach (var r in examResults)
        {
            var sid = r.Sentence.SentenceId;
            // With no stored status, status stays null and the sentence starts from mastery 0 and
            // count 0. Duplicate results for one sentence each start from this same stored status.
            statuses.TryGetValue(sid, out var status);

            var before   = status?.MasteryPercent ?? 0;
            // A correct answer adds 20 and a wrong one subtracts 10, clamped to 0..100: 70 correct
            // becomes 90, and 5 wrong becomes 0.
            var newMast  = ClampMastery(before + (r.IsCorrect ? 20 : -10));
            var oldGrade = GetGradeIndex(before);
            var newGrade = GetGradeIndex(newMast);

            // Grades step every 20 points, so 70 to 90 moves grade 3 to grade 4 and is recorded; a
            // drop in grade is not recorded.
            if (newGrade > oldGrade)
            {
                upgrades.Add((oldGrade, newGrade));
                masteryUpCount++;
            }

            var newCount        = (status?.Count ?? 0) + 1;
            // The offset grows with the attempt count: count 3 at unit 15 schedules unit 17, and a
            // count of 7 or more uses 60.
            var nextReviewUnit  = currentUnitNo + GetReviewOffset(newCount);
            // The seventh attempt graduates the sentence regardless of its mastery.
            var isGraduated     = newCount >= 7;

            perSentence.Add(new SentenceMutation
            {
                SentenceId       = sid,
                IsExisting       = status != null,
                BeforeMastery    = before,
                AfterMastery     = newMast,
                AfterCount       = newCount,
                LastReviewedUnit = currentUnitNo,
                NextReviewUnit   = nextReviewUnit,
                Graduated        = isGraduated,
                IsCorrect        = r.IsCorrect,
                MatchRate        = r.MatchRatePercent,
                RecognizedText   = r.RecognizedText,
            });
        }

        // Five per sentence, with step 1 counted as 0 in test mode. A session loaded in test mode
        // also has no NewSentences, so both counts are 0 then. With 8 sentences outside test mode,
        // each count is 40.
        int step1Count = userLoc.IsTestMode ? 0 : examedSentences.Count * 5;
        int step2Count = examedSentences.Count * 5;

        // ★ 1 유닛 = 1 row. UPSERT 후 최고 점수만 보존
        //   - 신규: INSERT 후 새 row_id
        //   - 재학습 + 같거나 낮은 점수: 기존 row_id 유지, 완료 시각만 갱신
        //   - 재학습 + 더 높은 점수: 기존 row_id 의 컬럼 UPDATE 후 재사용
        var existingScore = await _dataDb.GetSpeakingResultScoreAsync(studentId, currentUnitNo);
        long resultId;
        // Keeps one result row per student and unit; the stored score changes only when the new
        // score is strictly higher.
        if (existingScore == null)
        {
            resultId = await _dataDb.InsertSpeakingResultAndGetIdAsync(
                studentId, currentUnitNo, userLoc.CurrentLevel,
                userLoc.IsTestMode,
                step1Count, step2Count, total, correct, score, masteryUpCount);
        }
        else if (score > existingScore.Value)
        {
            // The id is fetched separately because the score query returns only the score.
            var existingId = await _dataDb.GetSpeakingResultIdAsync(studentId, currentUnitNo);
            // existingScore 가 non-null 이라는 건 row 가 존재한다는 의미이므로 null 은 비정상
            if (existingId == null)
                throw new InvalidOperationException(
                    $"[Speaking] score 는 있는데 result_id 가 없음 — student={studentId}, unit={currentUnitNo}");
            resultId = existingId.Value;
            // Overwrites the counts, score and mastery-up total of the existing row, keeping its
            // id for the logs.
            await _dataDb.UpdateSpeakingResultScoreAsync(
                resultId, step1Count, step2Count, total, correct, score, masteryUpCount);
        }
        else
        {
            // 같거나 더 낮은 점수 — 점수는 그대로 두고 시도 시각만 최신화
            await _dataDb.TouchSpeakingResultCompletedAtAsync(studentId, currentUnitNo);
            // After the completion time is touched, the existing id is still needed so this
            // attempt's logs attach to the same row.
            var existingId = await _dataDb.GetSpeakingResultIdAsync(studentId, currentUnitNo);
            if (existingId == null)
                throw new InvalidOperationException(
                    $"[Speaking] score 는 있는데 result_id 가 없음 — student={studentId}, unit={currentUnitNo}");
            resultId = existingId.Value;
        }

        // 2) 문장별 speaking_status 저장
        foreach (var m in perSentence)
        {
            // IsExisting reflects the status lookup made before any writes in this method.
            if (m.IsExisting)
            {
                await _dataDb.UpdateSpeakingStatusAsync(
                    studentId, m.SentenceId,
                    m.AfterCount, m.AfterMastery,
                    m.LastReviewedUnit, m.NextReviewUnit, m.Graduated);
            }
            else
            {
                // The insert takes only the unit and the next review unit, so the update that
                // follows also writes count, mastery and graduation for the new row.
                await _dataDb.InsertSpeakingStatusAsync(
                    studentId, m.SentenceId, currentUnitNo, m.NextReviewUnit);
                await _dataDb.UpdateSpeakingStatusAsync(
                    studentId, m.SentenceId,
                    m.AfterCount, m.AfterMastery,
                    m.LastReviewedUnit, m.NextReviewUnit, m.Graduated);
            }
        }

        // 3) speaking_log 배치 저장
        var logs = new List<SpeakingLogEntry>();
        foreach (var m in perSentence)
        {
            // Log entries mirror the step counts: 3 sentences give 9 entries outside test mode and
            // 6 in test mode. Only step 3 carries the recognition outcome and the mastery change.
            if (!userLoc.IsTestMode)
                logs.Add(new SpeakingLogEntry { SentenceId = m.SentenceId, Step = "step1" });
            logs.Add(new SpeakingLogEntry { SentenceId = m.SentenceId, Step = "step2" });
            logs.Add(new SpeakingLogEntry
            {
                SentenceId     = m.SentenceId,
                Step           = "step3",
                RecognizedText = m.RecognizedText,
                MatchRate      = m.MatchRate,
                IsCorrect      = m.IsCorrect,
                MasteryBefore  = m.BeforeMastery,
                MasteryAfter   = m.AfterMastery,
            });
        }
        // On a retry, resultId is the existing row's id.
        await _dataDb.InsertSpeakingLogsAsync(resultId, studentId, logs);

        // Runs only after all writes above succeed; an exception earlier leaves the stored step
        // unchanged.
        await _dataDb.UpdateSpeakingCurrentStepAsync(studentId, 0);

        // GradeUpgrades holds one (from, to) pair per upgraded result, in examResults order.
        return new SpeakingResultSummary
        {
            DayNo        = currentUnitNo,
            Score        = score,
            CorrectCount = correct,
            TotalCount   = total,
            GradeUpgrades = upgrades,
        };
    }

    // ════════════════════════════════════════════════════
    // [로컬 헬퍼]
    // ════════════════════════════════════════════════════

    private static int ClampMastery(int v) => v < 0 ? 0 : (v > 100 ? 100 : v);

    // 등급 체계 — 4=80%~ / 3=60~79% / 2=40~59% / 1=20~39% / 0=~19%
    private static int GetGradeIndex(int masteryPercent)
        => masteryPercent >= 80 ? 4
         : masteryPercent >= 60 ? 3
         : masteryPercent >= 40 ? 2
         : masteryPercent >= 20 ? 1
         : 0;

    // 학습 횟수별 다음 복습 유닛까지의 간격
    private static int GetReviewOffset(int newCount) => newCount switch
    {
        1 => 1,
        2 => 1,
        3 => 2,
        4 => 3,
        5 => 5,
        6 => 8,
        _ => 60,   // 졸업
    };

    /// <summary>문장별 중간 계산값 — status 저장 + 로그에 사용</summary>
    private class SentenceMutation
    {
        public int    SentenceId       { get; set; }
        /// <summary>
        /// Decides between an update alone and an insert followed by an update in the save loop.
        /// </summary>
        public bool   IsExisting       { get; set; }
        /// <summary>
        /// Before and after mastery feed the step 3 log entry.
        /// </summary>
        public int    BeforeMastery    { get; set; }
        public int    AfterMastery     { get; set; }
        public int    AfterCount       { get; set; }
        public int    LastReviewedUnit { get; set; }
        public int    NextReviewUnit   { get; set; }
        public bool   Graduated        { get; set; }
        public bool   IsCorrect        { get; set; }
        public int    MatchRate        { get; set; }
        public string RecognizedText   { get; set; } = "";
    }
}
