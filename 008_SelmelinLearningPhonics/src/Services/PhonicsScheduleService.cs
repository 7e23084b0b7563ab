using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Network;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Phonics.Services;

/// <summary>오늘 진도 — 파닉스 로드맵을 PACE 묶음으로 나누어 오늘 몫을 산출.</summary>
public class PhonicsScheduleService
{
    private readonly ContentDatabaseService _contentDb;
    private readonly DataDatabaseService _dataDb;
    private readonly ILevelMoveAck _levelAck;

    public PhonicsScheduleService(ContentDatabaseService contentDb, DataDatabaseService dataDb, ILevelMoveAck levelAck)
    {
        _contentDb = contentDb;
        _dataDb = dataDb;
        _levelAck = levelAck;
    }

    /// <summary>학생의 오늘 진도 — null이면 파닉스 로드맵이 없음.</summary>
    public async Task<PhonicsTodayPlan?> GetTodayPlanAsync(int studentId)
    {
        var roadmap = await _contentDb.GetRoadmapAsync("PHONICS");
        if (roadmap == null) return null;

        // 저장된 위치 — 없으면 로드맵 첫 단계에서 시작
        var loc = await _dataDb.GetPhonicsLocAsync(studentId);
        // Without a saved location the student starts at level 1, unit 1; pace is at least 1.
        var level = loc?.level ?? 1;
        var unitId = loc?.unitId ?? 1;
        var lastStudied = loc?.lastStudied;
        var pace = Math.Max(1, loc?.pace ?? 1);
        var lastAdvance = loc?.lastAdvance ?? 0;
        var jumpPending = loc?.jumpPending ?? 0;
        var totalUnits = roadmap.TotalUnits;

        var allFinished = false;
        var corrected = false;
        int start = unitId, end;
        int jumpLevel;

        // 레벨 이동 대기(jump_pending=1): 위치가 그 레벨 안이면 대기만 해제, 아니면 레벨 첫 유닛으로 보정
        if (jumpPending == 1)
        {
            // A stored level outside the roadmap is clamped to the first or last level before use.
            jumpLevel = Math.Clamp(level, 1, roadmap.LevelCount);
            start = roadmap.UnitSeqOf(jumpLevel, 1);            // 절대 유닛 번호(Unit_Seq_No)로 시작
            var levelEnd = roadmap.UnitSeqOf(jumpLevel, roadmap.UnitsPerLevel);
            // unitId is an absolute roadmap sequence number, compared against the level's first
            // and last sequence.
            if (unitId >= start && unitId <= levelEnd)
            {
                // 이미 그 레벨 안 — 보정 대상 아님, jump는 해제
                await _dataDb.ClearPhonicsLevelResetPendingAsync(studentId);
            }
            else
            {
                // 레벨 밖의 위치 — 레벨 첫 유닛으로 보정
                unitId = start;
                lastStudied = null;
                lastAdvance = 0;
                corrected = true;
                await _dataDb.ApplyPhonicsLevelJumpAsync(studentId, jumpLevel, start);
            }
            // 보정 여부와 관계없이 ACK 보냄
            _ = _levelAck.AckAsync(studentId, "PHONICS");
        }

        // 위치가 0이면 현재 레벨의 최종 테스트 차례
        if (loc != null && !corrected && unitId == 0 && level >= 1)
        {
            var courses = await _contentDb.GetPhonicsCoursesAsync();
            var testCourse = courses.FirstOrDefault(c => c.Level == level);
            if (testCourse != null)
            {
                var (_, ftCompleted, ftScore) = await _dataDb.GetPhonicsFinalTestStateAsync(studentId, testCourse.CourseId);
                // A completed test with no score counts as passed; otherwise the score must be 80
                // or more.
                var passed = ftCompleted && (!ftScore.HasValue || ftScore.Value >= 80);
                return new PhonicsTodayPlan
                {
                    Level = level,
                    CourseTitle = testCourse.CourseTitle,
                    Pace = pace,
                    TotalSlots = roadmap.TotalSlots,
                    IsFinalTestDue = !passed,       // 통과(≥80) 전이면 테스트 과제
                    IsFinalTestPending = passed,    // 통과 뒤면 다음 안내 대기
                    FinalTestCourseId = testCourse.CourseId
                };
            }
        }

        // Covers a 0 location whose level has no course, so the loop below starts at unit 1.
        if (unitId < 1) unitId = 1;

        // 위치가 로드맵 끝을 넘었으면 전부 마친 것
        allFinished = unitId > totalUnits;
        // Past the end the level is pinned to the last one, since the roadmap cannot map a
        // sequence beyond its units.
        var clampedLevel = allFinished ? roadmap.LevelCount : roadmap.LevelOfUnitSeq(unitId);
        if (!corrected && (loc == null || clampedLevel != level))
        {
            // 저장된 위치가 없거나 위치에서 얻은 레벨이 저장값과 다르면 DB에 반영 — 보정분은 건드리지 않는다
            await _dataDb.UpdatePhonicsLocAsync(studentId, clampedLevel, unitId, false, 1);
        }

        // 이동일 기준 오늘 처리한 유닛 수
        var today = AppClock.Today;
        var doneCnt = TodayQuota.DoneToday(lastStudied, lastAdvance, pace, today);

        // 복습 모드: 오늘 몫을 마쳤으면 최근 유닛 복기
        var isRestudy = allFinished || TodayQuota.IsFinished("PHONICS", pace, lastStudied, lastAdvance, today);

        if (isRestudy)
        {
            // Review covers units before the current one: the number advanced today, or one pace
            // if none. E.g. unitId 10, doneCnt 3 gives units 7 to 9.
            end = unitId - 1;
            var restudyPace = doneCnt > 0 ? doneCnt : pace;
            start = Math.Max(1, unitId - Math.Max(1, restudyPace));
        }
        else
        {
            // 오늘 처리 몫 = PACE(이월이면 이월몫까지)
            var isCarryOver = TodayQuota.IsCarryOver(await _dataDb.GetCarryStartedAtAsync(studentId, "PHONICS", level, unitId), today);
            (start, end) = TodayQuota.RangeOf("PHONICS", unitId, pace, lastStudied, lastAdvance, today, isCarryOver);
            end = Math.Min(totalUnits, end);   // 로드맵 끝을 넘지 않게
        }

        // 코스별 유닛 캐시로 표시용 정보 채우기
        var courses2 = await _contentDb.GetPhonicsCoursesAsync();
        var doneToday = await _dataDb.GetPhonicsUnitIdsCompletedTodayAsync(studentId);   // 오늘 끝낸 유닛
        var unitCache = new Dictionary<int, List<PhonicsUnit>>();
        var list = new List<PhonicsTodayUnit>();
        // Sequences whose level has no course, or whose unit number is missing in the course, are
        // skipped, so the list can be shorter than the range.
        for (var uid = start; uid <= end; uid++)
        {
            var uLevel = roadmap.LevelOfUnitSeq(uid);
            var uNo = roadmap.UnitNoOfUnitSeq(uid);
            var course = courses2.FirstOrDefault(c => c.Level == uLevel);
            if (course == null) continue;
            // Units are fetched once per level, because a range can span a level boundary.
            if (!unitCache.TryGetValue(uLevel, out var units))
            {
                units = await _contentDb.GetPhonicsUnitsByCourseAsync(course.CourseId);
                unitCache[uLevel] = units;
            }
            var u = units.FirstOrDefault(x => x.UnitNo == uNo);   // 코스 안 순번으로 찾기
            if (u == null) continue;
            list.Add(new PhonicsTodayUnit
            {
                UnitId = u.UnitId,
                UnitNo = uNo,
                UnitTitle = u.UnitTitle,
                Level = uLevel,
                CourseTitle = course.CourseTitle,
                RoadmapSeqNo = roadmap.SeqNoOf(uLevel, uNo),
                IsDoneToday = doneToday.Contains(u.UnitId)
            });
        }

        var levelCourse = courses2.FirstOrDefault(c => c.Level == clampedLevel);
        return new PhonicsTodayPlan
        {
            Level = clampedLevel,
            CourseTitle = levelCourse?.CourseTitle ?? "",
            IsRestudy = isRestudy,
            IsAllFinished = allFinished,
            Pace = pace,
            TotalSlots = roadmap.TotalSlots,
            Units = list
        };
    }
}

public class PhonicsTodayPlan
{
    public int Level { get; set; }
    public string CourseTitle { get; set; } = "";
    public List<PhonicsTodayUnit> Units { get; set; } = new();
    public bool IsRestudy { get; set; }
    public bool IsAllFinished { get; set; }
    /// <summary>진도 단위(Pace) — 하루에 나아가는 유닛 수.</summary>
    public int Pace { get; set; }
    /// <summary>게이지의 총 칸 수(로드맵의 TotalSlots).</summary>
    public int TotalSlots { get; set; }
    /// <summary>레벨 끝, 최종 테스트를 아직 통과하지 못함.</summary>
    public bool IsFinalTestDue { get; set; }
    /// <summary>최종 테스트 통과(≥80) 뒤, 풀 유닛이 없음.</summary>
    public bool IsFinalTestPending { get; set; }
    public long FinalTestCourseId { get; set; }
}

public class PhonicsTodayUnit
{
    public string UnitTitle { get; set; } = "";
    public int Level { get; set; }
    public string CourseTitle { get; set; } = "";
    public long UnitId { get; set; }
    public int UnitNo { get; set; }
    public int RoadmapSeqNo { get; set; }   // 로드맵 안 순번
    public bool IsDoneToday { get; set; }
}
