using Selmelin.WPF.Common.ViewModels.Base;
using System.Windows.Input;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases
{
    /// <summary>
    /// 시작 목록에서 Unit 하나당 한 줄 (Unit명, 시작/재학습 버튼)
    /// </summary>
    public class WritingUnitStartItem : BaseViewModel
    {
        public int UnitId { get; init; }
        public string UnitTitle { get; init; } = "";
        public bool IsCompleted { get; init; }

        /// <summary>"시작" 또는 "재학습"</summary>
        public string ButtonLabel => IsCompleted ? "재학습" : "시작";

        /// <summary>이 Unit으로 바로 시작할 때 호출 (부모에서 설정)</summary>
        public System.Action? OnStartRequested { get; set; }

        /// <summary>
        /// A new command object is built on every read of the property; nothing happens until the
        /// parent assigns OnStartRequested.
        /// </summary>
        public ICommand StartCommand => new RelayCommand(() =>
        {
            OnStartRequested?.Invoke();
            return System.Threading.Tasks.Task.CompletedTask;
        });
    }
}
