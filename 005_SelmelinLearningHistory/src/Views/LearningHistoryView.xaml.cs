/*
 * Code-behind for the history view, whose constructor loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.History.Views;

public partial class LearningHistoryView : UserControl
{
    public LearningHistoryView() => InitializeComponent();
}
