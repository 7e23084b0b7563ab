/*
 * Starts the PhonicsWordsViewModel in its DataContext once the view loads; with any other
 * DataContext, loading does nothing.
 */
using System.Windows.Controls;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	public partial class PhonicsWordsView : UserControl
	{
		public PhonicsWordsView()
		{
			InitializeComponent();
		}

		private void View_Loaded(object sender, System.Windows.RoutedEventArgs e) =>
			(DataContext as PhonicsWordsViewModel)?.OnViewLoaded();
	}
}
