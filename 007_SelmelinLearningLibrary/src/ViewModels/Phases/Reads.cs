using System.Windows.Input;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases
{
	//----------------------------------------------------------------
	/// <summary>Pairing of a WORDS row with its place in the reading sequence.</summary>
	public sealed record LibraryWordSpot(
		LibraryWord Word,
		LibrarySentenceLine Line,
		LibraryReadWord Spot);

	//----------------------------------------------------------------
	/// <summary>A tappable card in the read view — shows the English word or its meaning.</summary>
	public sealed class LibraryWordTile : BaseViewModel
	{
		public LibraryWordTile(LibraryWordCard card, bool isEnglish, Action<LibraryWordTile> pick)
		{
			Card = card;
			IsEnglish = isEnglish;
			// Text is fixed at construction, so a tile never switches sides; a second tile is
			// needed to show the other face of the same card.
			Text = isEnglish ? card.Word : card.Meaning;
			// The command passes the tile itself, so the handler can tell the English and meaning
			// tiles of one card apart.
			PickCommand = new RelayCommand(() => pick(this));
		} // LibraryWordTile

		public LibraryWordCard Card { get; }
		public bool IsEnglish { get; }
		public string Text { get; }

		/// <summary>
		/// Look starts as "Idle" and raises change notification through SetProperty, so the view
		/// can restyle the tile when a pick changes it.
		/// </summary>
		string _look = "Idle";
		public string Look
		{
			get => _look;
			set => SetProperty(ref _look, value);
		} // Look

		public ICommand PickCommand { get; }
	} // LibraryWordTile

	/// <summary>A read word as a four choice question (<c>CHOICE</c>).</summary>
	public sealed class LibraryWordQuestion
	{
		public LibraryWordQuestion(
			LibraryWordCard card, int no, IReadOnlyList<LibraryWordCard> choices,
			Action<LibraryQuizOption> pick)
		{
			Card = card;

			// Answer stays 0 when the card is not among the choices, giving an answer of "0" that
			// matches no option.
			var answer = 0;

			// The loop never breaks, so if the card appears more than once the last matching
			// position wins; the answer is 1-based, e.g. a match at index 2 gives "3".
			for (var i = 0; i < choices.Count; i++)
			{
				if (choices[i] == card)
				{
					answer = i + 1;
				} // if
			} // for

			// Fewer than four choices leave the missing Choice slots null rather than failing;
			// choices past the fourth are dropped from the options but can still set the answer,
			// e.g. a match at index 4 gives "5".
			Item = new LibraryQuizItem(new LibraryQuiz
			{
				QuizNo = no,
				QuizType = "CHOICE",
				Question = card.Word,
				Choice1 = choices.ElementAtOrDefault(0)?.Meaning,
				Choice2 = choices.ElementAtOrDefault(1)?.Meaning,
				Choice3 = choices.ElementAtOrDefault(2)?.Meaning,
				Choice4 = choices.ElementAtOrDefault(3)?.Meaning,
				Answer = answer.ToString()
			}, no, pick, true);
		} // LibraryWordQuestion

		public LibraryWordCard Card { get; }
		public LibraryQuizItem Item { get; }

		public void Reset() => Item.Reset();
	} // LibraryWordQuestion

	//----------------------------------------------------------------
	/// <summary>One step number in the read view's progress row.</summary>
	public sealed class LibraryWordChip : BaseViewModel
	{
		public LibraryWordChip(int no)
		{
			NoText = no.ToString();
		} // LibraryWordChip

		public string NoText { get; }

		string _look = "Upcoming";
		public string Look
		{
			get => _look;
			set => SetProperty(ref _look, value);
		} // Look
	} // LibraryWordChip

	//----------------------------------------------------------------
	/// <summary>Studying word phase — a numbered phase card in the hub.</summary>
	public sealed class LibraryWordStep : BaseViewModel
	{
		public LibraryWordStep(int no, string name, string sub)
		{
			NoText = no.ToString();
			Name = name;
			Sub = sub;
		} // LibraryWordStep

		public string NoText { get; }
		public string Name { get; }
		public string Sub { get; }

		string _look = "Todo";
		public string Look
		{
			get => _look;
			set => SetProperty(ref _look, value);
		} // Look
	} // LibraryWordStep
} // Selmelin.Learning.Library.ViewModels.Phases
