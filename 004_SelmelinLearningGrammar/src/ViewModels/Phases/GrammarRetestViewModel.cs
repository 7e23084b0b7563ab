/*
 * Runs the retest over the items missed in the first exam, one item at a time. Each submit grades
 * the current answer: multiple choice is graded locally, and short answer through the content
 * database and the injected grader. The result is appended to four parallel history lists at the
 * same position. Then the view model moves to the next item, or calls OnNextRequested after the
 * last one. Changing CurrentIndex reshuffles the choices and clears the inputs, and the result
 * screen later reads Results and the histories by retest position.
 */
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Selmelin.Learning.Grammar.ViewModels.Phases
{
    public class GrammarRetestViewModel : BaseViewModel
    {
        private readonly ContentDatabaseService _contentDb;
        private readonly IGrammarAnswerGrader _scoring;
        private readonly int _courseId;
        private readonly int _unitId;
        private readonly int? _studentId;

        private readonly List<GrammarItem> _items;
        private readonly Random _random = new();
        public ObservableCollection<ChoiceOption> Choices { get; } = new();

        public Action? OnNextRequested { get; set; }

        // 현재 인덱스
        private int _currentIndex;
        public int CurrentIndex
        {
            get => _currentIndex;
            private set
            {
                // The early return keeps an unchanged index from reshuffling the choices and
                // wiping the inputs.
                if (_currentIndex == value) return;
                SetProperty(ref _currentIndex, value);
                OnPropertyChanged(nameof(CurrentNumber));
                OnPropertyChanged(nameof(CurrentItem));
                OnPropertyChanged(nameof(IsMultipleChoice));
                OnPropertyChanged(nameof(IsShortAnswer));
                RefreshChoices();
            }
        }

        public int TotalCount => _items.Count;
        public int CurrentNumber => CurrentIndex + 1;

        /// <summary>
        /// Throws when the list is empty, so the constructor, which calls RefreshChoices, needs at
        /// least one item.
        /// </summary>
        public GrammarItem CurrentItem => _items[CurrentIndex];
        public bool IsMultipleChoice => CurrentItem.IsMultipleChoice;
        public bool IsShortAnswer => CurrentItem.IsShortAnswer;

        // 선택 Id
        private int? _selectedChoiceNumber;
        public int? SelectedChoiceNumber
        {
            get => _selectedChoiceNumber;
            set => SetProperty(ref _selectedChoiceNumber, value);
        }

        // 단답형 학생 입력
        private string _studentAnswer = "";
        public string StudentAnswer
        {
            get => _studentAnswer;
            set => SetProperty(ref _studentAnswer, value);
        }

        // 재시험 채점 결과를 기록
        public List<bool> Results { get; } = new();

        /// <summary>
        /// SelectedNumberHistory holds the chosen original number, or null for short-answer items.
        /// StudentAnswerHistory holds the typed text, or null for multiple-choice items. Both line
        /// up with Results by index.
        /// </summary>
        public List<int?> SelectedNumberHistory { get; } = new();
        public List<string?> StudentAnswerHistory { get; } = new();
        /// <summary>
        /// Each entry is a copy of the original choice numbers in displayed order; the entry is
        /// empty for short-answer items.
        /// </summary>
        public List<List<int>> ShuffleOrderHistory { get; } = new();

        // 섞인 순서로 '재시험'에서 사용한 보기들
        private List<int> _currentShuffleOrder = new();

        // True while a submission is being graded.
        private bool _isSubmitting;

        /// <summary>
        /// Counts come from recorded results only, so they cover the items answered so far, not the
        /// whole retest.
        /// </summary>
        public int CorrectCount => Results.Count(r => r);
        public int WrongCount => Results.Count - CorrectCount;

        public RelayCommand SubmitCommand { get; }
        public RelayCommand<ChoiceOption> SelectChoiceCommand { get; }

        /// <summary>
        /// 1차 시험에서 틀린 문항 리스트를 받아 재시험을 시작한다.
        /// </summary>
        /// <param name="wrongItems">1차 시험에서 틀린 문항 리스트</param>
        public GrammarRetestViewModel(
            List<GrammarItem> wrongItems,
            ContentDatabaseService contentDb,
            IGrammarAnswerGrader scoring,
            int courseId,
            int unitId,
            int? studentId)
        {
            _items = wrongItems;
            _contentDb = contentDb;
            _scoring = scoring;
            _courseId = courseId;
            _unitId = unitId;
            _studentId = studentId;

            SubmitCommand = new RelayCommand(async () => await OnSubmitAsync());
            SelectChoiceCommand = new RelayCommand<ChoiceOption>(OnSelectChoice);
            RefreshChoices();
        }

        /// <summary>
        /// Rebuilds the choice list for the current item. Blank choices are skipped, but each kept
        /// option keeps its original number, so number 1 stays the answer after shuffling. Ordering
        /// by a fresh random key per option gives a new order on each call.
        /// </summary>
        private void RefreshChoices()
        {
            Choices.Clear();
            _currentShuffleOrder = new List<int>();
            if (CurrentItem.IsMultipleChoice)
            {
                var raw = new List<ChoiceOption>();

                if (!string.IsNullOrWhiteSpace(CurrentItem.Choice1))
                    raw.Add(new ChoiceOption { OriginalNumber = 1, Text = CurrentItem.Choice1 });
                if (!string.IsNullOrWhiteSpace(CurrentItem.Choice2))
                    raw.Add(new ChoiceOption { OriginalNumber = 2, Text = CurrentItem.Choice2 });
                if (!string.IsNullOrWhiteSpace(CurrentItem.Choice3))
                    raw.Add(new ChoiceOption { OriginalNumber = 3, Text = CurrentItem.Choice3 });
                if (!string.IsNullOrWhiteSpace(CurrentItem.Choice4))
                    raw.Add(new ChoiceOption { OriginalNumber = 4, Text = CurrentItem.Choice4 });
                if (!string.IsNullOrWhiteSpace(CurrentItem.Choice5))
                    raw.Add(new ChoiceOption { OriginalNumber = 5, Text = CurrentItem.Choice5 });

                var shuffled = raw.OrderBy(_ => _random.Next()).ToList();

                foreach (var opt in shuffled)
                {
                    Choices.Add(opt);
                    _currentShuffleOrder.Add(opt.OriginalNumber);
                }
            }

            // Clearing both inputs keeps the previous item's answer from carrying into the next
            // one.
            SelectedChoiceNumber = null;
            StudentAnswer = "";
        }

        private async System.Threading.Tasks.Task OnSubmitAsync()
        {
            // A submit while another is being graded, or after every item is answered, is ignored.
            if (_isSubmitting || Results.Count >= _items.Count)
                return;

            // An incomplete answer is ignored silently, and the item stays in place.
            if (IsMultipleChoice && SelectedChoiceNumber == null)
                return;

            if (IsShortAnswer && string.IsNullOrWhiteSpace(StudentAnswer))
                return;

            // 일단 비동기 판정 먼저
            bool isCorrect;
            // The flag is cleared in finally, so a failed grading re-enables submission. Because
            // nothing is recorded in that case, the same item can be submitted again.
            _isSubmitting = true;
            try
            {
                isCorrect = await JudgeAsync();
            }
            finally
            {
                _isSubmitting = false;
            }

            // All four lists are appended together, so one index refers to the same retest item in
            // each.
            Results.Add(isCorrect);
            SelectedNumberHistory.Add(IsMultipleChoice ? SelectedChoiceNumber : null);
            StudentAnswerHistory.Add(IsShortAnswer ? StudentAnswer : null);
            ShuffleOrderHistory.Add(new List<int>(_currentShuffleOrder));

            // On the last item the index stays put, and the Results.Count check above then ignores
            // further submits.
            if (CurrentIndex < _items.Count - 1)
            {
                CurrentIndex++;
            }
            else
            {
                OnNextRequested?.Invoke();
            }
        }

        private async System.Threading.Tasks.Task<bool> JudgeAsync()
        {
            var item = CurrentItem;

            if (item.IsMultipleChoice)
            {
                return SelectedChoiceNumber == 1;   // 객관식: 정답은 1번
            }

            // For a short answer, the trimmed input is graded against the item's stored answers,
            // which are trimmed with blanks dropped. The item's direction, example and main answer
            // are passed along with them.
            string input = (StudentAnswer ?? "").Trim();

            var answers = await _contentDb.GetAnswersByItemIdAsync(item.GrammarId);
            var correctList = answers
                .Select(a => (a.AnswerText ?? "").Trim())
                .Where(t => t.Length > 0)
                .ToList();

            var result = await _scoring.ScoreGrammarAnswerAsync(
                _courseId,
                _unitId,
                item.GrammarId,
                item.Direction ?? "",
                item.Example ?? "",
                item.Answer ?? "",
                correctList,
                input,
                _studentId);

            return result.IsCorrect;
        }

        private void OnSelectChoice(ChoiceOption? option)
        {
            if (option == null) return;
            // The original number is stored, not the display position, so grading and the result
            // screen need no shuffle lookup.
            SelectedChoiceNumber = option.OriginalNumber;
        }
    }
}
