/*
 * Tells the choice view model that its view is ready whenever the control loads or receives a new
 * data context of that type.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>
/// PhonicsChoiceView.xaml.cs
///
/// 読み込み時と DataContext の変更時に ViewModel へ通知します。
/// </summary>
public partial class PhonicsChoiceView : UserControl
{
    public PhonicsChoiceView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
            (DataContext as PhonicsChoiceViewModel)?.OnViewLoaded();
    }

    /// <summary>
    /// With both triggers, OnViewLoaded can run twice for the same view model.
    /// </summary>
    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        (DataContext as PhonicsChoiceViewModel)?.OnViewLoaded();
    }
}
