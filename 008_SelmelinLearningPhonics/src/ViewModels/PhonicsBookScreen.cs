/*
 * Holds the display data for the phonics book screen. A group has an optional example sentence,
 * which is split into one or two lines and sets a side column width, and a list of word cards.
 * Each word card holds sound segments, choice letters and voiceless/voiced th pairs. Intro steps
 * and match sections hold numbered step text, letters and picture cards. Change notices are raised
 * only for a word card's image and playing state and for an intro step's playing state; every
 * other value is a plain property.
 */
using System.Collections.Generic;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels
{
    public class PhonicsBookGroup
    {
        public bool HasExample { get; }
        public string ExampleLine1 { get; }
        public string ExampleLine2 { get; }
        public bool HasExampleLine2 => ExampleLine2.Length > 0;
        public System.Windows.GridLength SideColumn { get; }

        /// <summary>
        /// The example is split on spaces, with empty entries dropped and each entry trimmed. A
        /// null example throws here, because Split is called on it directly.
        /// </summary>
        public PhonicsBookGroup(string example, int columns)
        {
            Columns = columns;

            // 예시 문장은 단어가 10개 이상이면 두 줄로 나눈다.
            var words = example.Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            HasExample = words.Length > 0;
            // Ten or more words are split in two, and an odd count puts the extra word on the
            // first line. For example, 11 words give half = (11 + 1) / 2 = 6, so line one has six
            // words and line two has five.
            if (words.Length >= 10)
            {
                int half = (words.Length + 1) / 2;
                // Words on a line are joined with five spaces, not one.
                ExampleLine1 = string.Join("     ", new List<string>(words).GetRange(0, half));
                ExampleLine2 = string.Join("     ", new List<string>(words).GetRange(half, words.Length - half));
            }
            else
            {
                ExampleLine1 = string.Join("     ", words);
                // The empty second line makes HasExampleLine2 false, so a sentence of nine or
                // fewer words shows as a single line.
                ExampleLine2 = "";
            }
            // Four or fewer words, including none at all, give the side column a star width of 15.
            // Longer examples collapse it to a star width of zero.
            SideColumn = words.Length <= 4
                ? new System.Windows.GridLength(15, System.Windows.GridUnitType.Star)
                : new System.Windows.GridLength(0, System.Windows.GridUnitType.Star);
        }

        public List<PhonicsBookWordItem> Words { get; } = new List<PhonicsBookWordItem>();

        public int Columns { get; }
    }

    /// <summary>
    /// 단어 카드의 음가 한 칸.
    /// </summary>
    public class PhonicsBookSegment
    {
        public bool IsBlank { get; set; }

        /// <summary>빈칸의 가로폭(DIP) — 글자 수에 비례한다.</summary>
        public double BlankWidth => 22 * Text.Length + 10;

        /// <summary>칸에 들어가는 음가 글자</summary>
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// 단어 카드 한 칸 — 낱말과 그림.
    /// </summary>
    public class PhonicsBookWordItem : BaseViewModel
    {
        public int No { get; set; }

        public string RowChoice { get; set; } = "";

        public bool IsLongBand { get; set; }
        public bool HasRowChoice => RowChoice.Length > 0;

        /// <summary>단어 원문</summary>
        public string Word { get; set; } = "";

        /// <summary>음가 단위 칸</summary>
        public List<PhonicsBookSegment> Segments { get; set; } = new List<PhonicsBookSegment>();

        public List<string> ChoiceLetters { get; set; } = new List<string>();
        public List<PhonicsBookThChoice> ThChoices { get; } = new List<PhonicsBookThChoice>();

        public System.Windows.Media.ImageSource? Image
        {
            get => _image;
            // HasImage is computed from _image, so its change notice is raised here by hand after
            // the new image is stored.
            set { SetProperty(ref _image, value); OnPropertyChanged(nameof(HasImage)); }
        }

        public bool HasImage => _image != null;

        public bool IsPlaying
        {
            get => _isPlaying;
            set => SetProperty(ref _isPlaying, value);
        }

        private System.Windows.Media.ImageSource? _image;
        private bool _isPlaying;
    }

    /// <summary>
    /// 북 인트로의 STEP 설명 한 단계.
    /// </summary>
    public class PhonicsBookIntroStep : BaseViewModel
    {
        public int StepNo { get; set; }
        /// <summary>
        /// StepNo 3 gives "STEP 3". Setting StepNo raises no change notice for this label.
        /// </summary>
        public string StepLabel => $"STEP {StepNo}";

        /// <summary>영어 설명 원문</summary>
        public string TextEn { get; set; } = "";

        /// <summary>설명 문장에 들어 있는 음가 글자</summary>
        public List<string> Letters { get; set; } = new List<string>();
        public bool HasLetters => Letters.Count > 0;

        public bool IsPlaying
        {
            get => _isPlaying;
            set => SetProperty(ref _isPlaying, value);
        }

        private bool _isPlaying;
    }

    /// <summary>
    /// th 선택 한 쌍 — 무성·유성.
    /// </summary>
    public class PhonicsBookThChoice
    {
        public bool IsVoiced { get; set; }

        public string Letters { get; set; } = "";

        public string Ipa { get; set; } = "";
    }

    public class PhonicsBookMatchSection
    {
        public int StepNo { get; set; }
        public string StepLabel => $"STEP {StepNo}";

        public string Direction { get; set; } = "";

        public string DirectionEnBefore { get; set; } = "";
        public string DirectionEnKey { get; set; } = "";
        public string DirectionEnAfter { get; set; } = "";

        public bool IsCheckWord { get; set; }

        public bool IsCheckVowel { get; set; }

        public bool IsBlend { get; set; }

        public bool IsTh { get; set; }

        public List<string> Letters { get; } = new List<string>();

        public List<PhonicsBookWordItem> Pictures { get; } = new List<PhonicsBookWordItem>();
    }
}
