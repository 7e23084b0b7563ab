using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	/// <summary>
	/// Rotation 1: rolling alphabet letters — a 3D cube rolls forward to show the next letter on
	/// each step. The View owns the 3D animation; the ViewModel asks for each roll through
	/// <c>RollToLetterAsync</c> and holds the letter shown on the front.
	/// </summary>
	public partial class PhonicsRotation1View : UserControl
	{
		/// <summary>
		/// Length of one roll; the awaited roll task completes no earlier than this.
		/// </summary>
		const int RollMs = 1000;

		public PhonicsRotation1View()
		{
			InitializeComponent();
			// The brushes are pointed at the hidden source borders here, so text changes there
			// show on the cube faces.
			FrontFaceBrush.Visual = FrontFaceSource; // live brushes — the letters update as the ViewModel swaps them
			TopFaceBrush.Visual = TopFaceSource;
		}

		private PhonicsRotation1ViewModel? Vm => DataContext as PhonicsRotation1ViewModel;

		private void View_Loaded(object sender, RoutedEventArgs e)
		{
			// The roll hook is handed over only when the view loads, so a ViewModel assigned later
			// has no way to roll the cube.
			if (Vm != null) Vm.RollToLetterAsync = RollToLetterAsync;
		}

		/// <summary>Show the new letter on the top face, roll the cube forward 90° so the top face
		/// comes to the front, and only once it has landed commit that letter to the front face and
		/// set the cube flat again. The returned task completes after the roll.</summary>
		private async Task RollToLetterAsync(string letter)
		{
			// The ViewModel is captured once so the letter is committed to the same instance that
			// asked for the roll.
			var vm = Vm; if (vm is null) return;

			TopLetterText.Text = letter;            // the incoming letter shows on the top face
			await AnimateRollAsync();               // the cube rolls forward onto the top face

			vm.CurrentLetter = letter;              // it's on the front now — clear the top so the next
			TopLetterText.Text = "";                // roll's top letter only appears once it is set

			// Reset the cube flat so the next roll starts from the committed front —
			// clears the held animation and zeroes the angle.
			CubeRotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, null);
			// Clearing the animation first matters: while it still holds the property, setting the
			// local angle would have no visible effect.
			CubeRotation.Angle = 0;
		}

		private Task AnimateRollAsync()
		{
			var tcs = new TaskCompletionSource();
			var anim = new DoubleAnimation(0, 90, TimeSpan.FromMilliseconds(RollMs))
			{
				EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
			};
			// The roll ends only when Completed fires; if the animation is replaced before it
			// finishes, the task may never complete.
			anim.Completed += (_, _) => tcs.TrySetResult();
			// The animation holds the cube at 90° until RollToLetterAsync commits the letter and resets it.
			CubeRotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, anim);
			return tcs.Task;
		}
	}
}
