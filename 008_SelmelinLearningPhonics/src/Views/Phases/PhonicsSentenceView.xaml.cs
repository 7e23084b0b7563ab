using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	public partial class PhonicsSentenceView : UserControl
	{
		public PhonicsSentenceView()
		{
			InitializeComponent();
			// Start the ViewModel also when it arrives after the view has loaded.
			DataContextChanged += (_, _) => (DataContext as PhonicsSentenceViewModel)?.OnViewLoaded();
		}

		private void View_Loaded(object sender, RoutedEventArgs e) => (DataContext as PhonicsSentenceViewModel)?.OnViewLoaded();
	}
}
