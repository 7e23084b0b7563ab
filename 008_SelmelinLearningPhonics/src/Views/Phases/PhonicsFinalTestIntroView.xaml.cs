using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>
/// Code-behind for the FinalTestIntro panel.
/// </summary>
public partial class PhonicsFinalTestIntroView : UserControl
{
    /// <summary>
    /// Code-behind only loads the markup; the panel has no logic of its own.
    /// </summary>
    public PhonicsFinalTestIntroView()
    {
        InitializeComponent();
    }
}
