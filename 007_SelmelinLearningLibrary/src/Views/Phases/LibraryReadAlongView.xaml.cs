/*
 * Hosts the read-along board markup with no code of its own.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Library.Views.Phases;


/// <summary>
/// 문장낭독 보드(녹음·듣기).
/// </summary>
public partial class LibraryReadAlongView : UserControl
{
    public LibraryReadAlongView() => InitializeComponent();
}
