using System.Windows.Controls;

namespace Selmelin.Learning.Word.Views.Phases.Controls;

/// <summary>
/// 1.1 Read, text column: thin host view. The frame is in
/// <see cref="WordStep1_1ReadView"/>; this user control is one column's content.
/// </summary>
public partial class Step1_1TextControl : UserControl
{
    public Step1_1TextControl()
    {
        // No logic here; content binds through the inherited DataContext.
        InitializeComponent();
    }
}
