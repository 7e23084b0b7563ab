using System.Windows.Controls;

namespace Selmelin.Learning.Library.Views;

/// <summary>라이브러리 화면 — 지금 단계의 뷰모델을 그 뷰로 보인다.</summary>
public partial class LibraryLearningView : UserControl
{
    public LibraryLearningView()
    {
        InitializeComponent();
    }
}
