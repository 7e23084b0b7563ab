using System.Windows.Controls;

namespace Selmelin.Learning.Writing.Views.Phases;

/// <summary>
/// 라이팅 5단계: 단어·문장 테스트 결과 화면 뷰
/// </summary>
public partial class WritingStep5_ResultView : UserControl
{
    /// <summary>
    /// Results come only from the inherited DataContext.
    /// </summary>
    public WritingStep5_ResultView()
    {
        InitializeComponent();
    }
}
