/*
 * Builds the unit picker shown at the start of a grammar session. InitializeAsync looks up the
 * course name through the first unit. It then creates one GrammarUnitStartItem per unit id in the
 * given order, taking completion from completedFlags at the same position and locking from
 * InningRule. Each item raises its own start callback, which the host assigns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Grammar.ViewModels.Phases
{
    public class GrammarUnitStartItem : BaseViewModel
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
            set
            {
                // ButtonLabel is derived from IsCompleted, so its change is raised here as well.
                SetProperty(ref _isCompleted, value);
                OnPropertyChanged(nameof(ButtonLabel));
            }
        }

        public string ButtonLabel => IsCompleted ? "재학습" : "학습 시작";

        private bool _isOrderLocked;
        public bool IsOrderLocked
        {
            get => _isOrderLocked;
            set
            {
                SetProperty(ref _isOrderLocked, value);
                OnPropertyChanged(nameof(IsStartEnabled));
            }
        }

        public bool IsStartEnabled => !IsOrderLocked;

        /// <summary>
        /// The lock is checked again when the command runs, so a locked unit does not start even if
        /// the command is invoked.
        /// </summary>
        public ICommand StartCommand => new RelayCommand(() =>
        {
            if (!IsOrderLocked) OnStartRequested?.Invoke();
            return Task.CompletedTask;
        });

        public Action? OnStartRequested { get; set; }
    }

    public class GrammarSessionStartViewModel : BaseViewModel
    {
        private string _courseName = "";
        public string CourseName
        {
            get => _courseName;
            set => SetProperty(ref _courseName, value);
        }

        public ObservableCollection<GrammarUnitStartItem> UnitItems { get; } = new();

        /// <summary>
        /// 강의 이름 조회 → 유닛 목록 구성.
        /// </summary>
        public async Task InitializeAsync(
            List<int> unitIds,
            List<bool> completedFlags,
            ContentDatabaseService contentDb,
            string? fallbackTitle = null)
        {
            // An empty list returns before anything changes, leaving any earlier course name and
            // items in place.
            if (unitIds.Count == 0) return;

            // 강의 이름 조회 (UnitId → CourseId → CourseName)
            var first = await contentDb.GetGrammarUnitByIdAsync(unitIds[0]);
            // When the first unit cannot be found, the lookup uses course id 0.
            var courseName = await contentDb.GetGrammarCourseNameAsync(first?.CourseId ?? 0);
            CourseName = courseName ?? "";

            UnitItems.Clear();

            for (int i = 0; i < unitIds.Count; i++)
            {
                // Units are fetched one after another, so items are added in the order of unitIds.
                var unit = await contentDb.GetGrammarUnitByIdAsync(unitIds[i]);
                // A missing flag, as when completedFlags is shorter than unitIds, counts as not
                // completed. The title falls back to fallbackTitle, then to an empty string.
                UnitItems.Add(new GrammarUnitStartItem
                {
                    UnitId      = unitIds[i],
                    UnitTitle   = unit?.UnitTitle ?? fallbackTitle ?? "",
                    IsCompleted = i < completedFlags.Count && completedFlags[i],
                    IsOrderLocked = InningRule.IsOrderLocked(completedFlags, i),
                });
            }
        }
    }
}
