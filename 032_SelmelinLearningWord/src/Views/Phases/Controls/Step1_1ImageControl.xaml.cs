using System.Windows.Controls;

namespace Selmelin.Learning.Word.Views.Phases.Controls;

/// <summary>
/// 1.1 Read, image column: thin host view. The frame is in
/// WordStep1_1ReadView; this user control is the image column's content.
/// </summary>
public partial class Step1_1ImageControl : UserControl
{
    public Step1_1ImageControl()
    {
        // No logic here; content binds through the inherited DataContext.
        InitializeComponent();
    }
}
