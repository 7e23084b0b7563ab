/*
 * Drives a read-only learning-history screen with four menus: a month calendar, a twelve-month
 * list, per-area scores and homework answer cards. Month loads ask the record API client first and
 * fall back to the local database only when it returns null. ShowMonth then rebuilds the calendar
 * cells, area rows and legend from the filtered month entries and picks a day. The list menu loads
 * once, lazily, through LoadRecentAsync and ShowRecent. Homework cards are keyed by "yyyy-MM-dd"
 * strings and reuse the calendar's Month and Weeks. Shared state such as _today, Month and the
 * loaded flags decides what gets reloaded, and RefreshMenu and RefreshHead rebuild the menu badges
 * and title after each change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Resources;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
namespace Selmelin.Learning.History.ViewModels;

/// <summary>
/// 학습 기록.
///   캘린더 · 학습 현황(= List) · 영역별 성적 · 숙제 정답.
///   이 모듈은 읽은 것을 그릴 뿐이다.
/// </summary>
public class LearningHistoryViewModel : BaseViewModel
{
    /// <summary>
    /// Menu keys are compared with SelectedMenu and reused as HistoryMenuItem keys. ShowMenu
    /// accepts any string, and an unknown key leaves no item on and falls through to the default
    /// title in RefreshHead.
    /// </summary>
    public const string MenuCalendar = "CAL";

    public const string MenuList = "LIST";

    public const string MenuArea = "AREA";

    public const string MenuHomework = "HOMEWORK";

    /// <summary>셀 하나에 찍는 점의 최대 수.</summary>
    public const int DotsPerDay = 8;

    /// <summary>
    /// Fallback history source, used only when the API client returns null. An empty list from the
    /// API is not null, so it does not fall back.
    /// </summary>
    private readonly DataDatabaseService _dataDb;

    private readonly NavigationService _navigation;

    private readonly IStudentHost _host;

    private readonly StudentRecordApiClient _records;

    /// <summary>
    /// Optional. When it is absent, homework loads render an empty month instead of calling out.
    /// </summary>
    private readonly HomeworkAnswerApiClient? _homework;

    /// <summary>
    /// Compared with `==` against midnight cell dates, so it must hold no time part; ShowToday
    /// strips it with `.Date`.
    /// </summary>
    private DateTime _today;

    /// <summary>
    /// Set only by ShowRecent and never reset, so the twelve-month list is fetched at most once per
    /// instance.
    /// </summary>
    private bool _recentLoaded;

    /// <summary>
    /// Holds only the entries inside Month, filtered in ShowMonth. It feeds the calendar, area
    /// rows, legend and day panel.
    /// </summary>
    private List<StudentHistoryEntry> _monthEntries = new();

    /// <summary>
    /// Kept newest first by CompletedAt, which gives ListRows and its month filters that order.
    /// </summary>
    private List<StudentHistoryEntry> _recentEntries = new();

    private static readonly CultureInfo Ko = CultureInfo.GetCultureInfo("ko-KR");

    private string _selectedMenu = MenuCalendar;

    public ObservableCollection<HistoryMenuItem> MenuItems { get; } = new();

    private string _rightTitle = "";

    private string _studentName = "";

    /// <summary>
    /// Always the first day of a month, because every write goes through FirstOf.
    /// </summary>
    private DateTime _month;

    /// <summary>
    /// Counts distinct study days and is recomputed only when the loaded month is today's month, so
    /// browsing other months keeps the last value.
    /// </summary>
    private int _thisMonthDays;

    public ObservableCollection<HistoryLegendItem> Legend { get; } = new();

    public string[] WeekdayNames { get; } = { "일", "월", "화", "수", "목", "금", "토" };

    public ObservableCollection<HistoryDayCell> Days { get; } = new();

    /// <summary>
    /// Shared by the calendar grid and the homework grid; whichever was built last sets the row
    /// count.
    /// </summary>
    private int _weeks = 5;

    private bool _isLoading;

    private DateTime _selectedDay;

    private string _dayTitle = "";

    private string _daySub = "";

    public ObservableCollection<HistoryRow> DayRows { get; } = new();

    public ObservableCollection<HistoryMonthRow> MonthRows { get; } = new();

    public ObservableCollection<HistoryRow> ListRows { get; } = new();

    /// <summary>
    /// Year*100+month, so month 3 of year Y is Y*100+3. Zero means all twelve months.
    /// </summary>
    private int _pickedListYm;

    public ObservableCollection<HistoryAreaRow> AreaRows { get; } = new();

    public ObservableCollection<HistoryAreaRow> AreaSplits { get; } = new();

    private string _areaTotalText = "";

    public ObservableCollection<HistoryDayCell> HomeworkDays { get; } = new();

    private HomeworkAnswerMonth? _homeworkMonth;

    /// <summary>
    /// Records the Month value at the last ShowHomework. SelectMenuAsync reloads homework only when
    /// this differs from the current Month.
    /// </summary>
    private DateTime? _homeworkLoadedFor;

    private DateTime _homeworkDay;

    private string _homeworkDayTitle = "";

    private string _homeworkDaySub = "";

    public ObservableCollection<HomeworkSheetRow> HomeworkSheets { get; } = new();

    private bool _homeworkIsOpen;

    private string _homeworkNote = "";

    private bool _showAnswers;

    public ObservableCollection<HomeworkAnswerTab> AnswerTabs { get; } = new();

    public ObservableCollection<HomeworkAnswerRow> AnswerRows { get; } = new();

    private string _answerTitle = "";

    /// <summary>
    /// Sum of sheet counts over the open cards in the loaded month; the homework menu badge shows
    /// it when it is above zero.
    /// </summary>
    private int _openAnswerCount;

    private string _openAnswerCaption = "";

    /// <summary>영역별 성적 도화지의 높이.</summary>
    public double AreaPlotHeight => HistoryAreaRow.PlotHeight;

    /// <summary>
    /// Together with PassRestStar this splits a track 80:20 by star widths.
    /// </summary>
    public GridLength PassMarkStar => new(80, GridUnitType.Star);

    public GridLength PassRestStar => new(20, GridUnitType.Star);

    /// <summary>
    /// ShowMonth raises the change for this after Month moves, because the text is computed rather
    /// than stored.
    /// </summary>
    public string EmptyMonthText => $"{_month.Month}월에는 학습 기록이 없어요";

    /// <summary>
    /// Wires the commands. NextMonth can run only while the first of the next month is on or before
    /// _today, so paging never passes the current month. PickListMonth toggles: clicking the picked
    /// row sends 0 and shows all months again.
    /// </summary>
    public LearningHistoryViewModel(DataDatabaseService dataDb, NavigationService navigation, IStudentHost host, StudentRecordApiClient records, HomeworkAnswerApiClient? homework = null)
    {
        _dataDb = dataDb;
        _navigation = navigation;
        _host = host;
        _records = records;
        _homework = homework;
        _today = AppClock.TodayDate;
        _month = FirstOf(_today);
        SelectMenuCommand = new RelayCommand<string>(async delegate (string key)
        {
            await SelectMenuAsync(key);
        });
        PrevMonthCommand = new RelayCommand(async delegate
        {
            await LoadMonthAsync(Month.AddMonths(-1));
        });
        NextMonthCommand = new RelayCommand(async delegate
        {
            await LoadMonthAsync(Month.AddMonths(1));
        }, () => Month.AddMonths(1) <= _today);
        TodayCommand = new RelayCommand(async delegate
        {
            await LoadMonthAsync(FirstOf(_today), _today);
        });
        SelectDayCommand = new RelayCommand<HistoryDayCell>(delegate (HistoryDayCell? cell)
        {
            if (cell != null && cell.CanPick)
            {
                PickDay(cell.Date);
            }
        });
        PickListMonthCommand = new RelayCommand<HistoryMonthRow>(delegate (HistoryMonthRow? row)
        {
            if (row != null)
            {
                PickListMonth(row.IsPicked ? 0 : row.Ym);
            }
        });
        BackCommand = new RelayCommand(async delegate
        {
            await _host.GoDashboardAsync();
        });
        SelectHomeworkDayCommand = new RelayCommand<HistoryDayCell>(delegate (HistoryDayCell? cell)
        {
            if (cell != null && cell.CanPick)
            {
                PickHomeworkDay(cell.Date);
            }
        });
        // Enabled only while HomeworkIsOpen, whose setter raises CanExecuteChanged whenever it is
        // assigned.
        ShowAnswersCommand = new RelayCommand(OpenAnswers, () => HomeworkIsOpen);
        HideAnswersCommand = new RelayCommand(CloseAnswers);
        PickAnswerTabCommand = new RelayCommand<HomeworkAnswerTab>(PickAnswerTab);
    }

    public RelayCommand<string> SelectMenuCommand { get; }

    public RelayCommand PrevMonthCommand { get; }

    public RelayCommand NextMonthCommand { get; }

    public RelayCommand TodayCommand { get; }

    public RelayCommand<HistoryDayCell> SelectDayCommand { get; }

    public RelayCommand<HistoryMonthRow> PickListMonthCommand { get; }

    public RelayCommand BackCommand { get; }

    public RelayCommand<HistoryDayCell> SelectHomeworkDayCommand { get; }

    public RelayCommand ShowAnswersCommand { get; }

    public RelayCommand HideAnswersCommand { get; }

    public RelayCommand<HomeworkAnswerTab> PickAnswerTabCommand { get; }

    /// <summary>
    /// The equality check skips redundant notifications. ShowMenu still calls RefreshMenu and
    /// RefreshHead afterwards, so the menu rebuilds even when the key is unchanged.
    /// </summary>
    public string SelectedMenu
    {
        get => _selectedMenu;
        private set
        {
            if (_selectedMenu == value)
                return;

            SetProperty(ref _selectedMenu, value, nameof(SelectedMenu));
            OnPropertyChanged(nameof(IsCalendar));
            OnPropertyChanged(nameof(IsList));
            OnPropertyChanged(nameof(IsArea));
            OnPropertyChanged(nameof(IsHomework));
            OnPropertyChanged(nameof(IsNotHomework));
            RefreshHead();
            RefreshMenu();
        }
    }

    public bool IsCalendar => SelectedMenu == MenuCalendar;

    public bool IsList => SelectedMenu == MenuList;

    public bool IsArea => SelectedMenu == MenuArea;

    public bool IsHomework => SelectedMenu == MenuHomework;

    public bool IsNotHomework => !IsHomework;

    /// <summary>
    /// Null when SelectedMenu matches no item, for example an unknown key passed to ShowMenu.
    /// </summary>
    public HistoryMenuItem? CurrentMenu => MenuItems.FirstOrDefault(m => m.IsOn);

    public string RightTitle
    {
        get => _rightTitle;
        private set => SetProperty(ref _rightTitle, value, nameof(RightTitle));
    }

    public DateTime Month
    {
        get => _month;
        private set
        {
            SetProperty(ref _month, value, nameof(Month));
            OnPropertyChanged(nameof(NavLabel));
        }
    }

    public string NavLabel => MonthTitle(Month);

    public string StudentName
    {
        get => _studentName;
        private set => SetProperty(ref _studentName, value, nameof(StudentName));
    }

    public int ThisMonthDays
    {
        get => _thisMonthDays;
        private set
        {
            SetProperty(ref _thisMonthDays, value, nameof(ThisMonthDays));
            OnPropertyChanged(nameof(ThisMonthDaysText));
        }
    }

    public string ThisMonthDaysText => ThisMonthDays.ToString(Ko);

    /// <summary>
    /// Depends on _today only, so ShowToday raises it by name.
    /// </summary>
    public string ThisMonthCaption => $"{_today.Month}월 1일부터 오늘까지 {_today.Day}일 중";

    public bool HasLegend => Legend.Count > 0;

    /// <summary>
    /// These labels mirror ToneOf: a score of 80 or more is "pass" and 79 or less is "low".
    /// </summary>
    public string PassLegendText => "80";

    public string LowLegendText => "79";

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value, nameof(IsLoading));
    }

    public int Weeks
    {
        get => _weeks;
        private set => SetProperty(ref _weeks, value, nameof(Weeks));
    }

    public DateTime SelectedDay
    {
        get => _selectedDay;
        private set => SetProperty(ref _selectedDay, value, nameof(SelectedDay));
    }

    public string DayTitle
    {
        get => _dayTitle;
        private set => SetProperty(ref _dayTitle, value, nameof(DayTitle));
    }

    public string DaySub
    {
        get => _daySub;
        private set => SetProperty(ref _daySub, value, nameof(DaySub));
    }

    public bool HasDayRows => DayRows.Count > 0;

    public bool HasMonthRows => MonthRows.Count > 0;

    public int PickedListYm
    {
        get => _pickedListYm;
        private set => SetProperty(ref _pickedListYm, value, nameof(PickedListYm));
    }

    public bool HasListRows => ListRows.Count > 0;

    public bool HasAreaRows => AreaRows.Count > 0;

    public string AreaTotalText
    {
        get => _areaTotalText;
        private set => SetProperty(ref _areaTotalText, value, nameof(AreaTotalText));
    }

    public DateTime HomeworkDay
    {
        get => _homeworkDay;
        private set => SetProperty(ref _homeworkDay, value, nameof(HomeworkDay));
    }

    public string HomeworkDayTitle
    {
        get => _homeworkDayTitle;
        private set => SetProperty(ref _homeworkDayTitle, value, nameof(HomeworkDayTitle));
    }

    public string HomeworkDaySub
    {
        get => _homeworkDaySub;
        private set => SetProperty(ref _homeworkDaySub, value, nameof(HomeworkDaySub));
    }

    public bool HasHomeworkSheets => HomeworkSheets.Count > 0;

    public bool HomeworkIsOpen
    {
        get => _homeworkIsOpen;
        private set
        {
            SetProperty(ref _homeworkIsOpen, value, nameof(HomeworkIsOpen));
            ShowAnswersCommand.RaiseCanExecuteChanged();
        }
    }

    public string HomeworkNote
    {
        get => _homeworkNote;
        private set
        {
            SetProperty(ref _homeworkNote, value, nameof(HomeworkNote));
            OnPropertyChanged(nameof(HasHomeworkNote));
        }
    }

    public bool HasHomeworkNote => HomeworkNote.Length > 0;

    public bool ShowAnswers
    {
        get => _showAnswers;
        private set
        {
            SetProperty(ref _showAnswers, value, nameof(ShowAnswers));
            OnPropertyChanged(nameof(ShowSheetList));
        }
    }

    public bool ShowSheetList => !ShowAnswers;

    /// <summary>
    /// Tabs are shown only when a card has more than one sheet; a single sheet shows its rows
    /// alone.
    /// </summary>
    public bool HasAnswerTabs => AnswerTabs.Count > 1;

    public bool HasAnswerRows => AnswerRows.Count > 0;

    public string AnswerTitle
    {
        get => _answerTitle;
        private set => SetProperty(ref _answerTitle, value, nameof(AnswerTitle));
    }

    public int OpenAnswerCount
    {
        get => _openAnswerCount;
        private set
        {
            SetProperty(ref _openAnswerCount, value, nameof(OpenAnswerCount));
            OnPropertyChanged(nameof(OpenAnswerCountText));
        }
    }

    public string OpenAnswerCountText => OpenAnswerCount.ToString(Ko);

    public string OpenAnswerCaption
    {
        get => _openAnswerCaption;
        private set => SetProperty(ref _openAnswerCaption, value, nameof(OpenAnswerCaption));
    }

    public string OpenDaysText => "14일";

    /// <summary>
    /// The order matters. ShowToday fixes _today before the NextMonth guard and captions read it,
    /// and ShowMenu runs before LoadMonthAsync so that IsHomework is already set and homework loads
    /// with the month. The list data is fetched only when the list menu is the starting one.
    /// </summary>
    public async Task InitializeAsync(string menu = MenuCalendar)
    {
        ShowToday(AppClock.TodayDate);
        ShowStudent(_host.StudentName);
        ShowMenu(menu);
        await LoadMonthAsync(FirstOf(_today), _today);

        if (menu == MenuList && !_recentLoaded)
            await LoadRecentAsync();
    }

    /// <summary>
    /// A null or empty key is ignored. The list loads once, and homework reloads only when the
    /// cached homework month differs from the visible Month.
    /// </summary>
    private async Task SelectMenuAsync(string? key)
    {
        if (!string.IsNullOrEmpty(key))
        {
            ShowMenu(key);

            if (key == MenuList && !_recentLoaded)
                await LoadRecentAsync();

            if (key == MenuHomework && _homeworkLoadedFor != Month)
                await LoadHomeworkAsync(Month);
        }
    }

    /// <summary>
    /// Does nothing when the student id is zero or negative. A missing client or a null result
    /// becomes an empty month built from the student id, the month key and today's key, so the grid
    /// still draws.
    /// </summary>
    private async Task LoadHomeworkAsync(DateTime month, DateTime? select = null)
    {
        if (_host.StudentId <= 0)
            return;

        IsLoading = true;

        try
        {
            var m = _homework == null
                ? null
                : await _homework.GetMonthAsync(_host.StudentId, FirstOf(month));

            ShowHomework(m ?? new HomeworkAnswerMonth(_host.StudentId, FirstOf(month).ToString("yyyy-MM"), DateKey(_today), Array.Empty<HomeworkAnswerDay>()), select);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fetches the whole calendar month. The last day is one day before the next month's first, so
    /// a leap-year February ends on day 29. Returns early without a valid student id.
    /// </summary>
    private async Task LoadMonthAsync(DateTime month, DateTime? select = null)
    {
        if (_host.StudentId <= 0)
            return;

        IsLoading = true;

        try
        {
            var from = FirstOf(month);
            var to = from.AddMonths(1).AddDays(-1);
            var entries = await _records.GetHistoryAsync(_host.StudentId, from, to)
                          ?? await _dataDb.GetHistoryEntriesAsync(_host.StudentId, from, to);

            ShowMonth(from, entries, select);

            // Homework follows month paging only while its menu is showing. Otherwise it is
            // deferred to SelectMenuAsync through _homeworkLoadedFor.
            if (IsHomework)
                await LoadHomeworkAsync(from, select);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The range starts at the first of the month eleven months back and ends today, which covers
    /// twelve calendar months including the current partial one.
    /// </summary>
    private async Task LoadRecentAsync()
    {
        if (_host.StudentId <= 0)
            return;

        IsLoading = true;

        try
        {
            var from = FirstOf(_today).AddMonths(-11);
            var entries = await _records.GetHistoryAsync(_host.StudentId, from, _today)
                          ?? await _dataDb.GetHistoryEntriesAsync(_host.StudentId, from, _today);

            ShowRecent(entries);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>인식된 오늘.</summary>
    public void ShowToday(DateTime today)
    {
        // Strips the time so that day comparisons and string date keys line up.
        _today = today.Date;
        OnPropertyChanged(nameof(ThisMonthCaption));
        NextMonthCommand.RaiseCanExecuteChanged();
    }

    /// <summary>학습자의 이름.</summary>
    public void ShowStudent(string name)
    {
        StudentName = name;
    }

    /// <summary>메뉴를 그린다. 데이터 없이 정적 표시.</summary>
    public void ShowMenu(string key)
    {
        SelectedMenu = key;
        RefreshMenu();
        RefreshHead();
    }

    /// <summary>로드된 달의 기록을 보고서/캘린더/범례로 그린다.</summary>
    public void ShowMonth(DateTime month, IEnumerable<StudentHistoryEntry> entries, DateTime? select = null)
    {
        // Entries are filtered to Month again here, so callers may pass a wider range.
        Month = FirstOf(month);
        NextMonthCommand.RaiseCanExecuteChanged();
        _monthEntries = entries.Where(e => e.Day >= Month && e.Day < Month.AddMonths(1)).ToList();

        if (Month == FirstOf(_today))
            ThisMonthDays = _monthEntries.Select(e => e.Day).Distinct().Count();

        BuildCalendar();
        BuildAreas();
        BuildLegend();
        // The day to show is chosen in this order: the explicit selection, else the latest study
        // day, else today in the current month, else the first of the month.
        var pick = select != null ? select.Value.Date : _monthEntries.Count > 0 ? _monthEntries.Max(e => e.Day) : Month == FirstOf(_today) ? _today : Month;
        PickDay(pick);
        RefreshHead();
        RefreshMenu();
        OnPropertyChanged(nameof(EmptyMonthText));
    }

    /// <summary>한 날의 기록을 차분히 펼친다.</summary>
    public void PickDay(DateTime day)
    {
        // Does not require the day to lie in Month; a day outside it just yields no rows and "쉬어 간
        // 날".
        SelectedDay = day.Date;
        foreach (var c in Days)
            c.IsSelected = c.Date == SelectedDay;

        DayRows.Clear();

        // Newest first in the panel, while calendar dots run oldest first.
        foreach (var e in _monthEntries.Where(e => e.Day == SelectedDay).OrderByDescending(e => e.CompletedAt))
            DayRows.Add(new HistoryRow(e));

        OnPropertyChanged(nameof(HasDayRows));
        DayTitle = SelectedDay.ToString("M월 d일 dddd", Ko) + (SelectedDay == _today ? " · 오늘" : "");
        DaySub = DayRows.Count > 0 ? $"{DayRows.Count}회 공부 · 평균 {AverageText(_monthEntries.Where(e => e.Day == SelectedDay))}" : "쉬어 간 날";
    }

    /// <summary>학습 현황 — 최근 12개월.</summary>
    public void ShowRecent(IEnumerable<StudentHistoryEntry> entries)
    {
        // Re-filters to the same twelve-month window that LoadRecentAsync requests, so entries
        // supplied directly are trimmed as well.
        var sinceYm = FirstOf(_today).AddMonths(-11);
        _recentEntries = entries
            .Where(e => e.Day >= sinceYm)
            .OrderByDescending(e => e.CompletedAt)
            .ToList();
        _recentLoaded = true;

        MonthRows.Clear();

        // Groups by the same year*100+month key that PickedListYm and ListSource use, newest month
        // first.
        var groups = _recentEntries
            .GroupBy(e => e.Day.Year * 100 + e.Day.Month)
            .OrderByDescending(g => g.Key)
            .ToList();
        // The divisor is at least 1, which avoids dividing by zero. Bar ratios are relative to the
        // busiest month: counts 12, 6 and 3 give 1.0, 0.5 and 0.25.
        var max = Math.Max(1, groups.Select(g => g.Count()).DefaultIfEmpty(0).Max());

        foreach (var g in groups)
        {
            MonthRows.Add(new HistoryMonthRow(g.Key, g.Count(), AverageText(g), g.Count() / (double)max)
            {
                IsPicked = g.Key == PickedListYm
            });
        }

        OnPropertyChanged(nameof(HasMonthRows));
        // Reapplies the previous pick. If that month has dropped out of MonthRows, PickListMonth
        // falls back to 0.
        PickListMonth(PickedListYm);
    }

    /// <summary>0은 최근 12개월 전체.</summary>
    public void PickListMonth(int ym)
    {
        // Any ym not present among MonthRows, including 0, resolves to 0, which means all months.
        PickedListYm = MonthRows.Any(r => r.Ym == ym) ? ym : 0;

        foreach (var row in MonthRows)
            row.IsPicked = row.Ym == PickedListYm;

        ListRows.Clear();

        foreach (var e in ListSource())
            ListRows.Add(new HistoryRow(e));

        OnPropertyChanged(nameof(HasListRows));
        RefreshHead();
    }

    /// <summary>
    /// Sunday is 0 in DayOfWeek, matching WeekdayNames starting at "일", so lead counts the padding
    /// cells before the first. Weeks is the ceiling of (lead+days)/7: a month starting Saturday
    /// with 31 days gives (6+31+6)/7 = 6, and a 28-day month starting Sunday gives 4.
    /// </summary>
    private void BuildCalendar()
    {
        Days.Clear();
        var first = _month;
        var lead = (int)first.DayOfWeek;
        var days = DateTime.DaysInMonth(first.Year, first.Month);
        Weeks = (lead + days + 6) / 7;
        // Lookups use midnight cell dates, so entry Day values must carry no time part to match.
        var byDay = _monthEntries.GroupBy(e => e.Day).ToDictionary(g => g.Key, g => g.OrderBy(e => e.CompletedAt).ToList());

        for (var i = 0; i < Weeks * 7; i++)
        {
            var d = first.AddDays(i - lead);
            var inMonth = d.Month == first.Month;
            byDay.TryGetValue(d, out var list);
            // Padding cells outside the month show no count or dots. Count holds every entry, but
            // only the first DotsPerDay by CompletedAt get dots, so a day with 10 entries shows 8.
            Days.Add(new HistoryDayCell
            {
                Date = d,
                IsInMonth = inMonth,
                IsToday = d == _today,
                IsFuture = d > _today,
                Count = inMonth ? (list?.Count ?? 0) : 0,
                Dots = inMonth && list != null
                    ? list.Take(DotsPerDay).Select(e => new HistoryDot(AreaColors.Brush(e.ModuleName))).ToList()
                    : new List<HistoryDot>()
            });
        }
    }

    /// <summary>
    /// Levels rank the distinct group sizes in descending order, and equal counts share a shade.
    /// Counts 5, 5, 3 and 1 give levels [5,3,1], so both 5s use StudentPtSplit1 and 3 uses Split2.
    /// Levels beyond Shades-1 reuse the last shade. Split width follows each area's share of all
    /// entries and never drops below MinSplit.
    /// </summary>
    private void BuildAreas()
    {
        AreaRows.Clear();
        AreaSplits.Clear();

        var groups = _monthEntries
            .GroupBy(e => e.ModuleName)
            .ToList();
        var total = Math.Max(1, _monthEntries.Count);
        var layout = HistoryAreaRow.LayoutFor(groups.Count);
        var levels = groups.Select(g => g.Count()).Distinct().OrderByDescending(c => c).ToList();
        var rows = groups.Select(g =>
        {
            // Entries without a score are excluded. Math.Round rounds halves to even, so an
            // average of 82.5 shows as 82.
            var scores = g.Where(e => e.Score.HasValue).Select(e => e.Score!.Value).ToList();
            var last = g.OrderByDescending(e => e.CompletedAt).First();
            var level = levels.IndexOf(g.Count());
            return (
                key: g.Key,
                row: new HistoryAreaRow
                {
                    AreaName = AreaName(g.First()),
                    AreaBrush = AreaColors.Brush(g.Key),
                    Count = g.Count(),
                    Average = scores.Count > 0 ? (int?)Math.Round(scores.Average()) : null,
                    Best = scores.Count > 0 ? scores.Max() : null,
                    LastText = last.Day.ToString("M월 d일 (ddd)", Ko),
                    SplitFill = AreaColors.Resource($"StudentPtSplit{Math.Min(level, HistoryAreaRow.Shades - 1) + 1}"),
                    SplitWidth = Math.Max(HistoryAreaRow.MinSplit, HistoryAreaRow.SplitTrack * g.Count() / total),
                    SlotWidth = layout.Item1,
                    BarWidth = layout.Item2,
                    ScoreSize = layout.Item3,
                    NameSize = layout.Item4
                });
        }).ToList();

        // 원형 배치는 카탈로그 표시 순서.
        foreach (var r in ModuleCatalog.SortByOrder(rows, r => r.key))
            AreaRows.Add(r.row);

        // 조각 그림은 눈을 도와줄 뿐이다. 비중 큰 조각을 앞에 둔다.
        foreach (var r in rows.OrderByDescending(r => r.row.Count).ThenBy(r => ModuleCatalog.IndexOf(r.key)))
            AreaSplits.Add(r.row);

        // Counts every entry in the month, scored or not.
        AreaTotalText = $"{_monthEntries.Count}회";
        OnPropertyChanged(nameof(HasAreaRows));
    }

    /// <summary>범례 — 영역 이름과 영역 색.</summary>
    private void BuildLegend()
    {
        // Ordered by catalog position; each name comes from the first month entry of that module.
        Legend.Clear();

        foreach (var m in ModuleCatalog.SortByOrder(_monthEntries.Select(e => e.ModuleName).Distinct(), m => m))
            Legend.Add(new HistoryLegendItem(AreaName(_monthEntries.First(e => e.ModuleName == m)), AreaColors.Brush(m)));

        OnPropertyChanged(nameof(HasLegend));
    }

    /// <summary>
    /// Filters the newest-first recent entries by the picked year-month key, or returns them all
    /// for 0.
    /// </summary>
    private IEnumerable<StudentHistoryEntry> ListSource()
    {
        if (PickedListYm != 0)
            return _recentEntries.Where(e => e.Day.Year * 100 + e.Day.Month == PickedListYm);

        return _recentEntries;
    }

    /// <summary>
    /// The list title carries the picked month, decoded from year*100+month back into a date.
    /// </summary>
    private void RefreshHead()
    {
        RightTitle = SelectedMenu switch
        {
            MenuList when PickedListYm != 0 => MonthTitle(new DateTime(PickedListYm / 100, PickedListYm % 100, 1)) + " 학습 기록",
            MenuList => "전체 학습 기록",
            MenuArea => "영역별 성적 분석",
            MenuHomework => "숙제 정답",
            _ => "학습 현황"
        };
    }

    /// <summary>
    /// Rebuilds every item so badges stay current. The list badge appears only after the recent
    /// data has loaded, and the homework badge counts open sheets.
    /// </summary>
    private void RefreshMenu()
    {
        var rows = new[]
        {
            (MenuCalendar, "학습 현황", $"{_month.Month}월", "teal",   "Calendar"),
            (MenuList,     "전체 학습 기록", _recentLoaded ? $"{_recentEntries.Count:N0}회" : "", "blue", "List"),
            (MenuArea,     "영역별 성적 분석", AreaRows.Count > 0 ? $"{AreaRows.Count}개 영역" : "", "violet", "Chart"),
            (MenuHomework, "숙제 정답", OpenAnswerCount > 0 ? $"{OpenAnswerCount}장" : "", "gold", "Document")
        };

        MenuItems.Clear();

        foreach (var (key, label, badge, tone, icon) in rows)
        {
            MenuItems.Add(new HistoryMenuItem
            {
                Key = key,
                Label = label,
                Badge = badge,
                Tone = tone,
                IconKey = icon,
                IsOn = key == SelectedMenu
            });
        }

        OnPropertyChanged(nameof(CurrentMenu));
    }

    /// <summary>
    /// Drops the day and the time, keeping the first of the month at midnight.
    /// </summary>
    private static DateTime FirstOf(DateTime d) => new(d.Year, d.Month, 1);

    private static string MonthTitle(DateTime d) => d.ToString("yyyy년 M월", Ko);

    /// <summary>
    /// Uses HintText when it is non-empty, otherwise the module name.
    /// </summary>
    internal static string AreaName(StudentHistoryEntry e) => e.HintText.Length > 0 ? e.HintText : e.ModuleName;

    // ---------------- 숙제 정답 ----------------

    /// <summary>날짜로 붙은 카드를 그린다. 서버가 준 열림 여부를 그대로 쓴다 — 학생이 여는 것이 아니다.</summary>
    public void ShowHomework(HomeworkAnswerMonth month, DateTime? select = null)
    {
        // The cache is tagged with the current Month rather than the argument, and cards are
        // filtered by Month too. Callers therefore set Month first, as LoadMonthAsync does through
        // ShowMonth.
        _homeworkMonth = month;
        _homeworkLoadedFor = Month;
        // Keeps cards that have sheets and a parseable date inside Month. ToDictionary throws if
        // two kept cards share a date string.
        var sheets = month.Days.Where(d =>
            d.Sheets.Count > 0 && TryDate(d.Date, out var when) && when >= Month && when < Month.AddMonths(1)).ToList();
        var byDate = sheets.ToDictionary(d => d.Date);

        HomeworkDays.Clear();

        var lead = (int)Month.DayOfWeek;
        var days = DateTime.DaysInMonth(Month.Year, Month.Month);
        Weeks = (lead + days + 6) / 7;

        for (var i = 0; i < Weeks * 7; i++)
        {
            var d = Month.AddDays(i - lead);
            var inMonth = d.Month == Month.Month;
            // Cells are matched to cards by their invariant "yyyy-MM-dd" key, not by DateTime.
            byDate.TryGetValue(DateKey(d), out var card);

            HomeworkDays.Add(new HistoryDayCell
            {
                Date = d,
                IsInMonth = inMonth,
                IsToday = d == _today,
                IsFuture = d > _today,
                PaperState = inMonth && card != null ? PaperStateOf(card) : "",
                PaperCount = inMonth && card != null ? card.Sheets.Count : 0
            });
        }

        // 지금 올려다볼 수 있는 정답. 가장 최근의 것을 먼저 펼친다.
        var open = sheets.Where(d => d.IsOpen).OrderBy(d => d.Date).ToList();
        // Open cards are sorted oldest first, so the caption lists dates in ascending order while
        // the pick below uses the last one, the most recent.
        OpenAnswerCount = open.Sum(d => d.Sheets.Count);
        OpenAnswerCaption = open.Count > 0
            ? string.Join(" · ", open.Select(d => Parse(d.Date).ToString("M월 d일", Ko))) + " 숙제"
            : "지금 볼 수 있는 정답이 없어요";

        // The day to show is chosen in this order: the explicit selection, else the latest open
        // card, else the latest card (the date strings sort chronologically), else today in the
        // current month, else the first.
        var pick = select != null ? select.Value.Date : open.Count > 0 ? Parse(open[^1].Date) : sheets.Count > 0 ? Parse(sheets.Max(d => d.Date)) : Month == FirstOf(_today) ? _today : Month;
        PickHomeworkDay(pick);
        RefreshMenu();
    }

    /// <summary>
    /// Each pick closes any open answer view, so answers from another day never stay on screen.
    /// </summary>
    public void PickHomeworkDay(DateTime day)
    {
        HomeworkDay = day.Date;

        foreach (var c in HomeworkDays)
            c.IsSelected = c.Date == HomeworkDay;

        var card = HomeworkDayOf(HomeworkDay);

        HomeworkSheets.Clear();

        if (card != null)
        {
            foreach (var sheet in card.Sheets)
                HomeworkSheets.Add(new HomeworkSheetRow(sheet, card.IsOpen));
        }

        OnPropertyChanged(nameof(HasHomeworkSheets));
        // True only for an open card with sheets, which is the same test OpenAnswers applies.
        HomeworkIsOpen = card != null && card.IsOpen && card.Sheets.Count > 0;
        HomeworkDayTitle = HomeworkDay.ToString("M월 d일 dddd", Ko) + (HomeworkDay == _today ? " · 오늘" : "");
        // The due date is shown only when it is exactly ten characters and parses as yyyy-MM-dd.
        HomeworkDaySub = card != null
            ? $"종이 숙제 {card.Sheets.Count}장" + (card.DueDate != null && card.DueDate.Length == 10 && TryDate(card.DueDate, out var d) ? " · 기한 " + d.ToString("M월 d일 (ddd)", Ko) : "")
            : "종이 숙제가 없는 날";
        HomeworkNote = HomeworkNoteOf(card);
        CloseAnswers();
    }

    /// <summary>정답지 전체를 펼친다.</summary>
    public void OpenAnswers()
    {
        // Returns silently when the selected day has no open card with sheets, so the command
        // cannot open an empty view.
        var card = HomeworkDayOf(HomeworkDay);

        if (card == null || !card.IsOpen || card.Sheets.Count == 0)
            return;

        AnswerTabs.Clear();

        foreach (var sheet in card.Sheets)
            AnswerTabs.Add(new HomeworkAnswerTab(sheet));

        OnPropertyChanged(nameof(HasAnswerTabs));
        ShowAnswers = true;
        PickAnswerTab(AnswerTabs.FirstOrDefault());
    }

    /// <summary>
    /// Resets the tabs, rows and title together, so a later OpenAnswers starts clean.
    /// </summary>
    public void CloseAnswers()
    {
        ShowAnswers = false;
        AnswerTabs.Clear();
        AnswerRows.Clear();
        AnswerTitle = "";
        OnPropertyChanged(nameof(HasAnswerTabs));
        OnPropertyChanged(nameof(HasAnswerRows));
    }

    /// <summary>
    /// A null tab turns every tab off and clears the rows and title.
    /// </summary>
    public void PickAnswerTab(HomeworkAnswerTab? tab)
    {
        foreach (var t in AnswerTabs)
            t.IsOn = t == tab;

        AnswerRows.Clear();

        if (tab != null)
        {
            foreach (var line in tab.Sheet.Lines)
                AnswerRows.Add(new HomeworkAnswerRow(line));
        }

        OnPropertyChanged(nameof(HasAnswerRows));
        AnswerTitle = tab?.Title ?? "";
    }

    /// <summary>
    /// Searches every card in the loaded month, including ones outside Month, and ignores cards
    /// with no sheets.
    /// </summary>
    private HomeworkAnswerDay? HomeworkDayOf(DateTime day)
    {
        var key = DateKey(day);
        return _homeworkMonth?.Days.FirstOrDefault(d => d.Date == key && d.Sheets.Count > 0);
    }

    /// <summary>
    /// Ordinal comparison of yyyy-MM-dd strings matches date order. A card that is not open is
    /// "past" from its opening day onward and "lock" before it.
    /// </summary>
    private string PaperStateOf(HomeworkAnswerDay d)
    {
        if (d.IsOpen)
            return "open";
        return string.CompareOrdinal(DateKey(_today), OpensOn(d)) >= 0 ? "past" : "lock";
    }

    /// <summary>정답이 열리는 날. 기한을 모르면 주어진 날 다음 날로 본다.</summary>
    private static string OpensOn(HomeworkAnswerDay d) =>
        d.DueDate != null && d.DueDate.Length == 10 ? d.DueDate : HomeworkCheckRule.AddDays(d.Date, 1);

    /// <summary>
    /// A card that is not open shows its opening date only while today is before it and the date
    /// parses; otherwise the closed message is shown.
    /// </summary>
    private string HomeworkNoteOf(HomeworkAnswerDay? d)
    {
        if (d == null || d.Sheets.Count == 0)
            return "";
        if (d.IsOpen)
            return "종이에 채점하고 선생님께 보여 주세요.";
        var opensOn = OpensOn(d);
        return string.CompareOrdinal(DateKey(_today), opensOn) < 0 && TryDate(opensOn, out var when)
            ? "정답은 " + when.ToString("M월 d일 (ddd)", Ko) + "부터 볼 수 있어요." : "14일이 지나 정답이 닫혔어요.";
    }

    /// <summary>
    /// Invariant culture keeps the digits and separators fixed, so these keys compare and match
    /// reliably.
    /// </summary>
    private static string DateKey(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static bool TryDate(string s, out DateTime d) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// <summary>
    /// Returns DateTime.MinValue when the string does not parse.
    /// </summary>
    private static DateTime Parse(string s) => TryDate(s, out var d) ? d : DateTime.MinValue;

    /// <summary>
    /// Shows "-" when no entry has a score. The `:0` format prints the rounded average with no
    /// decimals.
    /// </summary>
    private static string AverageText(IEnumerable<StudentHistoryEntry> list)
    {
        var scores = list.Where(e => e.Score.HasValue).Select(e => e.Score!.Value).ToList();
        return scores.Count > 0 ? $"{Math.Round(scores.Average()):0}점" : "-";

    }

    /// <summary>
    /// A null score gives "none", 80 and above gives "pass", and everything else, negatives
    /// included, gives "low".
    /// </summary>
    public static string ToneOf(int? score) => score switch
    {
        null => "none",
        >= 80 => "pass",
        _ => "low"
    };
}
