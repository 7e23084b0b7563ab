/*
 * Builds one student's daily VocaPhonics study plan from content tables (courses, units, words)
 * and that student's stored progress. GetTodayPlanAsync loads all courses and units and applies
 * any pending level-jump stamp through ApplyCourseJumpIfStampedAsync. Only then does it read the
 * student's location (unit id, last study date, pace, last advance), so the location already
 * reflects a jump. A final-test unit yields a test-only plan. Otherwise it picks either a restudy
 * range behind the current unit or the normal range from TodayQuota, and fills each unit with its
 * words and a done-today flag.
 */
using Selmelin.WPF.Common.Models.Content.VocaPhonics;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.VocaPhonics.Services;

/// <summary>
/// 당일 학습 범위 산출. 진도=단어장 unit_id 단일 기준.
/// "총 N개씩" = 하루 N개(pace).
/// </summary>
public class VocaPhonicsScheduleService
{
    /// <summary>
    /// Content database supplies courses, units and words; data database holds per-student
    /// location, reset stamps, carryover and today's completions.
    /// </summary>
    private readonly ContentDatabaseService _contentDb;
    private readonly DataDatabaseService _dataDb;
    private readonly Selmelin.Learning.Kit.Network.ILevelMoveAck _levelAck;

    public VocaPhonicsScheduleService(
        ContentDatabaseService contentDb,
        DataDatabaseService dataDb,
        Selmelin.Learning.Kit.Network.ILevelMoveAck levelAck)
    {
        _contentDb = contentDb;
        _dataDb = dataDb;
        _levelAck = levelAck;
    }

    private async Task ApplyCourseJumpIfStampedAsync(int studentId, IReadOnlyList<VocaPhonicsCourse> courses, IReadOnlyList<VocaPhonicsUnit> units)
    {
        // Only a stamp with ResetType 1 is handled here; a missing stamp or any other type leaves
        // progress untouched.
        var p = await _dataDb.GetModuleLevelResetAsync(studentId, "VOCAPHONICS");
        if (p is null || p.Value.ResetType != 1) return;

        // A target of zero or less becomes 1, and anything above the course count is capped; with
        // 3 courses, a target of 5 becomes 3. The caller has already ensured courses is not empty.
        int targetLevel = Math.Clamp(p.Value.TargetLevel <= 0 ? 1 : p.Value.TargetLevel, 1, courses.Count);
        // Falls back to the first listed course when no course carries the clamped level.
        var course = courses.FirstOrDefault(c => c.Level == targetLevel) ?? courses[0];
        var chapter = units.Where(u => u.CourseId == course.CourseId).ToList();
        // A course with no units only clears the pending stamp and returns before AckAsync is
        // reached.
        if (chapter.Count == 0) { await _dataDb.ClearModuleLevelResetPendingAsync(studentId, "VOCAPHONICS"); return; }
        int first = (int)chapter.Min(u => u.UnitId);
        int last = (int)chapter.Max(u => u.UnitId);
        // CorrectCount is compared against the chapter's unit id range. For units 11–20, a value
        // of 15 only clears the stamp, while 5 moves the student to the target level at unit 11.
        if (p.Value.CorrectCount >= first && p.Value.CorrectCount <= last)
        {
            await _dataDb.ClearModuleLevelResetPendingAsync(studentId, "VOCAPHONICS");
        }
        else
        {
            await _dataDb.ApplyModuleLevelJumpAsync(studentId, "VOCAPHONICS", targetLevel, first);
        }
        _levelAck.AckAsync(studentId, "VOCAPHONICS");
    }

