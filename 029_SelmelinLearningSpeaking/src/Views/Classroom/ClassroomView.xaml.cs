using System.Windows.Controls;

namespace Selmelin.Learning.Speaking.Views.Classroom;

/// <summary>교실영어 한 회차 — 복습과 새 표현 화면을 차례로 보인다.</summary>
public partial class ClassroomView : UserControl
{
    public ClassroomView() => InitializeComponent();
}
