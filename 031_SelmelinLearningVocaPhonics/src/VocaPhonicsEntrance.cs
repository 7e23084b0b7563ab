/*
 * Opens the VocaPhonics screen. When the request's Extra names the VOCAPHONICS module, it looks up
 * unit and course titles and returns an initialized learning view. Otherwise it initializes the
 * intro view model and returns the intro view.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.VocaPhonics.ViewModels;
using Selmelin.Learning.VocaPhonics.Views;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.VocaPhonics;

/// <summary>
/// VocaPhonics 入口（2 种打开方式）：
/// 1. 普通：LaunchRequest { ScreenKey="VOCAPHONICS" } → IntroView
/// 2. 焦点：LaunchRequest { ScreenKey="VOCAPHONICS", Extra={Module="VOCAPHONICS", UnitNo, UnitTitle} } → 直接开学习
/// </summary>
public sealed class VocaPhonicsEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => new[] { "VOCAPHONICS" };

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        // ── 方式2：焦点模式，直接从指定单元开始学习 ──
        if (request.Extra?.Module == "VOCAPHONICS")
            return await OpenExtraAsync(request.Services, request.Extra);

        // ── 方式1：普通带 key 进入 → Intro ──
        var vm = request.Services.GetRequiredService<VocaPhonicsIntroViewModel>();
        await vm.InitializeAsync();
        return new VocaPhonicsIntroView { DataContext = vm };
    }

    /// <summary>
    /// Extra 模式：直接进入指定单元的学习。
    /// </summary>
    private static async Task<object> OpenExtraAsync(IServiceProvider services, ExtraUnit extra)
    {
        var contentDb = services.GetRequiredService<ContentDatabaseService>();
        var allUnits = await contentDb.GetVocaPhonicsUnitsAsync();
        // The unit is matched by UnitId against extra.UnitNo; if none matches, the number and
        // title come from the request itself.
        var unit = allUnits.FirstOrDefault(u => u.UnitId == extra.UnitNo);

        var unitNo = unit?.UnitNo ?? extra.UnitNo;
        var unitTitle = unit?.UnitTitle ?? extra.UnitTitle;

        // The course title stays empty when the unit is not found.
        var courseTitle = "";
        if (unit != null)
        {
            var allCourses = await contentDb.GetVocaPhonicsCoursesAsync();
            var course = allCourses.FirstOrDefault(c => c.CourseId == unit.CourseId);
            courseTitle = course?.CourseTitle ?? "";
        }

        var learnVm = services.GetRequiredService<VocaPhonicsLearningViewModel>();
        learnVm.Extra = extra;
        // extra.UnitNo is passed unchanged alongside the resolved unit number.
        await learnVm.InitializeAsync(extra.UnitNo, unitNo, unitTitle, courseTitle);
        return new VocaPhonicsLearningView { DataContext = learnVm };
    }
}
