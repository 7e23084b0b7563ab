using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	/// <summary>The book's celebration end page — static confetti over the end.png backdrop.</summary>
	public partial class PhonicsUnitEndView : UserControl
	{
		/// <summary>
		/// There is no Loaded handler, so nothing starts or stops here.
		/// </summary>
		public PhonicsUnitEndView()
		{
			InitializeComponent();
		}
	}
}
