using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.Generic;
using System.Linq;

namespace Selmelin.Learning.Library.ViewModels.Phases
{
    /// <summary>
    /// 퀴즈 문제 하나.
    ///
    /// 무엇을 고를 수 있는지는 문제의 QuizType 이 정합니다 (대문자만, 책 데이터와 같음).
    ///   OX = 보기 2개 (O / X),  CHOICE = 비어 있지 않은 보기 최대 4개 ("1".."4"),
    ///   BLANK = 문제에 "____" 가 있는 빈칸 채우기 — 글로 답합니다.
    ///
    /// 채점(Reveal)하면 보기마다 Right / Wrong / Faded 로 보이고,
    /// 빈칸 문제는 BlankLook 이 Right 또는 Wrong 으로 바뀝니다.
    /// 빈칸 문제의 정답 목록(Answers)은 "|" 로 나뉜 답 전부입니다.
    /// </summary>
    public sealed class LibraryQuizItem : BaseViewModel
    {
        /// <summary>빈칸 채우기 글 안의 빈칸 표지.</summary>
        public const string BlankMark = "____";

        /// <summary>
        /// 빈칸 문제 글을 낱말 조각으로 나눕니다 — 앞 낱말들, 빈칸 한 칸, 뒤 낱말들.
        /// 빈칸 바로 뒤에 붙은 문장부호(‘A long ____.’ 의 “.”)는 띄우지 않고 빈칸에 붙여 보여 줍니다.
        /// 문제 글 자체는 손대지 않습니다.
        /// </summary>
        public static IReadOnlyList<QuizBlankPart> BlankPartsOf(string question)
        {
            var parts = new List<QuizBlankPart>();
            // Only the first blank mark is used. With no mark, the whole question goes before the
            // blank and the blank comes last.
            int at = question.IndexOf(BlankMark, System.StringComparison.Ordinal);
            string before = at < 0 ? question : question.Substring(0, at);
            // Extra underscores after the first four are absorbed, so "______" still makes one
            // blank.
            string after = at < 0 ? "" : question[(at + BlankMark.Length)..].TrimStart('_');

            // 앞쪽 — 낱말마다 한 조각.
            foreach (var w in before.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                parts.Add(new(w, false, parts.Count > 0));

            // 빈칸 한 칸.
            parts.Add(new("", true, parts.Count > 0));

            var tail = after.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tail.Length; i++)
            {
                // 빈칸에 바로 붙은 문장부호는 띄우지 않습니다.
                bool glued = i == 0 && after.Length > 0 && after[0] != ' ' && !tail[i].Any(char.IsLetterOrDigit);
                parts.Add(new(tail[i], false, !glued));
            }
            return parts;
        }

        public IReadOnlyList<string> Answers { get; } = System.Array.Empty<string>();

        public List<LibraryQuizOption> Options { get; } = new();

