/*
 * Code-behind that only loads the XAML for the listening result step.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Listening.Phases;

public partial class ListeningStep2_ResultView : UserControl
{
    public ListeningStep2_ResultView()
    {
        InitializeComponent();
    }
}
