/*
 * Builds the Writing start list from the unit ids and completion flags the caller passes in. The
 * first unit is looked up to find the course name. Each unit's title is then fetched in turn from
 * the content database, and one row per unit is added to UnitItems in the same order as unitIds.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases
{
    /// <summary>
    /// Writing 시작 목록: Unit별 완료 여부 + 시작/재학습 버튼
    /// </summary>
    public class WritingSessionStartViewModel : BaseViewModel
    {
        private string _courseName = "";
        public string CourseName
        {
            get => _courseName;
            set => SetProperty(ref _courseName, value);
        }
        public ObservableCollection<WritingUnitStartItem> UnitItems { get; } = new();

        /// <summary>
        /// 부모에서 전달한 유닛 ID 목록 + 완료 여부 목록으로 초기화. content DB에서 유닛 제목만 조회합니다.
        /// </summary>
        public async Task InitializeAsync(List<int> unitIds, List<bool> completedFlags, ContentDatabaseService contentDb)
        {
            UnitItems.Clear();
            // With no ids the list ends up empty and CourseName keeps whatever value it had
            // before.
            if (unitIds.Count == 0)
                return;

            var firstUnit = await contentDb.GetWritingUnitByIdAsync(unitIds[0]);
            // If the first unit is missing, course id 0 is looked up, and a null name becomes an
            // empty string.
            var courseName = await contentDb.GetWritingCourseNameAsync(firstUnit?.CourseId ?? 0);
            CourseName = courseName ?? "";
            // completedFlags is read by the same index as unitIds, so it must hold at least as
            // many entries.
            for (var i = 0; i < unitIds.Count; i++)
            {
                var uid = unitIds[i];
                var unit = await contentDb.GetWritingUnitByIdAsync(uid);
                // A unit missing from the database still gets a row, titled from its id, e.g.
                // "Unit 7" for id 7.
                UnitItems.Add(new WritingUnitStartItem
                {
                    UnitId = uid,
                    UnitTitle = unit?.UnitTitle ?? $"Unit {uid}",
                    IsCompleted = completedFlags[i]
                });
            }
        }
    }
}
