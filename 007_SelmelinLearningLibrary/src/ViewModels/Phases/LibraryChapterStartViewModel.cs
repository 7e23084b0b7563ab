using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Library.Services;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;

namespace Selmelin.Learning.Library.ViewModels.Phases
{
    /// <summary>시작 화면의 단계 한 줄 (BookStepRow) — 중급 챕터에서 단계를 보여줍니다.</summary>
    public sealed record LibraryBookStepRow(int No, string Title, string Hint, BookStepState State, ICommand Command);

    /// <summary>
    /// 중급 챕터 시작 화면입니다 (초급 책 시작 화면과 같은 빅 페널).
    /// 5단계를 지나온 길에 맞게 보여줍니다.
    /// 단어 시험과 퀴즈는 챕터에 담긴 것이 기준입니다 — 없으면 흐리게 (안내문).
    /// </summary>
    public sealed class LibraryChapterStartViewModel : BaseViewModel
    {
        public LibraryChapterStartViewModel(
            ReadingStory story,
            ReadingBook book,
            ReadingUnit unit,
            int chapterCount,
            IReadOnlyList<bool> open,
            LibraryBookRecord? record,
            Func<int, Task> startStep,
            Action exit,
            ReadingSentence? first = null)
        {
            Story = story;
            Book = book;
            Unit = unit;
            // The story-wide chapter number comes first. UnitNo is used only when StoryUnitNo is
            // missing.
            ChapterNo = unit.StoryUnitNo ?? unit.UnitNo;
            ChapterCount = chapterCount;

            // A first sentence whose English is blank counts as absent, so no empty quotes are
            // shown.
            FirstSentence = first == null || string.IsNullOrWhiteSpace(first.EngText) ? "" : $"“{first.EngText}”";
            FirstSentenceKor = first?.KorText ?? "";

            // done follows the order of Codes, so done[i] and open[i] must refer to the same step.
            var done = LibraryChapterSteps.Codes.Select(code => record?.IsDone(code) == true).ToArray();
            var next = LibraryChapterSteps.NextOf(open, done);
            // open is read at indexes 0 to 4, so the caller must pass at least Count flags or this
            // throws.
            Steps = Enumerable.Range(0, LibraryChapterSteps.Count).Select(i =>
            {
                // With no record, every step counts as not done and has no best score.
                var state = BookStepState.Of(open[i], done[i], record?.BestOf(LibraryChapterSteps.Codes[i]), i == next, isChapter: true);
                // The command gets the 0-based step index, while the row's No is shown 1-based.
                int step = i;
                return new LibraryBookStepRow(
                    i + 1, LibraryChapterSteps.Names[i], LibraryChapterSteps.Hints[i], state,
                    new RelayCommand(() => open[step] ? startStep(step) : Task.CompletedTask));
            }).ToArray();

            // A step counts as done only while it is open. A step done earlier and now closed is
            // not counted.
            DoneCount = Enumerable.Range(0, LibraryChapterSteps.Count).Count(i => open[i] && done[i]);
            // Only the first Count flags are counted, so extra entries in open are ignored.
            OpenCount = open.Take(LibraryChapterSteps.Count).Count(o => o);

            ExitCommand = new RelayCommand(exit);
        }

        public ReadingStory Story { get; }
        public ReadingBook Book { get; }
        public ReadingUnit Unit { get; }
        public string Title => Story.Title;
        public string TitleKor => Story.TitleKor;

        public int ChapterNo { get; }
        public int ChapterCount { get; }
        public string ChapterText => $"CHAPTER {ChapterNo} / {ChapterCount}";

        /// <summary>챕터 제목 (ReadingUnit.UnitTitle) — 있는 챕터만 적혀, 공백이면 가립니다.</summary>
        public string ChapterTitle => Unit.UnitTitle.Trim();
        public bool HasChapterTitle => ChapterTitle.Length > 0;
        public string LevelText => $"LEVEL {Book.Level}";

        public Brush CoverFill => LibraryCoverColors.Cover("FICTION", Book.Level);
        public string KindLabel => LibraryCoverColors.KindLabel("FICTION");

        /// <summary>첫 문장 — 있으면 따옴표로 적습니다.</summary>
        public string FirstSentence { get; }
        /// <summary>첫 문장의 우리말 뜻 (ReadingSentence.KorText) — 시작 화면 첫 문장 아래에 붙습니다.</summary>
        public string FirstSentenceKor { get; }
        public bool HasFirstSentence => FirstSentence.Length > 0;

        /// <summary>5단계 줄 (BookStepRow 가 그립니다).</summary>
        public IReadOnlyList<LibraryBookStepRow> Steps { get; }

        /// <summary>지나온 단계 수 — 열린 단계만 셉니다.</summary>
        public int DoneCount { get; }

        /// <summary>할 수 있는 단계 수 — 단어·퀴즈가 없으면 빠집니다.</summary>
        public int OpenCount { get; }

