using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Library.Services;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;

namespace Selmelin.Learning.Library.ViewModels.Phases
{
    /// <summary>
    /// 초급 책 시작 화면입니다.
    ///
    /// 마스터 안내서의 5단계를 모두 보여줍니다. 단계 하나하나가 곧 그 활동의
    /// 입구라, 버튼은 지금 같은 활동뿐 아니라 5개 전부입니다.
    ///
    /// 다만 책에 안 담긴 것은 흐리게 두어 안내만 합니다 — 단어 시험(WORD)은 단어가 KV_WORD_TEST 에
    /// 들어 있어야 하고, 퀴즈도 문제가 있어야 합니다.
    /// </summary>
    public sealed class LibraryBookStartViewModel : BaseViewModel
    {
        /// <summary>안내서의 5단계 자리 — 배열·표시·완성 상태 어디에서도 이 순서를 씁니다.</summary>
        public const int StepRead = 0;       // 이 책 읽기
        public const int StepReadAlong = 1;  // 문장 따라 읽기
        public const int StepWords = 2;      // 단어 시험 — 단어가 있어야 문이 열림
        public const int StepTranslate = 3;  // 해석
        public const int StepQuiz = 4;       // 퀴즈 — 문제가 있어야 문이 열림

        private ImageSource? _picture;

        public LibraryBookStartViewModel(
            LibraryBookPackage book,
            string shelfHeading,
            Func<Task> read,
            Func<Task> readAlong,
            Func<Task> words,
            Func<Task> translate,
            Func<Task> quiz,
            Action exit,
            LibraryBookRecord? record = null)
        {
            Book = book.Book;
            ShelfHeading = shelfHeading;

            // The first sentence is picked by SentenceNo, not by list order. A book with no
            // sentences gives "", and HasFirstSentence then hides the line.
            var first = book.Sentences.OrderBy(s => s.SentenceNo).FirstOrDefault();
            FirstSentence = first == null ? "" : $"“{first.EngText}”";
            FirstSentenceKor = first?.KorText ?? "";

            ReadCommand = new RelayCommand(read);
            ReadAlongCommand = new RelayCommand(readAlong);
            // The open flags are worked out once. Each command checks the saved flag, so pressing
            // a closed step's button does nothing.
            var open = OpenSteps(book);
            IsWordsOpen = open[StepWords];
            // When the step is closed, the command returns a finished task and never calls the
            // callback.
            WordsCommand = new RelayCommand(() => IsWordsOpen ? words() : Task.CompletedTask);
            IsTranslateOpen = open[StepTranslate];
            TranslateCommand = new RelayCommand(() => IsTranslateOpen ? translate() : Task.CompletedTask);
            IsQuizOpen = open[StepQuiz];
            QuizCommand = new RelayCommand(() => IsQuizOpen ? quiz() : Task.CompletedTask);
            ExitCommand = new RelayCommand(exit);

            // This uses the same OpenSteps rule as open, so next always points at an open step or
            // is -1.
            var next = NextStepOf(book, record);
            // states is indexed by the Step constants, so it keeps the OpenSteps order and length
            // of five.
            var states = new BookStepState[open.Length];
            for (int step = 0; step < open.Length; step++)
            {
                // The step index is turned into the record's code. The index order here must match
                // LibraryStepCodes.Of.
                var code = LibraryStepCodes.Of(step);
                // With no record, every step counts as not done and has no best score.
                states[step] = BookStepState.Of(
                    open[step],
                    record?.IsDone(code) == true,
                    record?.BestOf(code),
                    step == next,
                    true);
            }
            ReadState = states[StepRead];
            ReadAlongState = states[StepReadAlong];
            WordsState = states[StepWords];
            TranslateState = states[StepTranslate];
            QuizState = states[StepQuiz];

            // 전부 열려 있을 때와 안 그럴 때가 있으니, 센 것도 같이 냅니다.
            DoneCount = states.Count(s => s.IsOpen && s.IsDone);
            OpenCount = states.Count(s => s.IsOpen);
        }

        /// <summary>
        /// 다음으로 할 단계 (0~4). 다 했으면 -1.
        /// "열려 있고(OpenSteps) 아직 안 한(IsDone=false) 첫 단계" 입니다.
        /// </summary>
        public static int NextStepOf(LibraryBookPackage book, LibraryBookRecord? record)
        {
            // Closed steps are skipped even when they are not done. They never become the next
            // step.
            var open = OpenSteps(book);
            for (int step = 0; step < open.Length; step++)
                if (open[step] && record?.IsDone(LibraryStepCodes.Of(step)) != true)
                    return step;
            // -1 means every open step is done. Read and read-along are always open, so there is
            // never a case with no open steps.
            return -1;
        }

        /// <summary>다 했는가 — 기록이 있고 지금 열린 단계가 다 IsDone 이면 참.</summary>
        public static bool IsBookDone(LibraryBookPackage book, LibraryBookRecord? record)
            => record != null && NextStepOf(book, record) < 0;

