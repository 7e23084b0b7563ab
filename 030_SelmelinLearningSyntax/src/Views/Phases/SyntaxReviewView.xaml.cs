using System.Windows.Controls;

namespace Selmelin.Learning.Syntax.Views.Phases;

/// <summary>SyntaxReviewView 사용자 컨트롤.</summary>
public partial class SyntaxReviewView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SyntaxReviewView() => InitializeComponent();
}
