/*
 * Drives a WPF student points screen: a left menu with six views (all logs, one month's logs,
 * class rank, academy rank, hall of fame, policy) and a right panel that shows the selected view.
 * Commands change SelectedMenu or Ym, then LoadMenuAsync fetches data from PointsApiClient and
 * hands it to the Show* methods, which rebuild the observable collections and raise change
 * notifications for the derived properties. Every load increments the shared _loadSeq counter, so
 * a result that arrives after a newer load has started is dropped, and only the newest load clears
 * IsLoading. InitializeAsync must run first: it sets the student id that every API call uses.
 * Student photos are fetched separately and cached per student.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Resources;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Points;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using static Selmelin.Learning.Kit.Resources.BoardFormat;

namespace Selmelin.Learning.Points.ViewModels;

public class PointsViewModel : BaseViewModel
{
    /// <summary>
    /// These keys are the values SelectedMenu holds and the cases matched in RightTitle,
    /// LoadMenuAsync, ToneOf, IconOf and RefreshMenu. An unknown key falls to the default arms
    /// (policy title, slate, Info) and makes LoadMenuAsync fetch nothing.
    /// </summary>
    public const string MenuAll = "ALL";
    public const string MenuMonth = "MONTH";
    public const string MenuClassRank = "CLASS_RANK";
    public const string MenuAcademyRank = "ACADEMY_RANK";
    public const string MenuHall = "HALL";
    public const string MenuPolicy = "POLICY";

    /// <summary>
    /// Multiplies a per-score policy weight into the full-marks figure in ShowPolicy, so a weight
    /// of 3 shows "300 pt".
    /// </summary>
    public const int ChestSize = 100;

    private readonly PointsApiClient _api;
    private readonly IStudentHost _host;
    private string _studentName = "";
    private int _studentId;
    private int _myClassId;
    private int _totalPoints;
    private int _thisMonthPoints;
    private bool _isOffline;
    private bool _isLoading;
    /// <summary>
    /// Year and month packed as year * 100 + month: Ym / 100 gives the year and Ym % 100 the month.
    /// </summary>
    private int _ym;
    /// <summary>
    /// Month picked in the all-logs month list; 0 means no month, so the full log is shown.
    /// </summary>
    private int _pickedYm;
    private PointRankRow? _myRank;
    private bool _rankAwarded;
    /// <summary>
    /// Index into HallMonths, which is sorted newest first, so 0 is the latest month and larger
    /// indexes are older.
    /// </summary>
    private int _hallIndex;
    /// <summary>
    /// Generation counter shared by every load; each load keeps its own copy and compares it after
    /// each await to tell whether a newer load has superseded it.
    /// </summary>
    private int _loadSeq;

    public string StudentName { get => _studentName; private set => SetProperty(ref _studentName, value); }

    /// <summary>누적 총점.</summary>
    public int TotalPoints
    {
        get => _totalPoints;
        private set
        {
            // The ALL menu badge shows the total, so the menu is rebuilt whenever the total
            // changes.
            SetProperty(ref _totalPoints, value);
            OnPropertyChanged(nameof(TotalNumberText));
            RefreshMenu();
        }
    }

    public string TotalNumberText => $"{TotalPoints:N0}";

    public int ThisMonthPoints
    {
        get => _thisMonthPoints;
        // Rebuilds the menu because the MONTH row's badge shows this value.
        private set { SetProperty(ref _thisMonthPoints, value); RefreshMenu(); }
    }
    public bool IsOffline { get => _isOffline; private set => SetProperty(ref _isOffline, value); }
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    // ── 왼쪽 메뉴 ──
    public ObservableCollection<PointMenuItem> MenuItems { get; } = [];

    /// <summary>
    /// Immutable menu row; RefreshMenu replaces every row instead of editing one, which is how IsOn
    /// moves to a new selection.
    /// </summary>
    public class PointMenuItem
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        public string Badge { get; init; } = "";
        public string Tone { get; init; } = "";
        public string IconKey { get; init; } = "";
        public bool IsOn { get; init; }
    }

    private string _selectedMenu = MenuAll;

    public string SelectedMenu
    {
        get => _selectedMenu;
        private set
        {
            // Every Is* flag, the title, the pin, the empty text and the nav state derive from the
            // selection, so each one is raised here, and the menu is rebuilt to move IsOn.
            SetProperty(ref _selectedMenu, value);
            OnPropertyChanged(nameof(IsAll));
            OnPropertyChanged(nameof(IsMonth));
            OnPropertyChanged(nameof(IsLogs));
            OnPropertyChanged(nameof(IsClassRank));
            OnPropertyChanged(nameof(IsAcademyRank));
            OnPropertyChanged(nameof(IsRank));
            OnPropertyChanged(nameof(IsHall));
            OnPropertyChanged(nameof(IsPolicy));
            OnPropertyChanged(nameof(RightTitle));
            OnPropertyChanged(nameof(ShowMyPin));
            OnPropertyChanged(nameof(EmptyLogText));
            RaiseNav();
            RefreshMenu();
        }
    }

    // 패널 한 벌에 모든 메뉴를 밀어 넣는 대신 메뉴마다 전용 화면을 둔다.
    public bool IsAll => SelectedMenu == MenuAll;
    public bool IsMonth => SelectedMenu == MenuMonth;
    /// <summary>
    /// The all view and the month view share the same log list layout.
    /// </summary>
    public bool IsLogs => IsAll || IsMonth;
    public bool IsClassRank => SelectedMenu == MenuClassRank;
    public bool IsAcademyRank => SelectedMenu == MenuAcademyRank;
    public bool IsRank => IsClassRank || IsAcademyRank;
    public bool IsHall => SelectedMenu == MenuHall;
    public bool IsPolicy => SelectedMenu == MenuPolicy;

    /// <summary>
    /// Null when SelectedMenu matches none of the six menu keys.
    /// </summary>
    public PointMenuItem? CurrentMenu =>
        MenuItems.FirstOrDefault(m => m.IsOn);

    public int Ym
    {
        get => _ym;
        private set
        {
            // Month labels appear in the title, the nav label and the menu rows, and
            // NextMonthCommand's CanExecute compares Ym with the current month, so all of these
            // are refreshed.
            SetProperty(ref _ym, value);
            OnPropertyChanged(nameof(MonthLabel));
            OnPropertyChanged(nameof(MonthLongLabel));
            OnPropertyChanged(nameof(RightTitle));
            RaiseNav();
            RefreshMenu();
        }
    }

    public string MonthLabel => $"{Ym % 100}월";
    public string MonthLongLabel => $"{Ym / 100}년 {Ym % 100}월";

    /// <summary>오른쪽 패널 제목.</summary>
    public string RightTitle => SelectedMenu switch
    {
        MenuAll         => "전체 포인트 획득 현황",
        MenuMonth       => $"{MonthLongLabel} 포인트 획득 현황",
        MenuClassRank   => $"{MonthLongLabel} 우리 반 순위" + (string.IsNullOrEmpty(ClassName) ? "" : $" — {ClassName}"),
        MenuAcademyRank => $"{MonthLongLabel} 학원 순위",
        MenuHall        => "명예의 전당",
        _               => "포인트 정책",
    };

    /// <summary>
    /// In the hall view the arrows page through HallMonths, so they show only when at least one
    /// month exists.
    /// </summary>
    public bool ShowMonthNav => IsMonth || IsRank || (IsHall && HasHall);
    /// <summary>
    /// Outside the hall the arrows move Ym; inside it they move between hall pages, so the label
    /// follows whichever one is active.
    /// </summary>
    public string NavLabel => !IsHall ? MonthLongLabel : CurrentHall?.Title ?? "";
    public bool ShowAwardedBadge => IsRank && RankAwarded;

    /// <summary>
    /// The null-conditional calls let this run before the constructor has assigned the commands.
    /// </summary>
    private void RaiseNav()
    {
        OnPropertyChanged(nameof(ShowMonthNav));
        OnPropertyChanged(nameof(NavLabel));
        OnPropertyChanged(nameof(ShowAwardedBadge));
        PrevMonthCommand?.RaiseCanExecuteChanged();
        NextMonthCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Raised by hand in ShowMonths, because the collection changes do not notify this property.
    /// </summary>
    public bool HasMonthRows => MonthRows.Count > 0;

    // ── 누적 포인트 기록 ──
    public ObservableCollection<PointMonthRow> MonthRows { get; } = [];

    /// <summary>고른 연월. 0은 전체.</summary>
    public int PickedYm
    {
        get => _pickedYm;
        private set => SetProperty(ref _pickedYm, value);
    }

    /// <summary>
    /// These log summaries are computed on demand and raised by hand at the end of ShowLogs.
    /// </summary>
    public bool HasShownLogs => ShownLogs.Count > 0;
    public string LogCountText => $"{ShownLogs.Count:N0}건";

    /// <summary>받은 것과 깎인 것을 합한다.</summary>
    public string LogSumText => Signed(ShownLogs.Sum(l => l.Points)) + " pt";

    /// <summary>
    /// The generic "points pile up here" message appears only in the all view with no month picked;
    /// any other empty log list reads as an empty month.
    /// </summary>
    public string EmptyLogText =>
        IsAll && PickedYm == 0 ? "학습을 마치면 포인트가 여기에 쌓여요" : "이 달에는 아직 포인트가 없어요";

    public ObservableCollection<PointLogRow> ShownLogs { get; } = [];

    public ObservableCollection<PointSplitPart> Split { get; } = [];

    /// <summary>
    /// One segment of the per-area bar built from positive log points.
    /// </summary>
    public class PointSplitPart
    {
        /// <summary>
        /// Shade indexes run 0 to 5 and map to the resources StudentPtSplit1 to StudentPtSplit6.
        /// </summary>
        public const int Shades = 6;
        /// <summary>
        /// Total width units the segments share.
        /// </summary>
        private const double Track = 1000d;
        private const double MinWidth = 8d;

        /// <summary>
        /// Proportional share of the track: 250 points out of 1000 gives 250. The caller must pass
        /// a nonzero sum.
        /// </summary>
        internal static double Width(int points, int sum) => Track * points / sum;

        /// <summary>폭이 8 미만인 칸을 8로 올리고, 그 몫을 나머지 칸에서만 뺀다.</summary>
        internal static void FitWidths(IList<PointSplitPart> parts)
        {
            // Widths 990, 5, 5 trace as: two small parts, otherOldSum 990, otherTarget 1000 - 16 =
            // 984. The small parts become 8 and the large part becomes 990 * 984 / 990 = 984, so
            // the total stays 1000. If no part reaches 8, every part becomes 8 and the total can
            // fall short of the track.
            if (parts.Count == 0) return;
            List<PointSplitPart> small = parts.Where(p => p.BarWidth < MinWidth).ToList();
            double otherOldSum = parts.Where(p => p.BarWidth >= MinWidth).Sum(p => p.BarWidth);
            double otherTarget = Track - small.Count * MinWidth;
            foreach (PointSplitPart p in parts)
                p.BarWidth = p.BarWidth < MinWidth || otherOldSum <= 0
                    ? MinWidth
                    : p.BarWidth * otherTarget / otherOldSum;
        }

        public PointSplitPart(string name, int points, double width, int shade)
        {
            Name = name; Points = points; BarWidth = width; Shade = shade;
            // Shade 0 selects StudentPtSplit1, so the key is offset by one.
            Fill = AreaColors.Resource($"StudentPtSplit{shade + 1}");
        }
        public string Name { get; }
        public int Points { get; }
        public string PointsText => $"{Points:N0} pt";
        public int Shade { get; }
        public Brush Fill { get; }
        public double BarWidth { get; private set; }
    }

    /// <summary>
    /// Derives from BaseViewModel so a change to IsPicked notifies the view.
    /// </summary>
    public class PointMonthRow : BaseViewModel
    {
        public PointMonthRow(PointMonthDto d, int max)
        {
            Ym = d.Ym;
            Points = d.Points;
            // Bar fraction of the largest month: 100 of a maximum of 400 gives 0.25. A positive
            // month below 4% is raised to 0.04 so it stays visible, and zero or negative months
            // get 0. RestStar fills the rest so the two star columns sum to 1, and the max of 1
            // keeps a zero maximum from dividing by zero.
            double star = Math.Max(0, d.Points) / (double)Math.Max(1, max);
            star = d.Points > 0 ? Math.Max(0.04, star) : 0;
            BarStar = new GridLength(star, GridUnitType.Star);
            RestStar = new GridLength(1 - star, GridUnitType.Star);
        }
        public int Ym { get; }
        public int Points { get; }
        public string Title => $"{Ym / 100}년 {Ym % 100}월";
        public string PointsText => $"{Points:N0} pt";
        public GridLength BarStar { get; }
        public GridLength RestStar { get; }
        private bool _isPicked;
        public bool IsPicked { get => _isPicked; set => SetProperty(ref _isPicked, value); }
    }

    public class PointLogRow
    {
        public PointLogRow(PointLogDto d)
        {
            Points = d.Points;
            Reason = d.ReasonText;
            // This label is also the grouping key for the split bar in ShowLogs.
            AreaName = AreaLabel(d.AreaCode, d.PointType, d.TeacherName);
            AreaBrush = AreaColors.Brush(d.AreaCode, d.PointType);
            // If CreatedAt does not parse as a DateTime, the raw string is shown as-is instead of
            // the RowDate format.
            DateText = DateTime.TryParse(d.CreatedAt, out DateTime t) ? RowDate(t) : d.CreatedAt;
        }
        public int Points { get; }
        public bool IsMinus => Points < 0;
        public string PointsText => Signed(Points);
        public string Reason { get; }
        public string AreaName { get; }
        public Brush AreaBrush { get; }
        public string DateText { get; }

        /// <summary>
        /// Teacher-granted points are labelled by the teacher's name, or a generic teacher label
        /// when the name is empty. Other points map known area codes to labels, and any other code
        /// is passed to ModuleCatalog.Label.
        /// </summary>
        private static string AreaLabel(string area, string type, string teacher) => type == "teacher"
            ? (string.IsNullOrEmpty(teacher) ? "선생님" : teacher + " 선생님")
            : area switch
            {
                "WORD"            => "단어",
                "VOCAPHONICS"     => "파닉스 단어",
                "PHONICS"         => "파닉스",
                "PHONICS_FINAL"   => "파닉스 파이널",
                "GRAMMAR"         => "문법",
                "SYNTAX"          => "구문",
                "READING"         => "리딩",
                "WRITING"         => "영작",
                "SPEAKING"        => "말하기",
                "LISTENING"       => "듣기",
                "GAME_BOMB"       => "단어 폭탄",
                "GAME_MOLE"       => "파닉스 두더지",
                _                 => ModuleCatalog.Label(area),
            };
    }

    // ── 반 순위 ──
    public HallGroup RankPodium { get; private set; } = new();
    /// <summary>
    /// Ranks after the podium, that is, every row with a rank above 3.
    /// </summary>
    public ObservableCollection<PointRankRow> RestRanks { get; } = [];
    public bool HasRanks => RankPodium.Entries.Count + RestRanks.Count > 0;
    public bool HasRestRanks => RestRanks.Count > 0;
    public PointRankRow? MyRank
    {
        get => _myRank;
        private set { SetProperty(ref _myRank, value); OnPropertyChanged(nameof(ShowMyPin)); }
    }

    /// <summary>
    /// The personal pin appears only on the academy ranking.
    /// </summary>
    public bool ShowMyPin => IsAcademyRank && MyRank != null;

    private string _className = "";
    /// <summary>
    /// The class name is part of the class-rank RightTitle, so that title is raised too.
    /// </summary>
    public string ClassName { get => _className; private set { SetProperty(ref _className, value); OnPropertyChanged(nameof(RightTitle)); } }
    public bool RankAwarded { get => _rankAwarded; private set { SetProperty(ref _rankAwarded, value); OnPropertyChanged(nameof(ShowAwardedBadge)); } }

    public class PointRankRow
    {
        public PointRankRow(PointRankDto d)
        {
            Rank = d.Rank;
            StudentName = d.StudentName;
            ClassName = d.ClassName;
            Points = d.Points;
            IsMe = d.IsMe;
        }
        public int Rank { get; }
        public string RankText => $"{Rank}등";
        public string StudentName { get; }
        public string ClassName { get; }
        public int Points { get; }
        public string PointsText => $"{Points:N0}";
        public bool IsMe { get; }
    }

    public RelayCommand<string> SelectMenuCommand { get; }
    public RelayCommand<PointMonthRow> PickMonthCommand { get; }
    public RelayCommand PrevMonthCommand { get; }
    public RelayCommand NextMonthCommand { get; }
    public RelayCommand BackCommand { get; }

    public PointsViewModel(PointsApiClient api, IStudentHost host)
    {
        _api = api;
        _host = host;

        // Empty keys are ignored. The selection changes first so LoadMenuAsync takes the matching
        // branch.
        SelectMenuCommand = new RelayCommand<string>(async key =>
        {
            if (string.IsNullOrEmpty(key)) return;
            SelectedMenu = key;
            await LoadMenuAsync();
        });

        // Picking a month reloads only the log list; the month rows stay and only their highlight
        // moves.
        PickMonthCommand = new RelayCommand<PointMonthRow>(async row =>
        {
            if (row == null) return;
            // 같은 칸을 한 번 더 누르면 전체로 돌아온다.
            int picked = PickedYm == row.Ym ? 0 : row.Ym;
            // Moves the highlight before the fetch so the tap shows at once.
            PickMonth(picked);
            int seq = ++_loadSeq;
            IsLoading = true;
            try
            {
                var logs = await _api.GetLogAsync(_studentId, picked);
                // Takes its own sequence number, so a menu load or another pick started meanwhile
                // wins and this result is dropped.
                if (seq == _loadSeq) ShowLogs(logs);
            }
            finally { if (seq == _loadSeq) IsLoading = false; }
        });

        // In the hall, "previous" steps to a larger index, which is an older month. Outside the
        // hall it is always enabled and has no lower month bound.
        PrevMonthCommand = new RelayCommand(async () =>
        {
            if (IsHall) { MoveHall(+1); return; }   // '이전' = 더 옛날 달
            Ym = AddMonths(Ym, -1);
            await LoadMenuAsync();
        }, () => !IsHall || _hallIndex < HallMonths.Count - 1);

        // In the hall, "next" steps toward index 0, the newest month.
        NextMonthCommand = new RelayCommand(async () =>
        {
            if (IsHall) { MoveHall(-1); return; }   // '다음' = 더 새로운 달
            Ym = AddMonths(Ym, +1);
            await LoadMenuAsync();
        }, () => IsHall ? _hallIndex > 0 : Ym < ThisYm());
        // 다음 달은 이번 달을 넘기지 않는다.

        BackCommand = new RelayCommand(async () => await _host.GoDashboardAsync());
        // Sets the field directly, without the setter's notifications, and builds the menu once so
        // it is filled before InitializeAsync runs.
        _ym = ThisYm();
        RefreshMenu();
    }

    private static int ThisYm()
    {
        // Reads the date from AppClock, so the current month follows that clock rather than the
        // system clock directly.
        DateTime now = AppClock.TodayDate;
        return now.Year * 100 + now.Month;
    }

    private static int AddMonths(int ym, int n)
    {
        // Goes through DateTime so months roll over years: month 1 minus one gives month 12 of the
        // previous year. The month part must be 1 to 12, or the DateTime constructor throws.
        DateTime d = new DateTime(ym / 100, ym % 100, 1).AddMonths(n);
        return d.Year * 100 + d.Month;
    }

    /// <summary>
    /// Zero and positive values get a "+", and negatives keep their own minus sign, so 20 becomes
    /// "+20" and -10 becomes "-10".
    /// </summary>
    private static string Signed(int n) => (n >= 0 ? "+" : "") + n.ToString("N0");

    /// <summary>화면이 열릴 때: 요약을 먼저 보이고 현재 메뉴를 이어 채운다.</summary>
    public async Task InitializeAsync(string startMenu = MenuAll)
    {
        // Without a student nothing loads, and _studentId stays at its previous value.
        if (_host.StudentId <= 0) return;
        // The student id must be set before any API call, and Ym and SelectedMenu before
        // LoadMenuAsync so it takes the right branch.
        ShowStudent(_host.StudentId, _host.StudentName);
        Ym = ThisYm();
        SelectedMenu = startMenu;
        // LoadMenuAsync takes the next number, so once it starts, this outer finally no longer
        // matches and the inner load clears IsLoading.
        int seq = ++_loadSeq;
        IsLoading = true;
        try
        {
            PointSummaryDto? s = await _api.GetSummaryAsync(_studentId);
            // A null summary shows zeros and marks the screen offline.
            ShowSummary(s?.TotalPoints ?? 0, s?.MonthPoints ?? 0, s == null);
            await LoadMenuAsync();
        }
        finally { if (seq == _loadSeq) IsLoading = false; }
    }

    /// <summary>
    /// Fetches the data for the selected view and, after each await, returns early if a newer load
    /// has started, leaving the screen to that load.
    /// </summary>
    private async Task LoadMenuAsync()
    {
        int seq = ++_loadSeq;
        IsLoading = true;
        try
        {
            switch (SelectedMenu)
            {
                case MenuAll:
                    // Resetting first means ShowMonths highlights no row and the log list starts
                    // on the whole history.
                    PickMonth(0);   // 전체의 로그는 '전체' 줄에서 시작한다
                    var months = await _api.GetMonthsAsync(_studentId);
                    if (seq != _loadSeq) return;
                    ShowMonths(months);
                    var allLogs = await _api.GetLogAsync(_studentId, 0);
                    if (seq != _loadSeq) return;
                    ShowLogs(allLogs);
                    break;
                case MenuMonth:
                    var monthLogs = await _api.GetLogAsync(_studentId, Ym);
                    if (seq != _loadSeq) return;
                    ShowLogs(monthLogs);
                    break;
                case MenuClassRank:
                    var classRank = await _api.GetClassRankAsync(_studentId, Ym);
                    if (seq != _loadSeq) return;
                    await ShowRankAsync(classRank);
                    break;
                case MenuAcademyRank:
                    var academyRank = await _api.GetAcademyRankAsync(_studentId, Ym);
                    if (seq != _loadSeq) return;
                    await ShowRankAsync(academyRank);
                    break;
                case MenuHall:
                    // The class id can come from an earlier class-rank load through ShowRankAsync;
                    // otherwise the class-rank call with month 0 supplies it. If it stays 0, no
                    // class groups are built.
                    if (_myClassId <= 0)
                    {
                        PointRankListDto? meta = await _api.GetClassRankAsync(_studentId, 0);
                        _myClassId = meta?.ClassId ?? 0;
                    }
                    List<PointAwardDto> awards = await _api.GetAwardsAsync(24);
                    if (seq != _loadSeq) return;
                    await ShowHallAsync(awards, _myClassId);
                    break;
                case MenuPolicy:
                    var policy = await _api.GetPolicyAsync();
                    if (seq != _loadSeq) return;
                    ShowPolicy(policy);
                    break;
            }
        }
        finally { if (seq == _loadSeq) IsLoading = false; }
    }

    /// <summary>
    /// Changes the selection only; nothing is loaded.
    /// </summary>
    public void ShowMenu(string key) => SelectedMenu = key;

    public void ShowStudent(int studentId, string name)
    {
        _studentId = studentId;
        StudentName = name;
    }

    /// <summary>
    /// Offline is set first, so it is already current when the setters below rebuild the menu.
    /// </summary>
    public void ShowSummary(int total, int month, bool offline)
    {
        IsOffline = offline;
        TotalPoints = total;
        ThisMonthPoints = month;
    }

    public void ShowMonths(IEnumerable<PointMonthDto> months)
    {
        MonthRows.Clear();
        // Keeps the 12 newest months. DefaultIfEmpty keeps Max from throwing on an empty list, and
        // the floor of 1 matches PointMonthRow's own guard.
        List<PointMonthDto> rows = months.OrderByDescending(m => m.Ym).Take(12).ToList();
        int max = Math.Max(1, rows.Select(m => m.Points).DefaultIfEmpty(0).Max());
        foreach (PointMonthDto d in rows) MonthRows.Add(new PointMonthRow(d, max) { IsPicked = d.Ym == PickedYm });
        OnPropertyChanged(nameof(HasMonthRows));
    }

    /// <summary>
    /// Updates the highlight on rows that already exist; rows added later take it from PickedYm in
    /// ShowMonths.
    /// </summary>
    public void PickMonth(int ym)
    {
        PickedYm = ym;
        foreach (PointMonthRow r in MonthRows) r.IsPicked = r.Ym == ym;
        OnPropertyChanged(nameof(EmptyLogText));
    }

    /// <summary>
    /// Rebuilds the log rows, then the per-area split from those rows, then raises the summaries
    /// derived from ShownLogs.
    /// </summary>
    public void ShowLogs(IEnumerable<PointLogDto> logs)
    {
        ShownLogs.Clear();
        foreach (PointLogDto d in logs)
            ShownLogs.Add(new PointLogRow(d));

        // 영역 이름별 합계.
        Split.Clear();
        // Only positive entries count. Grouping by display label merges codes that share a label,
        // and ties on points are ordered by label so the order stays stable.
        List<(string Name, int Points)> groups = ShownLogs
            .Where(l => l.Points > 0)
            .GroupBy(l => l.AreaName)
            .Select(g => (g.Key, Points: g.Sum(x => x.Points)))
            .OrderByDescending(g => g.Points).ThenBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
        // The floor of 1 keeps Width from dividing by zero; with no positive logs the list is
        // empty anyway.
        int sum = Math.Max(1, groups.Sum(g => g.Points));
        // From the sixth group on, every segment shares the last shade, index 5.
        for (int i = 0; i < groups.Count; i++)
            Split.Add(new PointSplitPart(
                groups[i].Name, groups[i].Points,
                PointSplitPart.Width(groups[i].Points, sum), Math.Min(i, PointSplitPart.Shades - 1)));

        PointSplitPart.FitWidths(Split);   // 8 미만 칸이 여럿이면 Track(1000)을 넘지 않도록 맞춘다.
        
        OnPropertyChanged(nameof(HasShownLogs));
        OnPropertyChanged(nameof(LogCountText));
        OnPropertyChanged(nameof(LogSumText));
        OnPropertyChanged(nameof(EmptyLogText));
    }

    // -- 명예의 전당 --
    public ObservableCollection<HallMonth> HallMonths { get; } = [];
    public bool HasHall => HallMonths.Count > 0;

    /// <summary>
    /// Null when the index falls outside HallMonths, as it does when the list is empty.
    /// </summary>
    public HallMonth? CurrentHall => _hallIndex >= 0 && _hallIndex < HallMonths.Count ? HallMonths[_hallIndex] : null;

    /// <summary>
    /// Also stores null for students with no photo or an undecodable one, so those are not fetched
    /// again. Nothing here clears it.
    /// </summary>
    private readonly Dictionary<int, ImageSource?> _photoCache = [];

    /// <summary>
    /// Splits a ranking into podium entries (rank 3 or better, with photos) and plain rows, and
    /// records the class id and award flag.
    /// </summary>
    public async Task ShowRankAsync(PointRankListDto? r)
    {
        if (IsClassRank) ClassName = r?.ClassName ?? "";   // 학원 순위에는 자기 반 이름이 없다
        // Only a class-scoped result records the class id, which the hall view later uses to pick
        // out this student's class.
        if (r?.ClassId is > 0 && r.Scope == "class") _myClassId = r.ClassId;
        RankAwarded = r?.IsAwarded ?? false;
        List<PointRankDto> rows = r?.Rows ?? [];

        var podium = new HallGroup();
        RestRanks.Clear();
        // Photos load one at a time for each podium entry, so the podium appears only after all of
        // them finish.
        foreach (PointRankDto d in rows)
            if (d.Rank <= 3) podium.Entries.Add(await ToEntryAsync(d.Rank, d.StudentId, d.StudentName, d.Points, d.HasPhoto, d.IsMe));
            else RestRanks.Add(new PointRankRow(d));
        // The property has no notifying setter, so it is raised by hand below.
        RankPodium = podium;
        // Taken from all rows, so it also finds the student when they are on the podium.
        MyRank = rows.Where(d => d.IsMe).Select(d => new PointRankRow(d)).FirstOrDefault();
        OnPropertyChanged(nameof(RankPodium));
        OnPropertyChanged(nameof(HasRanks));
        OnPropertyChanged(nameof(HasRestRanks));
    }

    /// <summary>
    /// Builds one page per award month, newest first, with an academy group and, if present, this
    /// student's class group. A month is added even when neither group has entries.
    /// </summary>
    public async Task ShowHallAsync(IEnumerable<PointAwardDto> awards, int myClassId)
    {
        _myClassId = myClassId;
        HallMonths.Clear();
        foreach (var g in awards.GroupBy(a => a.Ym).OrderByDescending(g => g.Key))
        {
            // 그 달에 있는 명단만 보인다.
            var hm = new HallMonth { Ym = g.Key, Title = $"{g.Key / 100}년 {g.Key % 100}월" };

            var academy = new HallGroup { Title = "우리 학원" };
            foreach (PointAwardDto a in g.Where(a => a.Scope == "academy").OrderBy(a => a.Rank))
                academy.Entries.Add(await ToEntryAsync(a.Rank, a.StudentId, a.StudentName, a.Points, a.HasPhoto));
            if (academy.Entries.Count > 0) hm.Groups.Add(academy);

            // Class awards show only for the student's own class, and only when that class is
            // known.
            List<PointAwardDto> mine = g.Where(a => a.Scope == "class" && myClassId > 0 && a.ClassId == myClassId)
                .OrderBy(a => a.Rank).ToList();
            if (mine.Count > 0)
            {
                // The group title uses the first row's class name.
                var hg = new HallGroup { Title = $"우리 반 · {ClassTitle(mine[0].ClassName)}" };
                foreach (PointAwardDto a in mine)
                    hg.Entries.Add(await ToEntryAsync(a.Rank, a.StudentId, a.StudentName, a.Points, a.HasPhoto));
                hm.Groups.Add(hg);
            }
            HallMonths.Add(hm);
        }
        _hallIndex = 0;   // '최근'이 처음 장
        OnPropertyChanged(nameof(HasHall));
        OnPropertyChanged(nameof(CurrentHall));
        RaiseNav();
    }

    /// <summary>
    /// Steps past either end are ignored.
    /// </summary>
    private void MoveHall(int step)
    {
        int next = _hallIndex + step;
        if (next < 0 || next >= HallMonths.Count) return;
        _hallIndex = next;
        OnPropertyChanged(nameof(CurrentHall));
        RaiseNav();
    }

    /// <summary>
    /// Ranking rows pass isMe from the server. Hall calls omit it, so it is derived from the
    /// student id and is false when no student is set.
    /// </summary>
    private async Task<HallEntry> ToEntryAsync(int rank, int studentId, string name, int points,
        bool hasPhoto, bool? isMe = null)
    {
        var e = new HallEntry
        {
            Rank = rank,
            StudentName = name,
            Points = points,
            IsMe = isMe ?? (_studentId > 0 && studentId == _studentId),
            Initial = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1),
        };
        // Photos are fetched only for entries flagged as having one; the rest keep a null Photo
        // and show the initial instead.
        if (hasPhoto) e.Photo = await GetPhotoAsync(studentId);
        return e;
    }

    /// <summary>반 이름이 '반'으로 끝나지 않으면 ' 반'을 붙인다.</summary>
    private static string ClassTitle(string className)
    {
        // A null or blank name becomes "", which does not end in the class suffix, so it returns
        // the suffix alone with a leading space.
        string t = className?.Trim() ?? "";
        return t.EndsWith("반", StringComparison.Ordinal) ? t : $"{t} 반";
    }

    /// <summary>사진은 행과 따로 받아 학생별로 캐시한다.</summary>
    private async Task<ImageSource?> GetPhotoAsync(int studentId)
    {
        // Cache hits return at once, including cached nulls.
        if (_photoCache.TryGetValue(studentId, out ImageSource? cached)) return cached;
        ImageSource? img = null;
        var b = await _api.GetPhotoBytesAsync(studentId);
        if (b != null && b.Length > 0)
        {
            try
            {
                var bi = new BitmapImage();
                using (var ms = new MemoryStream(b))
                {
                    bi.BeginInit();
                    // OnLoad decodes during EndInit, so the stream can be disposed when the using
                    // block ends. Freeze makes the image immutable and usable across threads, and
                    // DecodePixelWidth decodes at width 200, keeping the aspect ratio.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.DecodePixelWidth = 200;
                    bi.EndInit();
                    bi.Freeze();
                    img = bi;
                }
            }
            catch { img = null; }
        }
        // A decode failure caches null as well.
        _photoCache[studentId] = img;
        return img;
    }

    public class HallMonth
    {
        public int Ym { get; set; }
        public string Title { get; set; } = "";
        public ObservableCollection<HallGroup> Groups { get; } = [];
    }

    public class HallGroup
    {
        public string Title { get; set; } = "";
        public ObservableCollection<HallEntry> Entries { get; } = [];
        /// <summary>2등-1등-3등 — 1등이 가운데에 선다. 넷째 이하는 순위순 그대로.</summary>
        public IReadOnlyList<HallEntry> Podium
        {
            get
            {
                // Ranks 1, 2, 3, 4 come out as 2, 1, 3, 4. A list with fewer than two entries is
                // returned sorted and otherwise unchanged.
                List<HallEntry> all = Entries.OrderBy(e => e.Rank).ToList();
                if (all.Count < 2) return all;
                return new List<HallEntry> { all[1], all[0] }.Concat(all.Skip(2)).ToList();
            }
        }
    }

    public class HallEntry
    {
        public int Rank { get; set; }
        public string StudentName { get; set; } = "";
        public string Initial { get; set; } = "";
        public int Points { get; set; }
        public string PointsText => $"{Points:N0} pt";
        public bool IsMe { get; set; }
        public ImageSource? Photo { get; set; }
        public bool HasPhoto => Photo != null;
        /// <summary>
        /// Rank 1 stands at 150, rank 2 at 110, and every other rank at 84.
        /// </summary>
        public double PodiumHeight => Rank switch { 1 => 150, 2 => 110, _ => 84 };
    }

    // ── 포인트 정책 ──
    public ObservableCollection<PolicyRow> PolicyRows { get; } = [];
    public bool HasPolicy => PolicyRows.Count > 0;

    /// <summary>
    /// "per_score" rows show a weight: for weight 3 they read "×3" and "300 pt", and weights of 2
    /// or more get the gold tone. Other rows show the description and a signed figure, so 10 reads
    /// "+10 pt" and -5 reads "-5 pt", with a retry note only when FromAttempt is 2 or more.
    /// </summary>
    public void ShowPolicy(IEnumerable<PointPolicyDto> rows)
    {
        PolicyRows.Clear();
        foreach (PointPolicyDto d in rows)
        {
            if (d.Unit == "per_score")
                PolicyRows.Add(new PolicyRow
                {
                    AreaName = d.AreaName,
                    AreaBrush = AreaColors.Brush(d.AreaCode, "learn"),
                    WeightText = $"×{d.Points}",
                    WeightTone = d.Points >= 2 ? "gold" : "blue",
                    HowText = $"시험 점수 × {d.Points}",
                    FullText = $"{ChestSize * d.Points:N0} pt",
                    RetryText = "최고점보다 오른 점수만",
                });
            else
                PolicyRows.Add(new PolicyRow
                {
                    AreaName = d.AreaName,
                    AreaBrush = AreaColors.Brush(d.AreaCode, "learn"),
                    HowText = d.Description,
                    FullText = (d.Points >= 0 ? "+" : "") + d.Points + " pt",
                    RetryText = d.FromAttempt >= 2 ? $"{d.FromAttempt}회부터" : "",
                });
        }
        OnPropertyChanged(nameof(HasPolicy));
    }

    public class PolicyRow
    {
        public string AreaName { get; set; } = "";
        public Brush? AreaBrush { get; set; }
        public string WeightText { get; set; } = "";
        public string WeightTone { get; set; } = "";
        /// <summary>
        /// True for every per-score row, since those always get a "×" weight, and false for the
        /// others.
        /// </summary>
        public bool HasWeight => WeightText.Length > 0;
        public string HowText { get; set; } = "";
        public string FullText { get; set; } = "";
        public string RetryText { get; set; } = "";
    }

    /// <summary>
    /// The class and academy rankings get their own tones; the policy view and any unknown key
    /// share slate.
    /// </summary>
    private static string ToneOf(string key) => key switch
    {
        MenuAll => "blue", MenuMonth => "teal", MenuClassRank => "violet",
        MenuAcademyRank => "coral", MenuHall => "gold", _ => "slate",
    };

    /// <summary>
    /// Both rankings share the chart icon; the policy view and any unknown key use Info.
    /// </summary>
    private static string IconOf(string key) => key switch
    {
        MenuAll => "List", MenuMonth => "Calendar",
        MenuClassRank or MenuAcademyRank => "Chart", MenuHall => "Trophy", _ => "Info",
    };

    /// <summary>메뉴 행마다의 제목·배지·색을 다시 채운다.</summary>
    private void RefreshMenu()
    {
        (string Key, string Label, string Badge)[] rows =
        {
            (MenuAll, "전체 포인트 획득 현황", $"{TotalPoints:N0}"),
            (MenuMonth, $"{MonthLabel} 포인트 획득 현황", Ym == ThisYm() ? Signed(ThisMonthPoints) : ""),
            (MenuClassRank, $"{MonthLabel} 우리 반 순위", ""),
            (MenuAcademyRank, $"{MonthLabel} 학원 순위", ""),
            (MenuHall, "명예의 전당", ""),
            (MenuPolicy, "포인트 정책", ""),
        };
        // Clears and refills all six rows on every call. The month badge is filled only when Ym is
        // the current month, because ThisMonthPoints covers the current month only.
        MenuItems.Clear();
        foreach ((string key, string label, string badge) in rows)
            MenuItems.Add(new PointMenuItem
            {
                Key = key, Label = label, Badge = badge,
                Tone = ToneOf(key), IconKey = IconOf(key), IsOn = key == SelectedMenu,
            });
        OnPropertyChanged(nameof(CurrentMenu));
    }
}
