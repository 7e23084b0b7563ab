/*
 * Builds the mock-exam shelf for one level. The constructor sorts the days, keeps one record per
 * day, finds the next unfinished day, opens the tab that holds it, then fills the shelf. Tabs call
 * back into the owner through PickTab, which moves the shared tab index, refreshes each tab's IsOn
 * and rebuilds the booklets. Unit tabs show twelve numbered slots, and days that are missing
 * appear as locked placeholders. Levels 9 and up add a real-exam tab after the unit tabs, and its
 * four books are always locked.
 */
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Shared.Academy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

/// <summary>전국모의고사 — 회차 서가. 레벨은 상단에서 고르고 회차는 12회씩 탭에 놓인다. 영역색은 [AreaBand]로 둔다.</summary>
public sealed class LibraryMockShelfViewModel : BaseViewModel
{
    private readonly int _level;
    private readonly int? _myLevel;
    private readonly IReadOnlyList<MocktestShelfDay> _days;
    private readonly IReadOnlyDictionary<int, MocktestDayRecord> _records;
    /// <summary>
    /// Called with the day number when an unlocked booklet is opened.
    /// </summary>
    private readonly Func<int, Task> _openDay;
    private IReadOnlyList<MockBooklet> _booklets = [];
    private string _shelfName = "";
    private string _shelfCount = "";
    // — 한 번에 12권씩 보이는 탭 몇 개로 묶는다. 탭은 적어도 네 개다.
    private int _tab;
    /// <summary>
    /// Count of unit tabs. The real tab, when present, sits at this index, and that is how
    /// IsRealTab recognises it.
    /// </summary>
    private int _unitTabs;
    /// <summary>
    /// With twelve slots per tab, the top row holds seven booklets and the bottom row holds the
    /// remaining five.
    /// </summary>
    public const int BookletsTopRow = 7;

    public LibraryMockShelfViewModel(int level, IReadOnlyList<MocktestShelfDay> days, IReadOnlyList<MocktestDayRecord> records,
        LibraryAreaBand areaBand,
        Func<int, Task> pickLevel, Func<int, Task> openDay, Action exit, Func<Task>? openLongSample = null, int? myLevel = null)
    {
        _level = level;
        _myLevel = myLevel;
        // Sorting keeps positions in step with tabs of twelve, and it makes NextDay the lowest
        // unfinished day number.
        _days = days.OrderBy(d => d.DayNo).ToList();
        // When records repeat a day number, only the first one in the given order is kept.
        _records = records.GroupBy(r => r.DayNo).ToDictionary(g => g.Key, g => g.First());
        _openDay = openDay;
        AreaBand = areaBand;
        ExitCommand = new RelayCommand(exit);

        IsDevLongSampleVisible = openLongSample != null;
        LongSampleCommand = new RelayCommand(() => openLongSample?.Invoke());

        // A chip is open only when its level has mock passages and, if the learner's level is
        // known, matches it. Its command does nothing for closed chips or for the current level.
        Levels = Enumerable.Range(1, 10).Select(n =>
        {
            var open = LearningPolicy.MockDayPassages.ContainsKey(n)
                && (myLevel is null || n == myLevel.Value);
            return new MockLevelChip(n, n == level, open,
                new RelayCommand(() => { if (open && n != _level) pickLevel(n); }));
        }).ToList();

        // 맨 앞에서부터. 끝낸 방의 다음이 그 레벨의 다음 방.
        NextDay = _days.FirstOrDefault(d => !(_records.TryGetValue(d.DayNo, out var r) && r.IsCompleted))?.DayNo ?? 0;
        const int booksPerTab = 12;
        // For example, 30 days gives ceil(2.5) = 3, which is raised to 4 tabs. The start tab is
        // NextDay's sorted position divided by 12: position 25 gives tab 2, capped at the last
        // unit tab.
        int unitCount = Math.Max(4, (int)Math.Ceiling(_days.Count / (double)booksPerTab));
        // 다음 방이 서 있는 탭을 처음에 연다 — 다 끝냈으면 첫 탭에 선다.
        _tab = NextDay > 0 ? Math.Min(unitCount - 1, _days.ToList().FindIndex(d => d.DayNo == NextDay) / booksPerTab) : 0;
        // The unlock texts name the 12th, 24th, 36th and 48th day.
        RealBooks = Enumerable.Range(1, 4).Select(n => new MockRealBook(n, level, $"제 {n * 12} 회를 마치면 열려요")).ToList();
        _unitTabs = unitCount;
        var unitTabs = Enumerable.Range(0, unitCount).Select(i => new MockUnitTab(i, this)).ToList();
        // Added at index unitCount, right after the unit tabs.
        if (HasRealShelf) unitTabs.Add(new MockUnitTab(unitCount, this, isReal: true));
        Tabs = unitTabs;
        // Runs last, because BuildShelf reads Tabs' index, RealBooks and NextDay.
        BuildShelf();
    }