        /// <summary>"N / M 마침" — 열린 단계를 다 지나왔으면(OpenCount > 0) 이 챕터를 다 마친 거예요.</summary>
        public string DoneCountText => $"{DoneCount} / {OpenCount} 마침";
        /// <summary>
        /// OpenCount 0 gives false even though 0 &gt;= 0, so a chapter with nothing open never
        /// shows as finished.
        /// </summary>
        public bool IsAllDone => OpenCount > 0 && DoneCount >= OpenCount;

        /// <summary>발밑의 한 줄 — 챕터를 다 마쳤는지에 따라 다릅니다.</summary>
        public string FootText
            => IsAllDone ? "이 챕터를 다 마쳤어요 — 마지막 활동을 끝내면 목차로 돌아가요"
                         : "단어부터 차례대로 — 마지막 활동을 끝내면 목차로 돌아가요";

        public ImageSource? Picture
        {
            get => _picture;
            set { SetProperty(ref _picture, value); OnPropertyChanged(nameof(HasPicture)); }
        }

        public bool HasPicture => Picture is not null;

        public ICommand ExitCommand { get; }

        private ImageSource? _picture;
    }

    /// <summary>중급 책의 5단계 순서 — 배열과 순서 전부 이 순서를 씁니다 (단어→읽기→해석→따라 읽기→퀴즈, 마스터).</summary>
    public static class LibraryChapterSteps
    {
        public const int Word = 0;
        public const int Read = 1;
        public const int Translate = 2;
        public const int ReadAlong = 3;
        public const int Quiz = 4;
        public const int Count = 5;

        // 마스터가 정한 5단계 순서 — 단어 익히기 → 읽기 → 해석 → 따라 읽기 (발음) → 퀴즈.
        public static readonly string[] Codes = { "WORD", "READ", "TRANSLATE", "READALONG", "QUIZ" };
        /// <summary>
        /// The first name comes from the module catalog so it matches the WORD label used
        /// elsewhere. The others are fixed text.
        /// </summary>
        public static readonly string[] Names = { ModuleCatalog.Label("WORD"), "읽기", "해석", "따라 읽기", "퀴즈" };
        public static readonly string[] Hints = { "이야기 속 새 단어를 배워요.", "이야기를 읽으며 문장을 들어요.", "영어를 우리말로 써요.", "한 문장씩 따라 읽어요.", "이야기 내용 문제를 풀어요." };

        /// <summary>
        /// 단계가 열렸는가.
        /// 문장이 있으면 읽기·해석·따라 읽기는 항상, 단어 익히기는 단어가 있을 때, 퀴즈는 문제가 있을 때.
        /// </summary>
        public static bool[] OpenOf(IReadOnlyList<ReadingSentence> sentences, IReadOnlyList<ReadingWordItem> words, IReadOnlyList<ReadingQuiz>? quizzes)
        {
            // Without sentences, the first four steps stay closed. The quiz depends only on
            // whether questions exist.
            bool has = sentences.Count > 0;
            return new[]
            {
                // 단어 익히기 — 뜻이 있는 단어가 넉넉해야 (HasEnough).
                has && LibraryWordTestViewModel.HasEnough(words.Select(w => w.Meaning)),
                // 읽기 — 항상 열립니다 (만점 허들 없음).
                has,
                // 해석 — 항상.
                has,
                // 따라 읽기 — 항상.
                has,
                // 퀴즈 — 문제가 있어야.
                quizzes != null && quizzes.Count > 0,
            };
        }

        /// <summary>그 챕터의 다음으로 할 단계 (0~4). 다 했으면 -1.</summary>
        public static int NextOf(IReadOnlyList<bool> open, IReadOnlyList<bool> done)
        {
            // open and done must each hold at least Count entries. Step order decides which step
            // comes next.
            for (int i = 0; i < Count; i++)
                if (open[i] && !done[i]) return i;
            return -1;
        }

        /// <summary>step 다음에 할 단계 — 건너뜀·돌아가지 않습니다 (한 번에 하나, 열린 것만).</summary>
        public static int NextOpenAfter(IReadOnlyList<bool> open, int step)
        {
            for (int s = step + 1; s < Count; s++)
                if (open[s]) return s;
            return -1;
        }

        /// <summary>단계가 끝났을 때 누르는 버튼의 글 — 다음에 할 단계가 있으면 "다음 학습", 없으면 "학습 마치기". (초급과 통일)</summary>
        public static string NextText(IReadOnlyList<bool> open, int step)
            => NextOpenAfter(open, step) < 0 ? "학습 마치기" : "다음 학습";

        /// <summary>열린 단계를 다 지나왔는가 — 열린 단계가 하나라도 있고, 새로 할 게 남아 있지 않은지(NextOf).</summary>
        public static bool IsAllDone(IReadOnlyList<bool> open, IReadOnlyList<bool> done)
        {
            // If nothing is open, this is false rather than "all done".
            return open.Take(Count).Any(o => o) && NextOf(open, done) < 0;
        }
    }
}
