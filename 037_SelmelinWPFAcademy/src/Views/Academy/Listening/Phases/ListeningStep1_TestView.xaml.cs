/*
 * Code-behind that only loads the XAML for the listening test step.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Listening.Phases;

public partial class ListeningStep1_TestView : UserControl
{
    public ListeningStep1_TestView()
    {
        InitializeComponent();
    }
}