    /// <summary>학생의 오늘 학습 계획. 콘텐츠 없으면 null.</summary>
    public async Task<VocaPhonicsTodayPlan?> GetTodayPlanAsync(int studentId)
    {
        var courses = await _contentDb.GetVocaPhonicsCoursesAsync();
        var units = await _contentDb.GetVocaPhonicsUnitsAsync();
        if (courses.Count == 0 || units.Count == 0) return null;

        // The largest UnitId, not the number of units, serves as the upper bound for all ranges
        // below.
        int totalUnits = (int)units.Max(u => u.UnitId);
        await ApplyCourseJumpIfStampedAsync(studentId, courses, units);

        var loc = await _dataDb.GetVocaPhonicsLocAsync(studentId);
        int unitId = loc.UnitId;
        string? lastStudied = loc.LastStudiedDate;
        int pace = Math.Max(1, loc.Pace);
        int lastAdvance = loc.Item5; // 직전 학습일 처리량.
        // 마지막 단원을 마치면 "수료"하지 않고 보유 범위 재학습.
        bool allFinished = unitId > totalUnits;
        // allFinished is computed before this reset, so a stored id below 1 is persisted as unit 1
        // with pace 1.
        if (unitId < 1)
        {
            unitId = 1;
            await _dataDb.UpdateVocaPhonicsLocAsync(studentId, 1, 1, false, 1);
        }

        // 진행 단원이 종합평가 단원이면 그날은 평가 세션만 내준다.
        if (!allFinished)
        {
            // First throws if the stored unit id matches no unit.
            var cur = units.First(u => u.UnitId == unitId);
            if (cur.IsFinalTest)
            {
                var crsE = courses.First(c => c.CourseId == cur.CourseId);
                return new VocaPhonicsTodayPlan
                {
                    Level = crsE.Level, CourseTitle = crsE.CourseTitle,
                    Pace = pace, TotalUnits = totalUnits,
                    IsFinalTestDue = true, FinalTestUnitId = cur.UnitId, FinalTestCourseId = crsE.CourseId
                };
            }
        }

        // 오늘 몫을 이미 끝냈거나 마지막 단원까지 끝낸 상태(allFinished)면 재학습 —
        // 오늘 처리한 만큼(없으면 pace개) 직전 단원을 다시 받는다.
        var today = Selmelin.WPF.Common.Services.System.AppClock.Today;
        int doneToday = Selmelin.Shared.Academy.TodayQuota.DoneToday(lastStudied, lastAdvance, pace, today);
        bool isRestudy = allFinished || Selmelin.Shared.Academy.TodayQuota.IsFinished("VOCAPHONICS", pace, lastStudied, lastAdvance, today);
        int start, end;
        if (isRestudy)
        {
            // Restudy covers the units just before the current one, sized by today's done count or
            // else by pace. Example: unit 8, done 2 gives 6–7. When all units are finished at id
            // 21 of 20 with pace 3 and nothing done today, the range is 18–20.
            end = Math.Min(totalUnits, unitId - 1);
            start = Math.Max(1, unitId - Math.Max(1, doneToday > 0 ? doneToday : pace));
        }
        else
        {
            // 이월(Carryover) 여부를 반영해 오늘 범위를 정한다.
            bool render = Selmelin.Shared.Academy.TodayQuota.IsCarryOver(
                await _dataDb.GetCarryStartedAtAsync(studentId, "VOCAPHONICS", 0, unitId), today);
            (start, end) = Selmelin.Shared.Academy.TodayQuota.RangeOf(
                "VOCAPHONICS", unitId, pace, lastStudied, lastAdvance, today, render);
            // Caps the quota range so it never runs past the last unit.
            end = Math.Min(totalUnits, end);
        }

        var doneSet = await _dataDb.GetVocaPhonicsUnitIdsCompletedTodayAsync(studentId);
        var todayUnits = new List<VocaPhonicsTodayUnit>();
        // Final-test units are never listed as study slots, even inside the range; an empty range
        // yields an empty Units list.
        foreach (var unit in units.Where(u => u.UnitId >= start && u.UnitId <= end && !u.IsFinalTest))
        {
            var course = courses.First(c => c.CourseId == unit.CourseId);
            // Issues one word query per unit in the range.
            var words = await _contentDb.GetVocaPhonicsWordsByUnitAsync(unit.UnitId);
            todayUnits.Add(new VocaPhonicsTodayUnit
            {
                UnitId = unit.UnitId,
                UnitNo = unit.UnitNo,
                UnitTitle = unit.UnitTitle,
                Level = course.Level,
                CourseTitle = course.CourseTitle,
                Words = words,
                IsDoneToday = doneSet.Contains(unit.UnitId)
            });
        }

        // Clamping lets a finished student (unit id past the end) report the last unit's course
        // and level.
        var headUnit = units.First(u => u.UnitId == Math.Clamp(unitId, 1, totalUnits));
        var crs = courses.First(c => c.CourseId == headUnit.CourseId);
        return new VocaPhonicsTodayPlan
        {
            Level = crs.Level,
            CourseTitle = crs.CourseTitle,
            IsRestudy = isRestudy,
            IsAllFinished = allFinished,
            Pace = pace,
            TotalUnits = totalUnits,
            Units = todayUnits
        };
    }
}

/// <summary>학생의 오늘 학습 계획</summary>
public class VocaPhonicsTodayPlan
{
    public int Level { get; set; }
    public string CourseTitle { get; set; } = "";
    /// <summary>재학습 세션 여부</summary>
    public bool IsRestudy { get; set; }
    /// <summary>
    /// True when the stored unit id is past the last unit; such a plan is always also a restudy.
    /// </summary>
    public bool IsAllFinished { get; set; }
    public int Pace { get; set; }
    public int TotalUnits { get; set; }
    public List<VocaPhonicsTodayUnit> Units { get; set; } = new();

    /// <summary>종합 평가 세션 여부.</summary>
    public bool IsFinalTestDue { get; set; }
    /// <summary>
    /// Set only when IsFinalTestDue is true; that plan carries no Units.
    /// </summary>
    public long FinalTestUnitId { get; set; }
    public long FinalTestCourseId { get; set; }
}

/// <summary>오늘 세션 한 슬롯에 쓰이는 단어장 단원</summary>
public class VocaPhonicsTodayUnit
{
    public long UnitId { get; set; }
    public int UnitNo { get; set; }
    public string UnitTitle { get; set; } = "";
    public int Level { get; set; }
    public string CourseTitle { get; set; } = "";
    public List<VocaPhonicsWord> Words { get; set; } = new();
    /// <summary>오늘 이 단원을 이미 완료했는지.</summary>
    public bool IsDoneToday { get; set; }
}