        public LibraryQuizItem(LibraryQuiz quiz, int no, System.Action<LibraryQuizOption> pick, bool koreanChoices = false)
        {
            No = no;
            // 도서 서버의 QuizType 은 대문자로 옵니다("OX" / "CHOICE" / "BLANK").
            // 대문자만 — 같은 글을 대·소문자로 따로 다루지 않습니다 (책 데이터는 처음부터 대문자).
            IsOx    = quiz.QuizType == "OX";
            IsBlank = quiz.QuizType == "BLANK";
            Question = quiz.Question;
            if (IsBlank)
            {
                // "cat | cats" gives ["cat", "cats"], and empty pieces are dropped. An answer with
                // no usable piece leaves Answers empty and Answer "".
                Answers = quiz.Answer.Split('|', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                Answer = Answers.FirstOrDefault() ?? "";
                BlankParts = BlankPartsOf(quiz.Question);
                // 보기는 없습니다 — 글로 답합니다.
            }
            else
            {
                // Trimming and upper-casing means " o" still matches the "O" option.
                Answer = quiz.Answer.Trim().ToUpperInvariant();
                if (IsOx)
                {
                    // O/X 보기에는 우리말 글을 붙입니다.
                    Options.Add(new("O", "맞아요", true, pick));
                    Options.Add(new("X", "틀려요", true, pick));
                }
                else
                {
                    // Blank choices are skipped, but each option keeps its own number. If choice 2
                    // is empty, answer "3" still matches option "3".
                    foreach (var (value, text) in new[] {
                        ("1", quiz.Choice1), ("2", quiz.Choice2), ("3", quiz.Choice3), ("4", quiz.Choice4) })
                        if (!string.IsNullOrWhiteSpace(text))
                            Options.Add(new(value, text, false, pick) { IsKorean = koreanChoices });
                }
            }
        }

        public int No { get; }
        public string NoText => No.ToString();
        public string Label => $"Q{No}";

        /// <summary>O / X 문제.</summary>
        public bool IsOx { get; }
        public bool IsBlank { get; }
        /// <summary>보기가 있는 문제 — 빈칸 문제에는 보기가 없습니다.</summary>
        public bool IsChoiceRows => !IsBlank;

        public string Question { get; }

        /// <summary>정답. CHOICE 는 "1".."4", O/X 는 "O"/"X", 빈칸은 ‘보여 주는 답’ 하나.</summary>
        public string Answer { get; }

        public string TypeLabel => IsOx ? "O / X" : IsBlank ? "빈칸" : $"{Options.Count}지선다";

        public string Hint => IsOx ? "책 내용과 맞으면 O, 틀리면 X 를 눌러요"
                            : IsBlank ? "빈칸에 알맞은 낱말을 쓰고 Enter 를 눌러요"
                            : "알맞은 답을 하나 눌러요";

        /// <summary>읽어 줄 답 — O/X 는 “O예요”, 선택형은 “①번이에요”, 빈칸은 답 그대로.</summary>
        public string AnswerSay
            => IsOx ? Answer + "예요"
             : IsBlank ? Answer
             : (int.TryParse(Answer, out int n) && n is >= 1 and <= 4 ? Circled[n - 1] : Answer) + "번이에요";

        // 선택형 번호 글자.
        private static readonly string[] Circled = { "①", "②", "③", "④" };

        /// <summary>
        /// 고른 답 — CHOICE 는 "1".."4", O/X 는 "O"/"X".
        /// </summary>
        public string? Picked
        {
            get => _picked;
            private set { SetProperty(ref _picked, value); OnPropertyChanged(nameof(IsRight)); }
        }
        private string? _picked;

        /// <summary>
        /// 이번에 고른 답이 정답인가?
        ///
        /// 선택형과 O/X 는 고른 답(Picked)으로.
        /// 빈칸 채우기는 입력(Typed)으로 — 그래서 따로 _blankRight 에 적어 둡니다.
        /// </summary>
        public bool IsRight => IsBlank ? _blankRight : Picked == Answer;
        private bool _blankRight;

        // ---------------------------------------------------------------
        // 빈칸 글자 채우기 — 빈칸 문제에서만 씁니다
        // ---------------------------------------------------------------

        /// <summary>빈칸 문제에서 친 글.</summary>
        public string Typed
        {
            get => _typed;
            set => SetProperty(ref _typed, value ?? "");
        }
        private string _typed = "";

        /// <summary>빈칸 모습 — Idle(답하는 중) / Right / Wrong.</summary>
        public string BlankLook
        {
            get => _blankLook;
            set { SetProperty(ref _blankLook, value); OnPropertyChanged(nameof(IsBlankOpen)); }
        }
        private string _blankLook = "Idle";

        public bool IsBlankOpen => BlankLook == "Idle";

        /// <summary>빈칸 문제 글의 조각들 (BlankPartsOf).</summary>
        public IReadOnlyList<QuizBlankPart> BlankParts { get; } = System.Array.Empty<QuizBlankPart>();

        /// <summary>빈칸 문제를 틀렸을 때 정답을 보여 줍니다.</summary>
        public bool ShowsBlankAnswer => IsBlank && Chip == "Wrong";

        /// <summary>
        /// IsRight is announced by hand because _blankRight has no change notice of its own.
        /// </summary>
        public void Grade(bool right) { _blankRight = right; OnPropertyChanged(nameof(IsRight)); }

        /// <summary>문제 칩 — Upcoming / Right / Wrong.</summary>
        public string? Chip
        {
            get => _chip;
            set { SetProperty(ref _chip, value); OnPropertyChanged(nameof(ShowsBlankAnswer)); }
        }
        private string? _chip = "Upcoming";

        public bool IsDone => Chip is "Right" or "Wrong";

        public void Pick(string value) => Picked = value;

        /// <summary>채점 — 맞는 답은 Right 로, 고른 오답은 Wrong 으로, 나머지는 Faded 로 보입니다.</summary>
        public void Reveal()
        {
            foreach (var o in Options)
            {
                // The correct option shows Right even when the child picked it. Wrong is only for
                // a picked option that is not the answer.
                o.Look = o.Value == Answer ? "Right" : o.Value == Picked ? "Wrong" : "Faded";
            }
            foreach (var o in Options)
            {
                // Tag is set from Look, so it must run after the Look loop above.
                o.Tag = o.Look == "Right" ? (o.Value == Picked ? "맞았어요" : "정답")
                      : o.Look == "Wrong" ? "내 답" : "";
            }

            // Blank questions have no options, so BlankLook is their only marked result.
            if (IsBlank)
                BlankLook = IsRight ? "Right" : "Wrong";

            Chip = IsRight ? "Right" : "Wrong";
        }

        public void Reset()
        {
            Picked = null;
            _blankRight = false;
            Typed = "";
            BlankLook = "Idle";
            Chip = "Upcoming";
            foreach (var o in Options) { o.Look = "Idle"; o.Tag = ""; }
            // _blankRight is cleared directly, so IsRight has to be announced again here.
            OnPropertyChanged(nameof(IsRight));
        }
    }
}