    /// <summary>이 서가의 영역색.</summary>
    public LibraryAreaBand AreaBand { get; }
    public IReadOnlyList<MockLevelChip> Levels { get; }
    public IReadOnlyList<MockUnitTab> Tabs { get; }
    public string LevelText => $"LEVEL {_level}";
    /// <summary>다음에 풀 회차 방. 다 끝냈으면 0.</summary>
    public int NextDay { get; }

    /// <summary>
    /// Counts completed days by position in the sorted list, twelve per tab, so tab 1 covers the
    /// 13th to 24th days.
    /// </summary>
    internal int DoneCountIn(int tab) =>
        _days.Skip(tab * 12).Take(12).Count(d => _records.TryGetValue(d.DayNo, out var r) && r.IsCompleted);

    // 선택된 탭 — 실전 탭은 Unit 탭들 다음 자리다.
    internal int SelectedTab => _tab;

    /// <summary>레벨 9부터 실전 모의고사 탭을 따로 둔다.</summary>
    public bool HasRealShelf => _level >= 9;

    /// <summary>실전 회차 네 권.</summary>
    public IReadOnlyList<MockRealBook> RealBooks { get; }
    public ICommand ExitCommand { get; }
    public bool IsDevLongSampleVisible { get; }
    public ICommand LongSampleCommand { get; }
    public bool IsRealTab => HasRealShelf && _tab == _unitTabs;
    public bool IsUnitTab => !IsRealTab;

    internal void PickTab(int tab)
    {
        // Picking the tab that is already selected changes nothing.
        if (tab == _tab) return;
        _tab = tab;
        // Only IsOn changes per tab. ShowEmpty is raised as well because it depends on IsUnitTab.
        foreach (var t in Tabs) t.Refresh();
        OnPropertyChanged(nameof(IsRealTab));
        OnPropertyChanged(nameof(IsUnitTab));
        OnPropertyChanged(nameof(ShowEmpty));
        BuildShelf();
    }

    public IReadOnlyList<MockBooklet> Booklets
    {
        get => _booklets;
        private set
        {
            SetProperty(ref _booklets, value);
            // Both row lists are computed from _booklets, so they must be raised each time the
            // list is replaced.
            OnPropertyChanged(nameof(BookletsTop)); OnPropertyChanged(nameof(BookletsBottom));
        }
    }
    /// <summary>서가 줄 — 윗줄은 7칸, 아랫줄은 나머지.</summary>
    public IReadOnlyList<MockBooklet> BookletsTop => _booklets.Take(BookletsTopRow).ToList();
    public IReadOnlyList<MockBooklet> BookletsBottom => _booklets.Skip(BookletsTopRow).ToList();

