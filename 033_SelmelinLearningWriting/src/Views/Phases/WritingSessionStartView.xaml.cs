/*
 * Code-behind for the session-start view; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Kit.Controls;

namespace Selmelin.Learning.Writing.Views.Phases;

public partial class WritingSessionStartView : UserControl
{
    public WritingSessionStartView()
    {
        InitializeComponent();
    }
}
