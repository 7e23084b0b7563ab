/*
 * One start-screen row: its command forwards to the OnStartRequested action attached by the owner,
 * and the label switches on IsCompleted.
 */
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases
{
    public class ListeningUnitStartItem : BaseViewModel
    {
        public int UnitId { get; init; }
        public string UnitTitle { get; init; } = "";
        public bool IsCompleted { get; init; }
        public string ButtonLabel => IsCompleted ? "재학습" : "시작";
        public Action? OnStartRequested { get; set; }
        /// <summary>
        /// Each read builds a new command; it holds no state, so every instance behaves the same.
        /// </summary>
        public System.Windows.Input.ICommand StartCommand => new RelayCommand(() =>
        {
            OnStartRequested?.Invoke();
            return System.Threading.Tasks.Task.CompletedTask;
        });
    }
}
