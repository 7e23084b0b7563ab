/*
 * Code-behind for a read page that passes its load event and card-image failures on to the
 * PhonicsReadViewModel in its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	public partial class PhonicsReadView : UserControl
	{
		public PhonicsReadView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Looked up again on each event, so while the DataContext is null or another type, both
		/// handlers do nothing.
		/// </summary>
		private PhonicsReadViewModel? Vm => DataContext as PhonicsReadViewModel;

		private void View_Loaded(object sender, RoutedEventArgs e) => Vm?.OnViewLoaded();

		// A missing or broken card image is reported to the ViewModel.
		private void CardImage_ImageFailed(object sender, ExceptionRoutedEventArgs e) => Vm?.HandleImageFailed();
	}
}
