using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Ebooks;

/// <summary>
/// 전자책 선반 화면.
/// </summary>
public partial class EbooksShelfView : UserControl
{
    /// <summary>
    /// Shelf screen; all behaviour is in XAML.
    /// </summary>
    public EbooksShelfView()
    {
        InitializeComponent();
    }
}
