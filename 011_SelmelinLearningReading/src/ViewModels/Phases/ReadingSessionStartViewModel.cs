/*
 * Loads a reading unit's title and its course name for the session start screen, and passes the
 * start tap on to the callback the host sets. InitializeAsync has to fetch the unit first because
 * the course lookup needs its BookId. A missing unit leads to a course lookup with id 0, and any
 * missing text falls back to an empty string.
 */
using System.Threading.Tasks;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Models.Content.Reading;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    public class ReadingSessionStartViewModel : BaseViewModel
    {
        public System.Action OnStartRequested { get; set; } = null!;

        private string _unitTitle = ""; 
        public string UnitTitle
        {
            get => _unitTitle;
            set => SetProperty(ref _unitTitle, value);
        }

        private string _courseName = "";
        public string CourseName
        {
            get => _courseName;
            set => SetProperty(ref _courseName, value);
        }

        /// <summary>
        /// Each read of StartCommand creates a new command instance, and an unset callback is
        /// skipped through ?.Invoke.
        /// </summary>
        public System.Windows.Input.ICommand StartCommand => new RelayCommand(
            execute: () =>
            {
                OnStartRequested?.Invoke();
                return Task.CompletedTask;
            }
        );
        
        public async Task InitializeAsync(int unitId, ContentDatabaseService contentDb)
        {
            var unit   = await contentDb.GetReadingUnitByIdAsync(unitId);
            var course = await contentDb.GetReadingCourseNameAsync(unit?.BookId ?? 0);
 
            CourseName = course ?? "";
            UnitTitle  = unit?.UnitTitle ?? "";
        }
    }
}
