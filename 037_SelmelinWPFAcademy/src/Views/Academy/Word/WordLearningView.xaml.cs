/*
 * Word learning view that only loads its markup; no code-behind logic.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Word;

public partial class WordLearningView : UserControl
{
    public WordLearningView()
    {
        InitializeComponent();
    }
}
