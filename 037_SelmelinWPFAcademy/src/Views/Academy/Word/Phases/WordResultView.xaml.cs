/*
 * Word result view that only loads its markup; no code-behind logic.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Word.Phases;

public partial class WordResultView : UserControl
{
    public WordResultView()
    {
        InitializeComponent();
    }
}
