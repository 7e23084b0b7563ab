/*
 * Holds one passage sentence as its source sentence id plus the ordered word view models displayed
 * for it.
 */
using System.Collections.ObjectModel;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    public class PassageSentence : BaseViewModel
    {
        public ObservableCollection<PassageWord> Words { get; } = new();
        public int SentenceId { get; set; }
    }
}