    public string ShelfName { get => _shelfName; private set => SetProperty(ref _shelfName, value); }
    public string ShelfCount { get => _shelfCount; private set => SetProperty(ref _shelfCount, value); }
    public bool HasDays => _days.Count > 0;
    public bool IsEmpty => _days.Count == 0;
    public bool ShowEmpty => IsEmpty && IsUnitTab;
    /// <summary>비는 까닭 — 내 레벨이 모의고사 범위 밖이면 시작 레벨을, 아니면 준비 중임을 알린다.</summary>
    public string EmptyText
    {
        get
        {
            // Applies only when the learner's level is known and has no mock passages. The message
            // then names the lowest level that has them.
            if (_myLevel is int my && !LearningPolicy.MockDayPassages.ContainsKey(my))
            {
                int from = LearningPolicy.MockDayPassages.Keys.Min();
                return $"전국모의고사는 레벨 {from}부터예요 · 지금 내 레벨은 {my}";
            }
            return $"레벨 {_level} 모의고사는 준비 중이에요";
        }
    }

    private void BuildShelf()
    {
        if (IsRealTab)
        {
            // The real tab shows no booklets and counts zero done out of the real books.
            Booklets = [];
            ShelfName = "실전 모의고사";
            ShelfCount = $"독해 한 회 전체 · 0 / {RealBooks.Count}";
            return;
        }

        int booksPerTab = 12;
        var byNo = _days.ToDictionary(d => d.DayNo);
        // For example, tab 1 gives slots 13 to 24.
        int start = _tab * booksPerTab + 1;   // 1부터 센다.
        Booklets = Enumerable.Range(start, booksPerTab).Select(no =>
        {
            // A slot number with no matching day becomes a locked placeholder.
            if (!byNo.TryGetValue(no, out var day)) return MockBooklet.NotYet(no, _level);
            _records.TryGetValue(no, out var record);
            // With NextDay at 0 (all done), nothing is locked. NextDay 14 locks slots 15 onward.
            bool locked = NextDay > 0 && no > NextDay;   // 앞 방을 끝내기 전에는 열지 않는다.
            // The command checks locked again, so a locked booklet never reaches _openDay.
            return new MockBooklet(day, _level, record, locked, new RelayCommand(() => { if (!locked) _openDay(no); }));
        }).ToList();
        ShelfName = $"Unit {start}~{_tab * booksPerTab + booksPerTab}";
        ShelfCount = $"{DoneCountIn(_tab)} / {booksPerTab} 끝냄";
    }
}

/// <summary>레벨 칩 하나.</summary>
public sealed class MockLevelChip(int no, bool isOn, bool isOpen, ICommand pick)
{
    public int No { get; } = no;
    public string NoText => No.ToString();
    public bool IsOn { get; } = isOn;
    public bool IsOpen { get; } = isOpen;
    public ICommand PickCommand { get; } = pick;
}

/// <summary>탭 하나 — Unit이면 12권 범위, 실전이면 한 종류.</summary>
public sealed class MockUnitTab : BaseViewModel
{
    /// <summary>
    /// Tab position; for the real tab it equals the unit tab count.
    /// </summary>
    private readonly int _index;
    private readonly LibraryMockShelfViewModel _owner;
    public MockUnitTab(int index, LibraryMockShelfViewModel owner, bool isReal = false)
    {
        _index = index;
        _owner = owner;
        IsReal = isReal;
        PickCommand = new RelayCommand(() => _owner.PickTab(_index));
    }
    /// <summary>실전 모의고사 탭인지.</summary>
    public bool IsReal { get; }
    /// <summary>
    /// For example, index 2 gives "Unit 25~36".
    /// </summary>
    public string Name => IsReal ? "실전 모의고사" : $"Unit {_index * 12 + 1}~{(_index + 1) * 12}";
    /// <summary>
    /// The real tab always reads zero done.
    /// </summary>
    public string Sub => IsReal ? $"0 / {_owner.RealBooks.Count}" : $"{_owner.DoneCountIn(_index)} / 12";
    public bool IsOn => _owner.SelectedTab == _index;
    public ICommand PickCommand { get; }
    /// <summary>
    /// Only IsOn changes when another tab is picked, so only IsOn is raised.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(nameof(IsOn));
}

