/*
 * Code-behind of the reading screen. It stops the view model's audio on unload and wires chunk
 * text boxes to the writing phase, forwarding Enter and focusing a box when its chunk asks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Reading.ViewModels;
using Selmelin.Learning.Reading.ViewModels.Phases;

namespace Selmelin.Learning.Reading.Views;

public partial class ReadingLearningView : UserControl
{
    public ReadingLearningView()
    {
        InitializeComponent();

        Unloaded += (_, _) => (DataContext as ReadingLearningViewModel)?.StopAudio();
    }

    private async void Chunk_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter during the writing phase is handled; other keys and phases pass through
        // untouched.
        if (e.Key != Key.Enter || DataContext is not ReadingLearningViewModel { CurrentPhaseViewModel: ReadingStep3_2WriteViewModel write })
            return;
        e.Handled = true;
        // The chunk is the text box's DataContext.
        await write.OnChunkEnterPressedAsync((ChunkInput)((FrameworkElement)sender).DataContext);
    }

    private void Chunk_Loaded(object sender, RoutedEventArgs e)
    {
        var box = (TextBox)sender;
        ((ChunkInput)box.DataContext).FocusRequested += (_, _) => box.Focus();
    }
}
