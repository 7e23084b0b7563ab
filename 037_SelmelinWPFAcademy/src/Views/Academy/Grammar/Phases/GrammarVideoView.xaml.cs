using System.Windows;
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Grammar.Phases
{
    /// <summary>
    /// GrammarVideoView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class GrammarVideoView : UserControl
    {
        /// <summary>
        /// Video screen; no code-behind logic.
        /// </summary>
        public GrammarVideoView()
        {
            InitializeComponent();
        }
    }
}