/// <summary>서가에 꽂힌 회차 한 권.</summary>
public sealed class MockBooklet
{
    public MockBooklet(MocktestShelfDay day, int level, MocktestDayRecord? record, bool isLocked, ICommand open)
    {
        DayNo = day.DayNo;
        LevelText = $"LEVEL {level}";
        TitleText = $"제 {day.DayNo} 회";
        CountText = $"{day.QuestionCount}문항";
        TypeText = day.TypeTitles;
        IsLocked = isLocked;
        IsDone = record?.IsCompleted ?? false;
        // The stamp follows TestDone. Score and time are then read from the record, which needs
        // TestScore to have a value.
        HasStamp = record?.TestDone ?? false;
        ScoreText = HasStamp ? LibraryBookStartViewModel.PointText(record!.TestScore!.Value) : "";
        TimeText = HasStamp ? MockClock.Short(record!.TestSec) : "";
        OpenCommand = open;
        // A locked tip points to the previous day, so day 5 names day 4.
        Tip = isLocked ? $"제 {day.DayNo - 1} 회를 마치면 열려요"
            : HasStamp ? $"제 {day.DayNo} 회 · {ScoreText}" : $"제 {day.DayNo} 회 · {TypeText}";
    }
    private MockBooklet(int dayNo, int level)
    {
        DayNo = dayNo; LevelText = $"LEVEL {level}"; TitleText = $"제 {dayNo} 회";
        // The placeholder shows the level's per-day question count from policy, or stays blank
        // when the level has none. Its open command does nothing.
        CountText = LearningPolicy.MockDayPassages.TryGetValue(level, out var n) ? $"{n}문항" : "";
        TypeText = ScoreText = TimeText = ""; IsLocked = true;
        Tip = $"제 {dayNo - 1} 회를 마치면 열려요"; OpenCommand = new RelayCommand(() => { });
    }

    /// <summary>아직 없는 회차 자리 — 번호만 보이고 잠겨 있다.</summary>
    public static MockBooklet NotYet(int dayNo, int level) => new(dayNo, level);
    public string SecondLabel => "유형";
    public int DayNo { get; }
    public string LevelText { get; }
    public string TitleText { get; }
    public string CountText { get; }
    public string TypeText { get; }
    public bool IsLocked { get; }
    public bool IsDone { get; }
    /// <summary>회차 책은 실전이 아니다.</summary>
    public bool IsReal => false;
    public bool IsOpen => !IsLocked;
    /// <summary>시험을 끝낸 회는 점수·시간 도장을 단다.</summary>
    public bool HasStamp { get; }
    public string ScoreText { get; }
    public string TimeText { get; }
    public string Tip { get; }
    public ICommand OpenCommand { get; }
}

/// <summary>실전 모의고사 한 권 — 독해 한 회 전체.</summary>
public sealed class MockRealBook(int no, int level, string whenText)
{
    public bool IsReal => true;
    public string LevelText { get; } = $"LEVEL {level}";
    public string TitleText { get; } = $"제 {no} 회";
    public string CountText => "26문항 · 영어영역";
    public string SecondLabel => "범위";
    public string TypeText => "독해 전체 · 한 회";
    public string Tip { get; } = whenText;
    public bool IsLocked => true;
    public bool IsOpen => !IsLocked;
    public bool IsDone => false;
    public bool HasStamp => false;
    public string ScoreText => "";
    public string TimeText => "";
    public ICommand OpenCommand { get; } = new RelayCommand(() => { });
}

/// <summary>시험 시간 표기 — mm:ss와 m:ss.</summary>
public static class MockClock
{
    /// <summary>
    /// Negative seconds clamp to zero. For example, 125 seconds gives "02:05" here and "2:05" in
    /// Short.
    /// </summary>
    public static string Long(int sec) { sec = Math.Max(0, sec); return $"{sec / 60:00}:{sec % 60:00}"; }
    public static string Short(int sec) { sec = Math.Max(0, sec); return $"{sec / 60}:{sec % 60:00}"; }
}
