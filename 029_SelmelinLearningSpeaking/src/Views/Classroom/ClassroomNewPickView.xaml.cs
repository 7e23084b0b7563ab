using System.Windows.Controls;

namespace Selmelin.Learning.Speaking.Views.Classroom;

/// <summary>새 표현 고르기와 따라 말하기.</summary>
public partial class ClassroomNewPickView : UserControl
{
    public ClassroomNewPickView() => InitializeComponent();
}
