using System.Windows.Controls;

namespace Selmelin.Learning.Writing.Views.Phases;

/// <summary>
/// 라이팅 6단계: 패턴 테스트 결과 화면 뷰
/// </summary>
public partial class WritingStep6_ResultView : UserControl
{
    /// <summary>
    /// This view's data comes from the inherited DataContext.
    /// </summary>
    public WritingStep6_ResultView()
    {
        InitializeComponent();
    }
}
