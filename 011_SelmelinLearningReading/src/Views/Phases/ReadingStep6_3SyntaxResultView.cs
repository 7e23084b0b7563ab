/*
 * Code-behind for the syntax result view; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Reading.Views.Phases
{
    public partial class ReadingStep6_3SyntaxResultView : UserControl
    {
        public ReadingStep6_3SyntaxResultView()
        {
            InitializeComponent();
        }
    }
}