        // ---------------------------------------------------------------
        // 단계 상태 (뷰의 BookStepRow 가 그대로 그립니다)
        // ---------------------------------------------------------------

        public BookStepState ReadState { get; }
        public BookStepState ReadAlongState { get; }
        public BookStepState WordsState { get; }
        public BookStepState TranslateState { get; }
        public BookStepState QuizState { get; }

        /// <summary>마친 단계 수 — 열린 단계만 셉니다.</summary>
        public int DoneCount { get; }

        /// <summary>이번에 할 단계 수 — 열리지 않은 단계는 뺍니다.</summary>
        public int OpenCount { get; }

        /// <summary>"5 / 5 마침"</summary>
        public string DoneCountText => $"{DoneCount} / {OpenCount} 마침";

        /// <summary>열린 단계를 다 마쳤는가 — 열린 단계가 하나도 없으면 거짓.</summary>
        public bool IsAllDone => OpenCount > 0 && DoneCount == OpenCount;

        /// <summary>단계별 문 여부</summary>
        public static bool[] OpenSteps(LibraryBookPackage book) => new[]
        {
            // 읽기 — 항상 열립니다 (만점 허들 없음, 마스터 안내서)
            true,
            // 따라 읽기 — 항상
            true,
            // 단어 시험 — 이 책의 단어가 KV_WORD_TEST 에 임포트돼 있어야
            LibraryWordsViewModel.CanOpen(book),
            // 해석 — 우리말 끊어 읽기(의미 단위 묶음)가 문장마다 붙어 있어야
            book.Sentences.Count > 0 &&
                book.Sentences.All(s =>
                    s.EngChunks.Length > 0 &&
                    s.KorChunks.Length == s.EngChunks.Length &&
                    s.KorChunks.All(k => !string.IsNullOrWhiteSpace(k))),
            // 퀴즈 — 문제가 있어야
            book.Quizzes.Count > 0,
        };

        /// <summary>
        /// step 다음에 할 단계 — 건너뜀·돌아가지 않습니다.
        /// 쭉 할 수 있게 열린 다음 단계를 부릅니다 (한 번에 하나). 없으면 -1.
        /// </summary>
        public static int NextOpenStep(LibraryBookPackage book, int step)
        {
            var open = OpenSteps(book);
            // Counting starts after step, so passing -1 gives the first open step. Closed steps
            // are jumped over, never returned.
            for (int s = step + 1; s < open.Length; s++)
                if (open[s]) return s;
            return -1;
        }

        /// <summary>
        /// 단계가 끝났을 때 누르는 버튼의 글 — 다음으로 할 게 있으면 다음, 다 했으면 마치기.
        /// </summary>
        public static string NextText(LibraryBookPackage book, int step)
            => NextOpenStep(book, step) < 0 ? "학습 마치기" : "다음 학습";

        /// <summary>점수 글 — BookStepState 와 같이 씁니다.</summary>
        public static string PointText(int score) => BookStepState.ScoreText(score);

        public ImageSource? Picture
        {
            get => _picture;
            // HasPicture comes from Picture, so it has to be announced here as well.
            set { SetProperty(ref _picture, value); OnPropertyChanged(nameof(HasPicture)); }
        }

        public bool HasPicture => Picture is not null;

        // ---------------------------------------------------------------
        // 책
        // ---------------------------------------------------------------

        public LibraryBook Book { get; }
        public string Code => Book.DisplayCode;
        public string Title => Book.Title;
        public string TitleKor => Book.TitleKor;
        public string ShelfHeading { get; }
        public string LevelText => $"LEVEL {Book.Level}";

        /// <summary>랙·이 화면과 같은 색 (<see cref="LibraryCoverColors"/>).</summary>
        public Brush CoverFill => LibraryCoverColors.Cover(Book.BookKind, Book.Level);
        public string KindLabel => LibraryCoverColors.KindLabel(Book.BookKind);

        /// <summary>첫 문장 — 따옴표를 붙입니다.</summary>
        public string FirstSentence { get; }
        /// <summary>첫 문장의 우리말 뜻 (LibrarySentence.KorText) — 시작 화면 첫 문장 아래에 붙습니다.</summary>
        public string FirstSentenceKor { get; }
        public bool HasFirstSentence => FirstSentence.Length > 0;

        // ---------------------------------------------------------------
        // 단계 버튼
        // ---------------------------------------------------------------

        public bool IsWordsOpen { get; }
        public bool IsTranslateOpen { get; }
        public bool IsQuizOpen { get; }

        public ICommand ReadCommand { get; }
        public ICommand ReadAlongCommand { get; }
        public ICommand WordsCommand { get; }
        public ICommand TranslateCommand { get; }
        public ICommand QuizCommand { get; }
        public ICommand ExitCommand { get; }
    }
}
