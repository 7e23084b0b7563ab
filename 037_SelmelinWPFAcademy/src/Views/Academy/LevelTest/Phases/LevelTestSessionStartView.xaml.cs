/*
 * Copies the Tag string of the checked radio button into the matching selection property (grade,
 * study period or self level) of the view model in DataContext. Each handler does nothing when
 * DataContext is not that view model or the sender is not a RadioButton whose Tag is a string.
 */
using System.Windows.Controls;
using Selmelin.WPF.Academy.ViewModels.Academy.LevelTest.Phases;

namespace Selmelin.WPF.Academy.Views.Academy.LevelTest.Phases;

public partial class LevelTestSessionStartView : UserControl
{
    public LevelTestSessionStartView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wired from XAML; a radio button with a null or non-string Tag leaves SelectedGrade
    /// unchanged, so the earlier choice stays.
    /// </summary>
    private void GradeRadio_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is LevelTestSessionStartViewModel vm)
        {
            if (sender is RadioButton { Tag: string grade })
            {
                vm.SelectedGrade = grade;
            }
        }
    }

    private void StudyPeriodRadio_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is LevelTestSessionStartViewModel vm)
        {
            if (sender is RadioButton { Tag: string period })
            {
                vm.SelectedStudyPeriod = period;
            }
        }
    }

    private void SelfLevelRadio_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is LevelTestSessionStartViewModel vm)
        {
            if (sender is RadioButton { Tag: string level })
            {
                vm.SelectedSelfLevel = level;
            }
        }
    }
}
