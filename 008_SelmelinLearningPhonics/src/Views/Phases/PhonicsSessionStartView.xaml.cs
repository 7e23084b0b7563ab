using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	/// <summary>"Can anyone beat 2 minutes?" — a static card with no logic or narration of its own.</summary>
	public partial class PhonicsSessionStartView : UserControl
	{
		/// <summary>
		/// Nothing here binds or starts a ViewModel.
		/// </summary>
		public PhonicsSessionStartView()
		{
			InitializeComponent();
		}
	}
}
