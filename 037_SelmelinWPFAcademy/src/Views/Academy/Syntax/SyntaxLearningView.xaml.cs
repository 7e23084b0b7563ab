using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Syntax;

/// <summary>
/// Syntax 학습 전체 화면 사용자 컨트롤입니다.
/// </summary>
public partial class SyntaxLearningView : UserControl
{
    /// <summary>
    /// 기존 DataTemplate 호환용 parameterless constructor입니다.
    /// </summary>
    public SyntaxLearningView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 테스트와 명시적 wiring을 위해 ViewModel을 즉시 할당합니다.
    /// </summary>
    /// <param name="viewModel">표시할 Syntax 학습 ViewModel입니다.</param>
    public SyntaxLearningView(object viewModel) : this()
    {
        // Assigned after InitializeComponent, so bindings in the markup resolve against this view
        // model straight away.
        DataContext = viewModel;
    }
}
