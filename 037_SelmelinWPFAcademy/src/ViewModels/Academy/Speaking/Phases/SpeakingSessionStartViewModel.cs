using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Speaking.Phases
{
    /// <summary>
    /// 스피킹 학습 단원별 시작 카드 항목.
    /// 완료된 단원은 "재학습" 버튼, 미완료 단원은 "시작" 버튼으로 표시된다.
    /// </summary>
    public class SpeakingUnitStartItem : BaseViewModel
    {
        /// <summary>단원 번호</summary>
        public int UnitNo { get; init; }

        /// <summary>단원 제목</summary>
        public string UnitTitle { get; init; } = "";

        /// <summary>오늘 이 단원을 이미 완료했는지 여부</summary>
        public bool IsCompleted { get; init; }

        /// <summary>버튼 레이블: 완료 시 "재학습", 미완료 시 "시작"</summary>
        public string ButtonLabel => IsCompleted ? "재학습" : "시작";

        /// <summary>이 단원 시작 요청 시 호출되는 콜백 (SpeakingLearningViewModel 이 설정).</summary>
        public System.Action? OnStartRequested { get; set; }

        /// <summary>
        /// A new command object is returned on every read of this property, and each one invokes
        /// the callback that is current at click time.
        /// </summary>
        public ICommand StartCommand => new RelayCommand(() =>
        {
            OnStartRequested?.Invoke();
            return System.Threading.Tasks.Task.CompletedTask;
        });
    }

    /// <summary>
    /// 스피킹 학습 단원별 시작 ViewModel.
    /// SpeakingLearningViewModel 의 시작 화면 표시 시 사용된다.
    /// </summary>
    public class SpeakingSessionStartViewModel : BaseViewModel
    {
        private readonly DataDatabaseService _dataDb;
        private readonly SessionService _session;

        /// <summary>학습 내용명</summary>
        private string _courseName = "";
        public string CourseName
        {
            get => _courseName;
            set => SetProperty(ref _courseName, value);
        }

        private int _masteryEmeraldCount;
        /// <summary>마스터(에메랄드) 단원 수</summary>
        public int MasteryEmeraldCount
        {
            get => _masteryEmeraldCount;
            set => SetProperty(ref _masteryEmeraldCount, value);
        }

        private int _masteryGreenCount;
        /// <summary>마스터(초록) 단원 수</summary>
        public int MasteryGreenCount
        {
            get => _masteryGreenCount;
            set => SetProperty(ref _masteryGreenCount, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public ObservableCollection<SpeakingUnitStartItem> UnitItems { get; } = new();

        public SpeakingSessionStartViewModel(DataDatabaseService dataDb, SessionService session)
        {
            _dataDb = dataDb;
            _session = session;
        }

        /// <summary>
        /// 단원 번호 목록과 완료 여부를 받아 시작 화면 데이터를 초기화한다.
        /// </summary>
        public async System.Threading.Tasks.Task InitializeAsync(
            System.Collections.Generic.List<int> unitNos,
            System.Collections.Generic.List<bool> completedFlags,
            int level,
            ContentDatabaseService contentDb)
        {
            // IsLoading is reset in finally, so the spinner clears even on an early return or a
            // failed query.
            IsLoading = true;
            try
            {
                UnitItems.Clear();

                // With no units, the course name and mastery counts keep their previous values.
                if (unitNos.Count == 0)
                    return;

                // The null-forgiving operator asserts a current student exists. If none does, this
                // throws before any cards are added.
                int studentId = _session.CurrentStudent!.StudentId;

                // 학습 내용명 로드
                var course = await contentDb.GetSpeakingCourseNameByLevelAsync(level);
                CourseName = course ?? "";

                // 마스터리 현황 로드
                var (emeraldCount, greenCount) = await _dataDb.GetSpeakingMasteryStatsAsync(studentId);
                MasteryEmeraldCount = emeraldCount;
                MasteryGreenCount = greenCount;

                for (int i = 0; i < unitNos.Count; i++)
                {
                    int uno = unitNos[i];
                    // Lookups run one unit at a time, so cards appear in unit order.
                    var unit = await contentDb.GetSpeakingUnitByIdAsync(uno);
                    var item = new SpeakingUnitStartItem
                    {
                        UnitNo      = uno,
                        UnitTitle   = unit?.UnitTitle ?? $"Unit {uno}",
                        IsCompleted = completedFlags[i]
                    };
                    UnitItems.Add(item);
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
