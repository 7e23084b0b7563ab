/*
 * Code-behind for the exam phase view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Grammar.Views.Phases;

/// <summary>考试题界面。</summary>
public partial class GrammarExamView : UserControl
{
    public GrammarExamView()
    {
        InitializeComponent();
    }
}
