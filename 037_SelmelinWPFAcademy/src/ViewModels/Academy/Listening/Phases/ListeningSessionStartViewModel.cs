/*
 * Builds the start screen's unit list: the course name comes from the first unit, and one item per
 * unit id is added with the completion flag at the same index.
 */
using Selmelin.WPF.Common.Models.Content.Listening;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.ObjectModel;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases
{
    public class ListeningSessionStartViewModel : BaseViewModel
    {
        public string CourseName
        {
            get => _courseName;
            set => SetProperty(ref _courseName, value);
        }

        public ObservableCollection<ListeningUnitStartItem> UnitItems { get; } = new();

        public async Task InitializeAsync(
            List<int> unitIds,
            List<bool> completedFlags,
            ContentDatabaseService contentDb)
        {
            // Cleared first so repeated initialization adds no duplicates; an empty id list leaves
            // the list empty and the name unchanged.
            UnitItems.Clear();
            if (unitIds.Count == 0) return;

            var firstUnit = await contentDb.GetListeningUnitByIdAsync(unitIds[0]);
            var courseId = firstUnit?.CourseId ?? 0;
            // A missing first unit falls back to course id 0, and a null name becomes an empty
            // string.
            CourseName = await contentDb.GetListeningCourseNameAsync(courseId) ?? "";

            // completedFlags must be at least as long as unitIds, since both are read with the
            // same index.
            for (int i = 0; i < unitIds.Count; i++)
            {
                var uid = unitIds[i];
                var unit = await contentDb.GetListeningUnitByIdAsync(uid);

                // A missing unit still gets an item titled from its id, e.g. id 12 gives Unit 12.
                UnitItems.Add(new ListeningUnitStartItem
                {
                    UnitId = uid,
                    UnitTitle = unit?.UnitTitle ?? $"Unit {uid}",
                    IsCompleted = completedFlags[i],
                });
            }
        }

        private string _courseName = "";
    }
}
