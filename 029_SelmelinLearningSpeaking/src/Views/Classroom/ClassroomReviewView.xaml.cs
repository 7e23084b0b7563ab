/*
 * Code-behind that hands the view's load to its ClassroomReviewViewModel, which starts the first
 * speaking turn.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Speaking.ViewModels.Classroom;

namespace Selmelin.Learning.Speaking.Views.Classroom;

/// <summary>떠올려 말하기 — 화면이 열리면 첫 말하기를 시작한다.</summary>
public partial class ClassroomReviewView : UserControl
{
    public ClassroomReviewView() => InitializeComponent();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Does nothing when DataContext is unset or is another type.
        if (DataContext is ClassroomReviewViewModel vm) vm.OnViewLoaded();
    }
}
