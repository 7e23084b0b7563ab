using System.Windows;
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Writing.Phases;

/// <summary>
/// 라이팅 학습 시작 전 카드 화면 뷰
/// </summary>
public partial class WritingSessionStartView : UserControl
{
    /// <summary>
    /// The start card's data comes only from the DataContext it inherits.
    /// </summary>
    public WritingSessionStartView()
    {
        InitializeComponent();
    }
}
