/*
 * Holds one unit's display data for a start list and turns its button press into a call to
 * OnStartRequested.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases
{
    public class WordUnitStartItem : BaseViewModel
    {
        public int UnitId { get; init; }
        public string UnitTitle { get; init; } = "";
        public int NewWordCount { get; init; }
        public int ReviewWordCount { get; init; }
        public bool IsCompleted { get; init; }
        public string ButtonLabel => IsCompleted ? "재학습" : "학습 시작";

        public Action? OnStartRequested { get; set; }
        /// <summary>
        /// Expression-bodied, so each read builds a new command; the callback is read only when the
        /// command runs.
        /// </summary>
        public ICommand StartCommand => new RelayCommand(() =>
        {
            OnStartRequested?.Invoke();
            return Task.CompletedTask;
        });
    }
}
