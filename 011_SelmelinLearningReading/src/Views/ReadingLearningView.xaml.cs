using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Reading.ViewModels;

namespace Selmelin.Learning.Reading.Views;

public partial class ReadingLearningView : UserControl
{
    /// <summary>
    /// Audio stops on unload so leaving the screen never leaves playback running.
    /// </summary>
    public ReadingLearningView()
    {
        InitializeComponent();

        Unloaded += (_, _) => (DataContext as ReadingLearningViewModel)?.StopAudio();
    }
}
