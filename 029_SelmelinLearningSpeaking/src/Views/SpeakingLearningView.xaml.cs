using System.Windows.Controls;

namespace Selmelin.Learning.Speaking.Views;

/// <summary>
/// Speaking 학습 전체 화면 사용자 컨트롤입니다.
/// </summary>
public partial class SpeakingLearningView : UserControl
{
    /// <summary>
    /// 기존 DataTemplate 호환용 parameterless constructor입니다.
    /// </summary>
    public SpeakingLearningView() => InitializeComponent();
}
