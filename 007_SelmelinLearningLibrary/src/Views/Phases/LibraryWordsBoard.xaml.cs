/*
 * Code-behind that only loads this board's XAML layout on construction.
 */
using Selmelin.Learning.Library.ViewModels.Phases;

namespace Selmelin.Learning.Library.Views.Phases;

public partial class LibraryWordsBoard
{
    public LibraryWordsBoard()
    {
        InitializeComponent();
    }
}
