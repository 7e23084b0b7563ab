/*
 * Carries one space-separated token of a passage, together with the state that
 * ReadingStep1_1PassageViewModel changes while it takes a target word through a learn cycle and
 * then a typed meaning test. The learn cycle covers meaning, mic, blink, round dots and the
 * split-and-merge view for decomposed words; the test covers input, grading, mark and answer.
 * Plain auto-properties describe the token and are filled in when the passage is built. The rest
 * go through SetProperty because they change while the word is on screen. RepDot and DecompPart
 * are small item types that fill this word's two collections.
 */
using System.Collections.ObjectModel;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    public class PassageWord : BaseViewModel
    {
        private bool _isLearned;
        private bool _isActive;
        private bool _isBlinking;
        private bool _showMeaning;
        private bool _showMic;
        private int  _currentRound;
        private bool _isSplit;
        private bool _isMerging;
        private bool _showMerged;
        private bool _isTestActive;
        private bool _isGrading;
        private TestMark _mark;
        private bool _showAnswer;
        private TestResult _result;
        private int _testNo;
        /// <summary>
        /// Starts empty, and SubmitAnswerAsync ignores a blank or whitespace answer without locking
        /// the input.
        /// </summary>
        private string _inputAnswer = "";
        /// <summary>
        /// SubmitAnswerAsync refuses to grade while this is false; it is cleared at submission and
        /// set again by the next ShowTestWord or by a failed grade.
        /// </summary>
        private bool _inputEnabled = true;

        public string Text { get; set; } = "";
        /// <summary>
        /// Zero-based position among the space-split tokens of the sentence; together with
        /// SentenceId it is the key used to match a ReadingWordItem.
        /// </summary>
        public int  WordIndex { get; set; }
        /// <summary>
        /// Only target words get commands, a WordItem and a meaning, and only they count toward
        /// TargetTotal.
        /// </summary>
        public bool IsTarget { get; set; }
        public string MeaningLabel { get; set; } = "";
        public ReadingWordItem? WordItem { get; set; }

        public bool IsLearned
        {
            get => _isLearned;
            set => SetProperty(ref _isLearned, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public bool IsBlinking
        {
            get => _isBlinking;
            set => SetProperty(ref _isBlinking, value);
        }

        public bool ShowMeaning
        {
            get => _showMeaning;
            set => SetProperty(ref _showMeaning, value);
        }

        public bool ShowMic
        {
            get => _showMic;
            set => SetProperty(ref _showMic, value);
        }

        /// <summary>
        /// ActivateWord overwrites this with every activation; it raises no notification, so
        /// BuildRepDots must run after a change for the dots to follow.
        /// </summary>
        public int TotalRounds { get; set; } = 3;

        public int CurrentRound
        {
            get => _currentRound;
            set => SetProperty(ref _currentRound, value);
        }

        /// <summary>
        /// Rebuilt as a whole on each round change; RepDot.State is a plain property, so a changed
        /// state shows up only as new items.
        /// </summary>
        public ObservableCollection<RepDot> RepDots { get; } = new();

        /// <summary>
        /// Rebuilds the dots from TotalRounds and CurrentRound; e.g. 3 rounds at round 2 gives
        /// Done, Now, Pending. With one round or fewer no dots are shown.
        /// </summary>
        public void BuildRepDots()
        {
            RepDots.Clear();
            if (TotalRounds <= 1) return;
            for (int i = 1; i <= TotalRounds; i++)
            {
                // CurrentRound 0 makes every dot Pending, and a round above TotalRounds makes
                // every dot Done.
                RepDotState state = i < CurrentRound  ? RepDotState.Done
                                  : i == CurrentRound ? RepDotState.Now
                                  :                     RepDotState.Pending;
                RepDots.Add(new RepDot { State = state });
            }
        }

        public RelayCommand? SelectCommand { get; set; }
        public RelayCommand? MicTapCommand { get; set; }

        /// <summary>
        /// Runs the same handler as SubmitAnswerCommand, which grades whichever word is the current
        /// test word, not necessarily this one.
        /// </summary>
        public RelayCommand? SubmitCommand { get; set; }

        /// <summary>
        /// Set only for DECOMPOSE items whose decomposition text yields at least one part.
        /// </summary>
        public bool IsDecompose { get; set; }
        public ObservableCollection<DecompPart> DecompParts { get; } = new();

        public bool IsSplit
        {
            get => _isSplit;
            set => SetProperty(ref _isSplit, value);
        }

        public bool IsMerging
        {
            get => _isMerging;
            set => SetProperty(ref _isMerging, value);
        }

        public bool ShowMerged
        {
            get => _showMerged;
            set => SetProperty(ref _showMerged, value);
        }

        public bool IsTestActive
        {
            get => _isTestActive;
            set => SetProperty(ref _isTestActive, value);
        }

        public string InputAnswer
        {
            get => _inputAnswer;
            set => SetProperty(ref _inputAnswer, value);
        }

        public bool InputEnabled
        {
            get => _inputEnabled;
            set => SetProperty(ref _inputEnabled, value);
        }

        public bool IsGrading
        {
            get => _isGrading;
            set => SetProperty(ref _isGrading, value);
        }

        public TestMark Mark
        {
            get => _mark;
            set => SetProperty(ref _mark, value);
        }

        public bool ShowAnswer
        {
            get => _showAnswer;
            set => SetProperty(ref _showAnswer, value);
        }

        public TestResult Result
        {
            get => _result;
            set => SetProperty(ref _result, value);
        }

        /// <summary>
        /// One-based position in the current round's shuffled test queue; entering test mode resets
        /// it to 0.
        /// </summary>
        public int TestNo
        {
            get => _testNo;
            set => SetProperty(ref _testNo, value);
        }
    }

    public class RepDot : BaseViewModel
    {
        public RepDotState State { get; set; }
    }

    public class DecompPart : BaseViewModel
    {
        /// <summary>
        /// Fragment text with any enclosing brackets already removed by ParseDecomp.
        /// </summary>
        public string Fragment { get; set; } = "";
        public string Meaning { get; set; } = "";
        /// <summary>
        /// Root for the first bracketed fragment of a word; every other fragment is Affix.
        /// </summary>
        public DecompRole Role { get; set; }
    }
}
