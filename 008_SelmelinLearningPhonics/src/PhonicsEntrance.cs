using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Phonics.ViewModels;
using Selmelin.Learning.Phonics.Views;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Phonics;

/// <summary>
/// 화면 열쇠 IScreenEntry — 파닉스 모듈의 네 개 열쇠.
/// "PHONICS" 추가 학습, "PHONICS_BOOK_REVIEW" 학습책 단원 리뷰,
/// "PHONICS_DEV_FINAL" 임시 — 파이널 테스트, "PHONICS_DEV_STUDY" 임시 — 개발학습.
/// </summary>
public sealed class PhonicsEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys =>
        new[] { "PHONICS", "PHONICS_BOOK_REVIEW", "PHONICS_DEV_FINAL", "PHONICS_DEV_STUDY" };

    /// <summary>
    /// Keys are compared with ordinal equality, so casing must match the Keys list exactly; an
    /// unlisted key throws rather than returning null.
    /// </summary>
    public async Task<object?> OpenAsync(string key, ScreenRequest request)
    {
        var services = request.Services;

        if (key == "PHONICS")
        {
            // 추가 학습 신청의 직행 — Extra(현재 학습 단원, Module="PHONICS")
            var extra = request.Extra;
            // Only an extra whose Module is exactly "PHONICS" bypasses the intro; a null Extra or
            // another module's extra falls through to the intro screen.
            if (extra?.Module == "PHONICS")
                return await OpenExtraAsync(services, extra);

            var introVm = services.GetRequiredService<PhonicsIntroViewModel>();
            await introVm.InitializeAsync();
            return new PhonicsIntroView { DataContext = introVm };
        }

        if (key == "PHONICS_BOOK_REVIEW")
        {
            var reviewVm = services.GetRequiredService<PhonicsBookReviewViewModel>();
            await reviewVm.InitializeAsync();
            return new PhonicsBookReviewView { DataContext = reviewVm };
        }

        if (key == "PHONICS_DEV_FINAL")
        {
            // 파이널 테스트 임시 직행 — 살피개(Dev.Arg) = course id
            long courseId = long.TryParse(request.Dev?.Arg, out var parsed) ? parsed : 0;
            if (courseId <= 0) return null;

            var finalVm = services.GetRequiredService<PhonicsFinalTestViewModel>();
            await finalVm.InitializeAsync(courseId);

            services.GetRequiredService<LogService>().Info($"[임시] 파이널 테스트 직행 — course={courseId}");
            return new PhonicsFinalTestView { DataContext = finalVm };
        }

        if (key == "PHONICS_DEV_STUDY")
        {
            // 임시 직행 — 살피개(Dev.Arg) = 개발학습 StudyType
            return await DevOpenStudyAsync(services, request.Dev?.Arg ?? "", request.Dev?.Arg2 ?? "");
        }

        // 등록 누락
        throw new System.InvalidOperationException($"[PhonicsEntrance] 모르는 열쇠 — {key}");
    }

    /// <summary>
    /// 추가 학습 — 현재 학습 단원으로 직행.
    /// </summary>
    private static async Task<object?> OpenExtraAsync(System.IServiceProvider services,
        ExtraUnit extra)
    {
        var contentDb = services.GetRequiredService<ContentDatabaseService>();

        // 번호(unit_no)·제목·과정 제목은 DB에서 — 비면 넘겨받은 값으로.
        var pUnit = await contentDb.GetPhonicsUnitAsync(extra.UnitNo);
        // Each of number and title falls back separately to the passed-in value when the unit
        // lookup returns null.
        var pUnitNo = pUnit?.UnitNo ?? extra.UnitNo;
        var pTitle = pUnit?.UnitTitle ?? extra.UnitTitle;
        // Course title stays empty when the unit is not found, since there is no course id to
        // match.
        var pCrs = "";
        if (pUnit != null)
        {
            var pCrsList = await contentDb.GetPhonicsCoursesAsync();
            // An unmatched course id also leaves the title empty rather than throwing.
            pCrs = pCrsList.FirstOrDefault(c => c.CourseId == pUnit.CourseId)?.CourseTitle ?? "";
        }

        var learnVm = services.GetRequiredService<PhonicsLearningViewModel>();
        // Extra is set before InitializeAsync so initialization can already see the pending
        // lesson.
        learnVm.Extra = extra;   // 완료 후 복귀는 VM이 직접
        // The first argument is extra.UnitNo, logged as unit_id, while the display number comes
        // from the database.
        await learnVm.InitializeAsync(extra.UnitNo, pUnitNo, pTitle, pCrs);

        services.GetRequiredService<LogService>().Info(
            $"[추가 학습] 파닉스 유닛 직행 — extra={extra.ExtraId}, unit_id={extra.UnitNo} ({pTitle})");
        return new PhonicsLearningView { DataContext = learnVm };
    }

    /// <summary>
    /// 임시 직행 — 개발학습 한 화면만.
    /// 첫 유닛부터 살핀다: 조각(2음 이상)이 있는 첫 유닛에서 그 자리만 연다.
    /// 조각이 2음 미만인 유닛만 있으면 그 첫 유닛을, 해당 화면이 딸린 유닛이 없으면 null.
    /// </summary>
    private static async Task<object?> DevOpenStudyAsync(System.IServiceProvider services,
        string studyType, string courseUnitPin)
    {
        // An empty study type opens nothing.
        if (studyType.Length == 0) return null;
        var contentDb = services.GetRequiredService<ContentDatabaseService>();

        // 경로 핀: "과정-유닛" 쌍으로 그 자리를 핀
        if (studyType == "devSoundCheck")
        {
            // SoundCheck는 어떤 유닛에서나 준비됨 — 첫 과정 첫 유닛 고정
            var crsList = await contentDb.GetPhonicsCoursesAsync();
            // First() throws when there are no courses or the first course has no units, unlike
            // the null result of the general path.
            var soundCrs = crsList.First();
            var soundUnitList = await contentDb.GetPhonicsUnitsByCourseAsync(soundCrs.CourseId);
            var soundUnit = soundUnitList.First();
            return await DevOpenShellAsync(services, studyType, soundUnit.UnitId, soundUnit.UnitNo, soundUnit.UnitTitle, soundCrs.CourseTitle);
        }

        long fbUnitId = 0;
        int fbUnitNo = 0;
        string fbUnitTitle = "", fbCourseTitle = "";
        var hasFallback = false;
        int wantCourse = 0, wantUnit = 0;
        // The pin must be exactly two dash-separated integers, e.g. "2-5" pins course 2, unit 5;
        // anything else leaves both at 0, meaning no filter.
        if (courseUnitPin.Split('-') is [var wc, var wu] &&
            int.TryParse(wc, out var pc) && int.TryParse(wu, out var pu))
        { wantCourse = pc; wantUnit = pu; }

        foreach (var crs in await contentDb.GetPhonicsCoursesAsync())
        {
            // The course part of the pin is compared against CourseId, the unit part against
            // UnitNo.
            if (wantCourse > 0 && crs.CourseId != wantCourse) continue;
            foreach (var unit in await contentDb.GetPhonicsUnitsByCourseAsync(crs.CourseId))
            {
                if (wantUnit > 0 && unit.UnitNo != wantUnit) continue;
                var step = (await contentDb.GetPhonicsStepsByUnitAsync(unit.UnitId))
                    .FirstOrDefault(s => s.StudyType == studyType);
                if (step == null) continue;
                var data = await contentDb.GetPhonicsDataByStepAsync(step.StepId);
                // With fewer than two data rows the unit is only remembered as a fallback, and
                // only the first such unit is kept.
                if (data.Count < 2)
                {
                    if (!hasFallback)
                    {
                        fbUnitId = unit.UnitId; fbUnitNo = unit.UnitNo;
                        fbUnitTitle = unit.UnitTitle; fbCourseTitle = crs.CourseTitle;
                        hasFallback = true;
                    }
                    continue;
                }
                // The first unit in course, then unit order with at least two data rows wins
                // immediately.
                return await DevOpenShellAsync(services, studyType, unit.UnitId, unit.UnitNo, unit.UnitTitle, crs.CourseTitle);
            }
        }
        // 조각이 충분한 유닛이 없음 — 조각 2음 미만인 첫 유닛의 그 자리.
        if (hasFallback)
            return await DevOpenShellAsync(services, studyType, fbUnitId, fbUnitNo, fbUnitTitle, fbCourseTitle);
        // 이 화면이 딸린 유닛 자체가 없는 것. 조용히 준비 중으로.
        return null;
    }

    /// <summary>
    /// 개발 화면 띄우기 + Info 로그 (임시 직행 공통).
    /// </summary>
    private static async Task<object?> DevOpenShellAsync(System.IServiceProvider services,
        string studyType, long unitId, int unitNo, string unitTitle, string courseTitle)
    {
        var learnVm = services.GetRequiredService<PhonicsLearningViewModel>();
        // DevJumpStudyType is set before InitializeAsync so initialization can jump straight to
        // that study screen.
        learnVm.DevJumpStudyType = studyType;
        await learnVm.InitializeAsync(unitId, unitNo, unitTitle, courseTitle);

        services.GetRequiredService<LogService>().Info(
            $"[임시] 파닉스 개발 화면 직행 — {studyType} (유닛 {unitNo})");
        return new PhonicsLearningView { DataContext = learnVm };
    }
}
