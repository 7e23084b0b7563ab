/*
 * Collects the student's name, grade, study period and self-assessed level, and lets StartCommand
 * run only when all four are filled in. On start it maps the three selections to a starting level,
 * builds a submission code from today's date, the trimmed name and a sequence number read from the
 * database, then stores a new LevelTestSession in Session. OnStartRequested is invoked only after
 * Session is assigned, so a handler can read it there; before the first start Session is null.
 */
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Threading.Tasks;

namespace Selmelin.WPF.Academy.ViewModels.Academy.LevelTest
{
    public class LevelTestSessionStartViewModel : BaseViewModel
    {

        // =========================
        // 서비스 / 의존성
        // =========================

        private readonly DataDatabaseService _dataDb;

        // =========================
        // 내부 상태
        // =========================

        private string _studentName = string.Empty;
        /// <summary>
        /// The three selection fields start as null, and CanStart stays false until each holds a
        /// non-empty value.
        /// </summary>
        private string _selectedGrade;
        private string _selectedStudyPeriod;
        private string _selectedSelfLevel;

        // =========================
        // View 전환 통지용
        // =========================

        public Action OnStartRequested { get; set; }
        public LevelTestSession Session { get; private set; }

        // =========================
        // UI 바인딩 프로퍼티
        // =========================

        public string StudentName
        {
            get => _studentName;
            set
            {
                // Each of the four setters raises PropertyChanged for CanStart and re-queries
                // StartCommand, so the start button follows every edit.
                SetProperty(ref _studentName, value);
                OnPropertyChanged(nameof(CanStart));
                StartCommand?.RaiseCanExecuteChanged();
            }
        }

        public string SelectedGrade
        {
            get => _selectedGrade;
            set
            {
                SetProperty(ref _selectedGrade, value);
                OnPropertyChanged(nameof(CanStart));
                StartCommand?.RaiseCanExecuteChanged();
            }
        }

        public string SelectedStudyPeriod
        {
            get => _selectedStudyPeriod;
            set
            {
                SetProperty(ref _selectedStudyPeriod, value);
                OnPropertyChanged(nameof(CanStart));
                StartCommand?.RaiseCanExecuteChanged();
            }
        }

        public string SelectedSelfLevel
        {
            get => _selectedSelfLevel;
            set
            {
                SetProperty(ref _selectedSelfLevel, value);
                OnPropertyChanged(nameof(CanStart));
                StartCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The name uses IsNullOrWhiteSpace, so a name made only of spaces blocks the start, while
        /// the selections only have to be non-empty.
        /// </summary>
        public bool CanStart =>
            !string.IsNullOrWhiteSpace(StudentName) &&
            !string.IsNullOrEmpty(SelectedGrade) &&
            !string.IsNullOrEmpty(SelectedStudyPeriod) &&
            !string.IsNullOrEmpty(SelectedSelfLevel);

        // =========================
        // 커맨드
        // =========================

        public RelayCommand StartCommand { get; }

        // =========================
        // 생성자
        // =========================

        public LevelTestSessionStartViewModel(DataDatabaseService dataDb)
        {
            _dataDb = dataDb;

            // The command is disabled whenever CanStart is false, so StartAsync normally runs with
            // all four values present.
            StartCommand = new RelayCommand(
                execute: async () => await StartAsync(),
                canExecute: () => CanStart);
        }

        private async Task StartAsync()
        {
            // The level is computed before the awaits, from the selections as they are at the
            // moment of the click.
            int startLevel = MapStartLevel(SelectedGrade, SelectedStudyPeriod, SelectedSelfLevel);

            var academyCode = await _dataDb.GetAcademyCodeAsync();
            // Local date in yyMMdd form, always six digits, used as the first part of the
            // submission code.
            var today = DateTime.Now.ToString("yyMMdd");
            // Trimming keeps leading and trailing spaces out of the code prefix and the stored
            // name.
            var studentName = StudentName.Trim();
            var basePrefix = $"{today}-{studentName}";
            // The sequence is looked up per academy code and per date-plus-name prefix.
            int seq = await _dataDb.GetLevelTestSubmissionSequenceAsync(academyCode, basePrefix);
            // A sequence of 0 keeps the bare prefix; any other value n appends n + 1, so a
            // returned 2 gives the prefix followed by "-3".
            var submissionCode = seq == 0 ? basePrefix : $"{basePrefix}-{seq + 1}";

            Session = new LevelTestSession
            {
                AcademyCode = academyCode,
                SubmissionCode = submissionCode,
                StudentName = StudentName.Trim(),
                Grade = SelectedGrade,
                StudyPeriod = SelectedStudyPeriod,
                SelfLevel = SelectedSelfLevel,
                StartLevel = startLevel,
                StartedAt = DateTime.Now.ToString("o")
            };

            OnStartRequested?.Invoke();
        }

        // =========================
        // 입력 → 시작 잇값 매핑
        // =========================

        private static int MapStartLevel(string grade, string studyPeriod, string selfLevel)
        {
            // 초등 저학년 (1~3학년)
            if (grade == "초등 저(1~3학년)")
            {
                // Every lower-elementary grade starts at level 1, whatever the study period or
                // self level.
                return 1;
            }

            // 초등 고학년 (4~6학년)
            if (grade == "초등 고(4~6학년)")
            {
                // Upper elementary reaches level 2 only with more than two years of study and a
                // self level of "상"; every other combination stays at 1.
                if ((studyPeriod == "2년 초과 ~ 3년 이하" || studyPeriod == "3년 초과 이상") && selfLevel == "상")
                {
                    return 2;
                }

                return 1;
            }

            // 중1
            if (grade == "중1")
            {
                // For the middle-school grades an unmatched study period skips all the later grade
                // checks and falls through to the final return 1.
                if (studyPeriod == "1년 이하") return 1;
                if (studyPeriod == "1년 초과 ~ 2년 이하") return 2;
                if (studyPeriod == "2년 초과 ~ 3년 이하") return 3;
                if (studyPeriod == "3년 초과 이상") return 4;
            }

            // 중2
            if (grade == "중2")
            {
                if (studyPeriod == "1년 이하") return 2;
                if (studyPeriod == "1년 초과 ~ 2년 이하") return 3;
                if (studyPeriod == "2년 초과 ~ 3년 이하") return 4;
                // The jump from 4 to 6 is kept as written; for example, "중2" with "3년 초과 이상"
                // starts at level 6.
                if (studyPeriod == "3년 초과 이상") return 6;
            }

            // 중3 이상
            if (grade == "중3 이상")
            {
                if (studyPeriod == "1년 이하") return 3;
                if (studyPeriod == "1년 초과 ~ 2년 이하") return 4;
                if (studyPeriod == "2년 초과 ~ 3년 이하") return 6;
                if (studyPeriod == "3년 초과 이상") return 8;
            }

            // Fallback for any grade that matches none of the labels, and for a middle-school
            // grade whose study period matched nothing.
            return 1;
        }

        /// <summary>
        /// No asynchronous setup is done here; it returns an already completed task.
        /// </summary>
        public Task InitializeAsync() => Task.CompletedTask;
    }
}
