using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>
/// Code-behind for the FinalTestEnd panel.
/// </summary>
public partial class PhonicsFinalTestEndView : UserControl
{
    /// <summary>
    /// Code-behind only loads the markup; the panel has no logic of its own.
    /// </summary>
    public PhonicsFinalTestEndView()
    {
        InitializeComponent();
    }
}
