using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	/// <summary>The Rotation 1 test page — the ViewModel is started once the view has loaded.</summary>
	public partial class PhonicsRotation1testView : UserControl
	{
		public PhonicsRotation1testView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Runs only on Loaded, so a ViewModel that arrives later is never started from here.
		/// </summary>
		private void View_Loaded(object sender, RoutedEventArgs e) => (DataContext as PhonicsRotation1testViewModel)?.OnViewLoaded();
	}
}
