/*
 * Code-behind that tells the exam view model when the native-speaker audio has finished playing.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Speaking.ViewModels.Phases;

namespace Selmelin.Learning.Speaking.Views.Phases;

/// <summary>말하기 시험 화면 — 원어민 음성이 끝나면 화면 모델에 알린다.</summary>
public partial class SpeakingStep2_ExamView : UserControl
{
    public SpeakingStep2_ExamView() => InitializeComponent();

    private void NativePlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Does nothing when DataContext is unset or is not a SpeakingStep2_ExamViewModel.
        if (DataContext is SpeakingStep2_ExamViewModel vm) vm.NotifyNativeAudioEnded();
    }
}
