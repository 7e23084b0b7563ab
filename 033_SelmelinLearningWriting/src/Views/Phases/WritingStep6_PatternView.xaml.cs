using System.Windows.Controls;

namespace Selmelin.Learning.Writing.Views.Phases;

/// <summary>
/// 라이팅 6단계: N회 반복 패턴 테스트 뷰
/// </summary>
public partial class WritingStep6_PatternView : UserControl
{
    /// <summary>
    /// This view's data comes from the inherited DataContext.
    /// </summary>
    public WritingStep6_PatternView()
    {
        InitializeComponent();
    }
}
