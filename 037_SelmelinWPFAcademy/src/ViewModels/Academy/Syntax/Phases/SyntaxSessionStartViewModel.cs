/*
 * Builds the list of units shown before a syntax session starts. Each item carries a unit title, a
 * completion flag that switches its button between a start label and a relearn label, and a start
 * callback that the owner wires. InitializeAsync takes the course name from the first unit's
 * course and then loads each unit by id, in list order.
 */
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Syntax.Phases
{
    public class SyntaxUnitStartItem : BaseViewModel
    {
        public int UnitId { get; set; }

        private string _unitTitle = "";
        public string UnitTitle
        {
            get => _unitTitle;
            set => SetProperty(ref _unitTitle, value);
        }

        private bool _isCompleted;
        public bool IsCompleted
        {
            get => _isCompleted;
            // ButtonLabel is derived from IsCompleted, so its change is raised explicitly whenever
            // IsCompleted is set.
            set { SetProperty(ref _isCompleted, value); OnPropertyChanged(nameof(ButtonLabel)); }
        }

        public string ButtonLabel => IsCompleted ? "재학습" : "학습 시작";
        public Action? OnStartRequested { get; set; }
        /// <summary>
        /// A new command is created on each read; it only forwards to OnStartRequested and does
        /// nothing when that is unset.
        /// </summary>
        public ICommand StartCommand => new RelayCommand(() =>
        {
            OnStartRequested?.Invoke();
            return Task.CompletedTask;
        });
    }

    public class SyntaxSessionStartViewModel : BaseViewModel
    {
        public ObservableCollection<SyntaxUnitStartItem> UnitItems { get; } = new();

        private string _courseName = "";
        public string CourseName
        {
            get => _courseName;
            set => SetProperty(ref _courseName, value);
        }

        public async Task InitializeAsync(
            List<int> unitIds,
            List<bool> completedFlags,
            ContentDatabaseService contentDb)
        {
            // An empty id list leaves the course name and any existing items untouched.
            if (unitIds.Count == 0) return;

            SyntaxUnit? firstUnit = await contentDb.GetSyntaxUnitByIdAsync(unitIds[0]);
            // If the first unit is not found, course id 0 is used for the name lookup.
            string? courseName = await contentDb.GetSyntaxCourseNameAsync(firstUnit?.CourseId ?? 0);
            CourseName = courseName ?? "";

            UnitItems.Clear();
            for (int i = 0; i < unitIds.Count; i++)
            {
                SyntaxUnit? unit = await contentDb.GetSyntaxUnitByIdAsync(unitIds[i]);
                UnitItems.Add(new SyntaxUnitStartItem
                {
                    UnitId = unitIds[i],
                    UnitTitle = unit?.UnitTitle ?? "",
                    IsCompleted = i < completedFlags.Count && completedFlags[i]
                });
            }
        }
    }
}
