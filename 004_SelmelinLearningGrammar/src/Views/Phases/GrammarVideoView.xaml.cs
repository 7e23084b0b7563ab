/*
 * Code-behind for the video phase view; it only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Selmelin.Learning.Grammar.Views.Phases;

/// <summary>视频播放界面。</summary>
public partial class GrammarVideoView : UserControl
{
    public GrammarVideoView()
    {
        InitializeComponent();
    }
}
