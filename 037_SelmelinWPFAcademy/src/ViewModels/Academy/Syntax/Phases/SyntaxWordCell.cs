/*
 * Holds one clickable word on the syntax board, identified by its WordIndex position in the
 * sentence. Selection, lock state and the assigned component label raise change notifications, so
 * the view restyles as chunks are tagged.
 */
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Syntax.Phases
{
    public class SyntaxWordCell : BaseViewModel
    {
        public int WordIndex { get; set; }
        public string Text { get; set; } = "";

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        private string? _fixedLabel;
        public string? FixedLabel
        {
            get => _fixedLabel;
            set => SetProperty(ref _fixedLabel, value);
        }

        private bool _isLocked;
        public bool IsLocked
        {
            get => _isLocked;
            set => SetProperty(ref _isLocked, value);
        }
    }
}
