using System.Windows.Controls;
using Selmelin.WPF.Academy.ViewModels.Academy.Writing;

namespace Selmelin.WPF.Academy.Views.Academy.Writing;

public partial class WritingLearningView : UserControl
{
    /// <summary>
    /// XAML 리소스 로드용(let InitializeComponent resolve)
    /// </summary>
    public WritingLearningView()
    {
        // With this constructor alone, bindings stay unresolved until a parent provides a
        // DataContext.
        InitializeComponent();
    }

    /// <summary>
    /// 학습 시작용 (VM에서 참조된 경우 대응)
    /// </summary>
    public WritingLearningView(WritingLearningViewModel viewModel) : this()
    {
        // Chaining to this() builds the visual tree before the view model is attached.
        DataContext = viewModel;
    }
}
