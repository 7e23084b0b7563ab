/*
 * Code-behind that only loads this mock day view's XAML layout.
 */
using Selmelin.Learning.Library.ViewModels.Phases;

namespace Selmelin.Learning.Library.Views.Phases.Mock;

public partial class LibraryMockDayView
{
    public LibraryMockDayView()
    {
        InitializeComponent();
    }
}
