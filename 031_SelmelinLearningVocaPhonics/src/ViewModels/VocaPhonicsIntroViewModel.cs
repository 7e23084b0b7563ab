/*
 * Builds the intro screen for a phonics vocabulary course: it loads today's plan for the signed-in
 * student and turns it into unit cards or a final-test prompt. RefreshAsync reads the student from
 * the session and asks the schedule service for today's plan. It merges server and local counts of
 * today's completed rounds per unit and marks which units are locked. Choosing an unlocked card
 * resolves a fresh learning view model from the container, initializes it with that unit and
 * navigates to the learning view. Call InitializeAsync, or RefreshAsync, before the screen is
 * shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.VocaPhonics.Services;
using Selmelin.Learning.VocaPhonics.Views;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.Navigation;
using System.Linq;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.VocaPhonics.ViewModels;

public class VocaPhonicsIntroViewModel : BaseViewModel
{
    private readonly VocaPhonicsScheduleService _schedule;
    private readonly SessionService _session;
    private readonly NavigationService _navigation;
    private readonly IServiceProvider _services;
    private readonly DataDatabaseService _dataDb;
    private readonly StudentRecordApiClient _records;

    private string _courseTitle = "";
    private string _subText = "";
    private bool _isLoading;
    private bool _isEmpty;
    private bool _isFinalTestDue;
    private string _finalTestTitle = "";
    private long _finalTestUnitId;

    public string CourseTitle
    {
        get => _courseTitle;
        set => SetProperty(ref _courseTitle, value);
    }

    public string SubText
    {
        get => _subText;
        set => SetProperty(ref _subText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        set => SetProperty(ref _isEmpty, value);
    }

    public bool IsFinalTestDue
    {
        get => _isFinalTestDue;
        set => SetProperty(ref _isFinalTestDue, value);
    }

    public string FinalTestTitle
    {
        get => _finalTestTitle;
        set => SetProperty(ref _finalTestTitle, value);
    }

    public ObservableCollection<VocaPhonicsIntroUnitItem> Units { get; } = new();

    public RelayCommand<VocaPhonicsIntroUnitItem> EnterOnlineCommand { get; }
    public RelayCommand EnterFinalTestCommand { get; }
    public RelayCommand BackCommand { get; }

    public VocaPhonicsIntroViewModel(
        VocaPhonicsScheduleService schedule,
        SessionService session,
        NavigationService navigation,
        IServiceProvider services,
        DataDatabaseService dataDb,
        ILearningHost host,
        StudentRecordApiClient records)
    {
        _schedule = schedule;
        _session = session;
        _navigation = navigation;
        _services = services;
        _dataDb = dataDb;
        _records = records;

        // The command ignores a null parameter and locked cards, so a card's IsLocked value
        // decides whether tapping it does anything.
        EnterOnlineCommand = new RelayCommand<VocaPhonicsIntroUnitItem>(
            execute: unit =>
            {
                if (unit is null) return;
                if (unit.IsLocked) return; // 오늘 3회 완료 시 잠김
                // The task is discarded, so the command returns at once and does not wait for the
                // learning view to load or navigate.
                _ = EnterLearningAsync(unit);
            });

        // CanExecute reads _finalTestUnitId, which RefreshAsync sets; the button state only
        // updates when RaiseCanExecuteChanged is called after that field changes.
        EnterFinalTestCommand = new RelayCommand(
            execute: () => System.Windows.MessageBox.Show(
                "파이널 테스트 화면은 준비 중입니다.",
                "VOCA PHONICS", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information),
            canExecute: () => _finalTestUnitId > 0);

        // The host is not stored in a field; only this lambda keeps it.
        BackCommand = new RelayCommand(execute: () => host.GoDashboardAsync());
    }

    private async Task EnterLearningAsync(VocaPhonicsIntroUnitItem unit)
    {
        VocaPhonicsLearningViewModel learningVm =
            _services.GetRequiredService<VocaPhonicsLearningViewModel>();
        // The learning view model is initialized before navigation so the view is given a
        // DataContext whose unit data is already loaded.
        await learningVm.InitializeAsync(unit.UnitId, unit.UnitNo, unit.Title, unit.CourseTitle);

        _navigation.Navigate(new VocaPhonicsLearningView
        {
            DataContext = learningVm
        });
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        // The finally block clears IsLoading even if RefreshAsync throws, so the loading indicator
        // never stays on.
        try { await RefreshAsync(); }
        finally { IsLoading = false; }
    }

    public async Task RefreshAsync()
    {
        // Resetting here lets a repeated refresh start clean, with no duplicated cards and no
        // final-test id left over from the last plan.
        Units.Clear();
        _finalTestUnitId = 0;
        IsFinalTestDue = false;

        WPF.Common.Models.Domain.StudentInfo? student = _session.CurrentStudent;
        if (student is null)
        {
            IsEmpty = true;
            SubText = "로그인 정보가 없습니다.";
            return;
        }

        VocaPhonicsTodayPlan? plan = await _schedule.GetTodayPlanAsync(student.StudentId);

        IsFinalTestDue = plan?.IsFinalTestDue ?? false;
        // A due final test takes precedence over the unit list: the method returns with Units left
        // empty and never looks up today's rounds.
        if (IsFinalTestDue && plan != null)
        {
            IsEmpty = false;
            _finalTestUnitId = plan.FinalTestUnitId;
            CourseTitle = $"코스 {plan.Level} · {plan.CourseTitle}";
            SubText = "코스의 단어를 모두 배웠어요. 이제 파이널 테스트를 볼 차례예요.";
            FinalTestTitle = plan.CourseTitle + " 단어 파이널 테스트";
            EnterFinalTestCommand.RaiseCanExecuteChanged();
            return;
        }

        // A missing plan, or one with no units, shows the empty state.
        if (plan is null || plan.Units.Count == 0)
        {
            IsEmpty = true;
            SubText = "오늘의 학습 정보를 불러오지 못했습니다. 선생님께 알려주세요.";
            return;
        }

        IsEmpty = false;
        CourseTitle = $"코스 {plan.Level} · {plan.CourseTitle}";

        // 유닛별 오늘 완료 회차 — 서버 Records(과제) + 로컬(오프라인 완료).
        System.Collections.Generic.Dictionary<long, int> todayInnings = new();
        // If either lookup fails, the warning is logged and todayInnings stays empty, so every
        // card shows TodayInning 0 and only the order rule can lock it.
        try
        {
            var rec = await _records.GetUnitInningsAsync(student.StudentId, "VOCAPHONICS");
            var local = await _dataDb.GetVocaPhonicsUnitInningsAsync(student.StudentId);
            todayInnings = Selmelin.Shared.Academy.InningRule.DoneByUnit(rec, local);
        }
        catch (Exception ex)
        {
            WPF.Common.Services.System.AppLog.Warn("[VocaPhonicsIntro] 오늘 회차 조회 실패", ex);
        }

        // All courses finished takes precedence over restudy; otherwise the text shows the count,
        // for example three units gives "유닛 3개".
        SubText = plan.IsAllFinished
            ? "파닉스 단어 전 코스 완주! 아래 유닛으로 복습할 수 있어요."
            : plan.IsRestudy
                ? "오늘 학습을 모두 마쳤어요. 한 번 더 연습해 볼까요?"
                : $"오늘의 학습 · 유닛 {plan.Units.Count}개";

        var items = new System.Collections.Generic.List<VocaPhonicsIntroUnitItem>();
        // Cards keep the plan's unit order, and the order lock below depends on each card's index
        // in this list.
        foreach (VocaPhonicsTodayUnit u in plan.Units)
        {
            items.Add(new VocaPhonicsIntroUnitItem
            {
                UnitId       = u.UnitId,
                UnitNo       = u.UnitNo,
                Title        = u.UnitTitle,
                CourseTitle  = u.CourseTitle,
                UnitLabel    = $"UNIT {u.UnitNo:00}",
                WordsPreview = string.Join("  ·  ", u.Words.Select(w => w.Word)),
                IsDone       = u.IsDoneToday,
                StateIcon    = u.IsDoneToday ? "⚓" : "⛵",
                TodayInning  = todayInnings.TryGetValue(u.UnitId, out int tn) ? tn : 0,
            });
        }

        // 회차 순서 강제: 아래 회차는 위 회차를 해야 열림
        var perf = items.Select(i => i.IsDone || i.TodayInning > 0).ToList();
        // A unit counts as performed if the plan marks it done today or it has at least one
        // recorded round; InningRule decides from that list and the index whether the card is
        // locked.
        for (int i = 0; i < items.Count; i++)
            items[i].IsOrderLocked = Selmelin.Shared.Academy.InningRule.IsOrderLocked(perf, i);

        // Cards are completed before they are added because VocaPhonicsIntroUnitItem raises no
        // change notifications, so later edits would not reach the view.
        foreach (var it in items)
            Units.Add(it);
    }
}

/// <summary>
/// Plain card data for one unit, bound by the intro view. Its values are meant to be fixed before
/// the card is added to Units.
/// </summary>
public class VocaPhonicsIntroUnitItem
{
    public long   UnitId       { get; set; }
    public int    UnitNo       { get; set; }
    public string Title        { get; set; } = "";
    public string CourseTitle  { get; set; } = "";
    public string UnitLabel    { get; set; } = "";
    public string WordsPreview { get; set; } = "";
    public bool   IsDone       { get; set; }
    public string StateIcon    { get; set; } = "";
    public int    TodayInning  { get; set; }   // 오늘 이미 수행한 회차(0이면 미수행)
    public bool   IsOrderLocked { get; set; }  // 뒤 회차 잠김(순서 강제)
    /// <summary>
    /// Three or more rounds today, or an order lock, locks the card. For example, TodayInning 2
    /// with no order lock stays open, while TodayInning 3 locks it and also changes the button
    /// text.
    /// </summary>
    public bool   IsLocked       => TodayInning >= 3 || IsOrderLocked;
    public string OnlineButtonText => TodayInning >= 3
        ? "오늘 3회 완료"
        : "온라인 학습";
}
