/*
 * Represents one grammar-component palette entry: a code and display label set when the entry is
 * created, plus IsCurrent and IsCompleted flags that raise change notifications so bound buttons
 * restyle as chunks are tagged.
 */
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Syntax.Phases
{
    public class SyntaxComponentButton : BaseViewModel
    {
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";

        private bool _isCurrent;
        public bool IsCurrent
        {
            get => _isCurrent;
            set => SetProperty(ref _isCurrent, value);
        }

        private bool _isCompleted;
        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted, value);
        }
    }
}
