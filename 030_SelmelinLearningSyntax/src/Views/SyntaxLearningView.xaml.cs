using System.Windows.Controls;

namespace Selmelin.Learning.Syntax.Views;

public partial class SyntaxLearningView : UserControl
{
    /// <summary>
    /// Parameterless constructor for XAML; DataContext is set by the caller.
    /// </summary>
    public SyntaxLearningView() => InitializeComponent();

    /// <summary>BasePage.CreateChild()가 학습 VM을 넘기고 이 생성자로 생성한다(외부 컨트롤 관례 — 생성자 인자는 자식ViewModel).</summary>
    public SyntaxLearningView(object viewModel) : this() { DataContext = viewModel; }
}
