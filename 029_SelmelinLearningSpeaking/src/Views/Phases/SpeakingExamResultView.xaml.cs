using System.Windows.Controls;

namespace Selmelin.Learning.Speaking.Views.Phases;

/// <summary>Speaking 결과 Phase 화면.</summary>
public partial class SpeakingExamResultView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SpeakingExamResultView() => InitializeComponent();
}
