using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views.Phases
{
    /// <summary>
    /// Static grapheme tile view.
    /// Bindings live in the XAML; no code-behind logic.
    /// </summary>
    public partial class PhonicsLetterTilesView : UserControl
    {
        public PhonicsLetterTilesView()
        {
            // Nothing else runs here.
            InitializeComponent();
        }
    }
}
