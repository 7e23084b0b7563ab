/*
 * Keeps keyboard focus on InputBox and submits the answer through the view model on Space or
 * Enter.
 */
namespace Selmelin.Learning.Writing.Views.Phases;

public partial class WritingStep1_VocaView : System.Windows.Controls.UserControl
{
    public WritingStep1_VocaView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        DataContextChanged += (_, _) => FocusInputBox();
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        FocusInputBox();
    }

    private void FocusInputBox()
    {
        // Queuing at Input priority lets focus land after higher-priority pending work, such as a
        // fresh DataContext being applied.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            InputBox.Focus();
            System.Windows.Input.Keyboard.Focus(InputBox);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }
    private async void InputBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Space && e.Key != System.Windows.Input.Key.Return)
            return;
        
        // Marking the key handled stops the space or newline from reaching the box.
        e.Handled = true; 

        if (DataContext is ViewModels.Phases.WritingStep1_VocaViewModel vm)
        {
            // Focus is restored after submitting, because the submission may change the bound
            // step.
            await vm.SubmitAsync();
            FocusInputBox();
        }
    }
}
