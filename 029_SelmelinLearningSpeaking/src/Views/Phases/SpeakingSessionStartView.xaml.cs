using System.Windows.Controls;

namespace Selmelin.Learning.Speaking.Views.Phases;

/// <summary>Speaking 세션 시작 안내 화면.</summary>
public partial class SpeakingSessionStartView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SpeakingSessionStartView() => InitializeComponent();
}
