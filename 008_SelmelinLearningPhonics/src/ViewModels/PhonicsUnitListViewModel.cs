/*
 * Shows the phonics course tabs and the unit cards for the selected course, and opens a unit in
 * book or online mode. InitializeAsync fills the tabs from the content database and loads the
 * first one. LoadUnitsAsync marks each card done, current or locked, using local and server
 * completion records and whether every lower-level course is finished. Loads can overlap, so they
 * share a counter, and only the newest load may rebuild Units.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Phonics.Views;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels
{
    public class PhonicsUnitListViewModel : BaseViewModel
    {
        private readonly ContentDatabaseService _contentDb;
        private readonly DataDatabaseService _dataDb;
        private readonly StudentRecordApiClient _records;
        private readonly Selmelin.WPF.Common.Services.App.SessionService _session;
        private readonly NavigationService _navigation;
        private readonly IServiceProvider _services;
        /// <summary>
        /// Incremented at the start of each LoadUnitsAsync call. A load whose captured number is no
        /// longer the latest drops its results.
        /// </summary>
        private int _loadVersion;

        public ObservableCollection<PhonicsCourseTabItem> CourseTabs { get; } = new();
        public ObservableCollection<PhonicsUnitCardItem> Units { get; } = new();

        private string _selectedCourseTitle = "";
        public string SelectedCourseTitle { get => _selectedCourseTitle; set => SetProperty(ref _selectedCourseTitle, value); }

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        private bool _isBookMode;
        /// <summary>
        /// ModeLabel is derived from this flag, so the setter raises change notification for both
        /// properties.
        /// </summary>
        public bool IsBookMode { get => _isBookMode; set { _isBookMode = value; OnPropertyChanged(nameof(IsBookMode)); OnPropertyChanged(nameof(ModeLabel)); } }
        public string ModeLabel => IsBookMode ? "교재" : "온라인";

        public RelayCommand<PhonicsCourseTabItem> SelectCourseCommand { get; }
        public RelayCommand<PhonicsUnitCardItem> EnterUnitCommand { get; }
        public RelayCommand BackCommand { get; }

        public PhonicsUnitListViewModel(ContentDatabaseService contentDb, DataDatabaseService dataDb,
            Selmelin.WPF.Common.Services.App.SessionService session, NavigationService navigation,
            IServiceProvider services, ILearningHost host, StudentRecordApiClient records)
        {
            _contentDb = contentDb; _dataDb = dataDb; _session = session; _navigation = navigation; _services = services; _records = records;

            SelectCourseCommand = new RelayCommand<PhonicsCourseTabItem>(async tab =>
            {
                // Clicking the tab that is already selected does not reload it.
                if (tab == null || tab.IsSelected) return;
                await LoadUnitsAsync(tab);
            });

            EnterUnitCommand = new RelayCommand<PhonicsUnitCardItem>(async unit =>
            {
                // Done and current cards can both be entered, and locked cards are ignored.
                if (unit == null || unit.IsLocked) return;
                if (IsBookMode)
                {
                    // 교재 모드 — 교재 화면으로 이동.
                    var bookVm = _services.GetRequiredService<PhonicsBookViewModel>();
                    // The target view model is initialized before navigation, so the new view
                    // binds to loaded data.
                    await bookVm.InitializeAsync(unit.UnitId, unit.UnitNo, unit.Title, SelectedCourseTitle);
                    _navigation.Navigate(new PhonicsBookView { DataContext = bookVm });
                    return;
                }
                var vm = _services.GetRequiredService<PhonicsLearningViewModel>();
                await vm.InitializeAsync(unit.UnitId, unit.UnitNo, unit.Title, SelectedCourseTitle);
                _navigation.Navigate(new PhonicsLearningView { DataContext = vm });
            });

            BackCommand = new RelayCommand(() => host.GoDashboardAsync(), canExecute: null);
        }

        /// <param name="bookMode">교재 모드로 시작할지.</param>
        public async Task InitializeAsync(bool bookMode = false)
        {
            IsBookMode = bookMode;
            IsLoading = true;
            // IsLoading is reset in the finally block even if a query throws.
            try
            {
                // The lists are cleared first, so calling this again does not duplicate tabs or
                // cards.
                CourseTabs.Clear();
                Units.Clear();

                var courses = await _contentDb.GetPhonicsCoursesAsync();
                foreach (var c in courses)
                    CourseTabs.Add(new PhonicsCourseTabItem { CourseId = c.CourseId, Level = c.Level, Title = c.CourseTitle });

                // With no courses, Units stays empty.
                if (CourseTabs.Count > 0)
                    await LoadUnitsAsync(CourseTabs[0]);
            }
            finally { IsLoading = false; }
        }

        /// <summary>학습을 마치고 돌아왔을 때 현재 코스의 잠금/완료 상태를 다시 그린다.</summary>
        public async Task RefreshProgressAsync()
        {
            // If no tab is selected, for example before InitializeAsync, nothing is refreshed.
            var tab = CourseTabs.FirstOrDefault(t => t.IsSelected);
            if (tab != null) await LoadUnitsAsync(tab);
        }

        private async Task LoadUnitsAsync(PhonicsCourseTabItem tab)
        {
            // Tabs are highlighted before any await, so the selection shows at once.
            foreach (var t in CourseTabs) t.IsSelected = t.CourseId == tab.CourseId;
            SelectedCourseTitle = tab.Title;
            var version = ++_loadVersion;

            var units = await _contentDb.GetPhonicsUnitsByCourseAsync(tab.CourseId);

            // 완료 unit 집합 — 로컬(이 기기) + 서버(멀티디바이스). 서버는 이 기기 미기록분 보완.
            var completed = new HashSet<long>();
            var student = _session.CurrentStudent;
            if (student != null)
            {
                // The local set replaces the empty set, and server IDs are added to it. Without a
                // current student the set stays empty, so no unit counts as done.
                completed = await _dataDb.GetCompletedPhonicsUnitIdsAsync(student.StudentId);
                var server = await _records.GetCompletedUnitsAsync(student.StudentId, "PHONICS");
                if (server != null) completed.UnionWith(server);
            }

            // 직전 단계(코스)를 모두 마쳤는지 — 아직이면 다음 코스는 전부 잠금.
            bool prevCoursesDone = true;
            // Every lower-level course is checked. One unfinished unit in any of them locks this
            // whole course, and the loop stops at the first such unit.
            foreach (var prev in CourseTabs.Where(t => t.Level < tab.Level))
            {
                var prevUnits = await _contentDb.GetPhonicsUnitsByCourseAsync(prev.CourseId);
                if (prevUnits.Any(u => !completed.Contains(u.UnitId)))
                { prevCoursesDone = false; break; }
            }

            // Example: tab A starts with version 1, then tab B starts with version 2. When A's
            // queries return, the counter is 2, so A exits and B's cards stay.
            if (version != _loadVersion) return;
            Units.Clear();
            bool current = false;
            foreach (var u in units)
            {
                bool done = completed.Contains(u.UnitId);
                // Example with units done, done, open, open and earlier courses finished: the
                // third card becomes current and the fourth is locked. If earlier courses are
                // unfinished, every open unit is locked, but done units stay enterable.
                bool isCurrent = !done && !current && prevCoursesDone;
                if (isCurrent) current = true; // 한 코스당 첫 미완료 unit 만 '현재'
                // Unit types other than compare and final get an empty badge.
                Units.Add(new PhonicsUnitCardItem
                {
                    UnitId = u.UnitId,
                    UnitNo = u.UnitNo,
                    Title = u.UnitTitle,
                    TypeBadge = u.UnitType switch { "compare" => "비교", "final" => "총정리", _ => "" },
                    IsDone = done,
                    IsCurrent = isCurrent,
                    IsLocked = !done && !isCurrent,
                    StateIcon = done ? "⚓" : isCurrent ? "⛵" : "🗺️",
                });
            }
        }
    }

    /// <summary>
    /// Only IsSelected raises change notification. The other properties are set once, when
    /// InitializeAsync creates the tab.
    /// </summary>
    public class PhonicsCourseTabItem : BaseViewModel
    {
        public long CourseId { get; set; }
        public int Level { get; set; }
        public string Title { get; set; } = "";
        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }

    /// <summary>
    /// Has no change notification. To change a card's state, LoadUnitsAsync rebuilds the whole
    /// Units list.
    /// </summary>
    public class PhonicsUnitCardItem
    {
        public long UnitId { get; set; }
        public int UnitNo { get; set; }
        public string Title { get; set; } = "";
        public string TypeBadge { get; set; } = "";
        public bool IsDone { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsLocked { get; set; }
        public string StateIcon { get; set; } = "";
    }
}
