using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	/// <summary>
	/// The "cube the words" page — letters in cubes, rolling and sliding into place
	/// (<see cref="PhonicsCubeBoard"/>). The ViewModel drives the page; this view hands it the
	/// board's actions.
	/// </summary>
	public partial class PhonicsWordCubesView : UserControl
	{
		public PhonicsWordCubesView()
		{
			InitializeComponent();
			// Re-attaches on a DataContext swap, so each new ViewModel gets the board hooks before
			// it starts.
			DataContextChanged += (_, _) => AttachViewModel();
		}

		private PhonicsWordCubesViewModel? Vm => DataContext as PhonicsWordCubesViewModel;

		private void View_Loaded(object sender, RoutedEventArgs e) => AttachViewModel();

		private void AttachViewModel()
		{
			var vm = Vm; if (vm is null) return;
			// The hooks must be set before OnViewLoaded, which may call them straight away.
			vm.SetWordCubesAsync = CubeBoard.SetWordCubesAsync;
			vm.RollCubesAsync = CubeBoard.RollCubesAsync;
			vm.OnViewLoaded();
		}
	}
}
