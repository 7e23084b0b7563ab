/*
 * Scores a grammar exam with an optional retest, runs the retest over the items missed on the
 * first attempt, and supplies the tag review table, the unit start list and the pre-unit video
 * screen. The retest records each answer in parallel lists (Results, SelectedNumberHistory,
 * StudentAnswerHistory, ShuffleOrderHistory), all at the same position. The result view model maps
 * those positions back to exam items through retestSourceIndices, where entry k is the exam item
 * index of retest item k. Multiple-choice answers are stored by original choice number, and
 * original choice 1 is always the correct one. Each screen moves on only through a callback
 * (OnNextRequested, OnConfirmRequested or OnStartRequested), which the host assigns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Academy.Services.Network;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Grammar.Phases
{
    // =================================================================
    // GrammarResultViewModel
    // 최종 결과 ViewModel
    // Mark(⭕/❌), 초회 점수, 최종 점수 바인딩
    // =================================================================
    public class GrammarResultViewModel : BaseViewModel
    {
        /// <summary>확인 버튼 클릭 — HostVM에서 처리할 콜백</summary>
        public Action? OnConfirmRequested { get; set; }

        // ---------------------------------------------------------------
        // 바인딩 프로퍼티
        // ---------------------------------------------------------------
        public int FirstScore     { get; }
        /// <summary>
        /// Both scores are whole percentages using integer division, so they truncate: 2 correct of
        /// 3 gives 66, not 67.
        /// </summary>
        public int FinalScore     { get; }
        /// <summary>
        /// Holds one row per item, in the order of the items list passed to the constructor.
        /// </summary>
        public ObservableCollection<ResultRow> Rows { get; } = new();

        /// <summary>
        /// Only forwards to OnConfirmRequested; if the host has not set the callback, pressing
        /// confirm does nothing.
        /// </summary>
        public RelayCommand ConfirmCommand { get; }

        /// <summary>
        /// Preconditions: examVm's result and history lists have an entry for every item index.
        /// retestVm is null when no retest was run. retestSourceIndices maps each retest position
        /// to its exam item index.
        /// </summary>
        public GrammarResultViewModel(
            List<GrammarItem> items,
            GrammarExamViewModel examVm,
            GrammarRetestViewModel? retestVm,
            List<int> retestSourceIndices)
        {
            ConfirmCommand = new RelayCommand(() => OnConfirmRequested?.Invoke());

            // The denominator is the item count, not the length of examVm.Results.
            int total        = items.Count;

            // Counts the true entries; the retest count below is added to it to form the final
            // score.
            int firstCorrect = examVm.Results.Count(r => r);
            int retestCorrect = retestVm != null
                ? retestVm.Results.Count(r => r)
                : 0;

            // Example: with 10 items, 6 right at first and 3 right on retest, FirstScore is 60 and
            // FinalScore is 90. The total == 0 check avoids dividing by zero on an empty item
            // list.
            FirstScore = total == 0 ? 0 : firstCorrect * 100 / total;
            FinalScore = total == 0 ? 0 : (firstCorrect + retestCorrect) * 100 / total;

            // Runs after the scores are set; the rows use the same inputs but are built item by
            // item.
            BuildRows(items, examVm, retestVm, retestSourceIndices);
        }

        // ---------------------------------------------------------------
        // 결과 행 구성
        // ---------------------------------------------------------------
        private void BuildRows(
            List<GrammarItem> items,
            GrammarExamViewModel examVm,
            GrammarRetestViewModel? retestVm,
            List<int> retestSourceIndices)
        {
            // Builds exactly one row per exam item, numbered from 1.
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];

                // 초회 결과 기준
                bool firstCorrect = examVm.Results[i];

                // 재시험 결과 (오답이었을 때만)
                bool? retestCorrect = null;
                // These stay null when the item was right on the first try, when no retest exists,
                // or when the item has no recorded retest answer.
                int?  retestSelectedOriginal = null;
                string? retestAnswerInput    = null;

                // Only first-attempt misses can have retest data, so correct items never look up
                // the retest lists.
                if (!firstCorrect && retestVm != null)
                {
                    // IndexOf finds where this exam item sits in the retest. Example: with
                    // retestSourceIndices [1, 4, 7] and i = 4, retestIndex is 1. It is -1 when the
                    // item was not retested.
                    int retestIndex = retestSourceIndices.IndexOf(i);
                    // The upper bound check covers a retest that stopped before reaching this
                    // item. Such an item keeps its first-attempt answer and mark.
                    if (retestIndex >= 0 && retestIndex < retestVm.Results.Count)
                    {
                        // The retest appends Results and both histories in one step, so the same
                        // index reads matching entries from all three.
                        retestCorrect          = retestVm.Results[retestIndex];
                        retestSelectedOriginal = retestVm.SelectedNumberHistory[retestIndex];
                        retestAnswerInput      = retestVm.StudentAnswerHistory[retestIndex];
                    }
                }

                // 최종 Mark: 초회 또는 재시험 중 하나라도 맞으면 ⭕
                bool finalCorrect = firstCorrect || (retestCorrect ?? false);

                // 표시용 선택 결과: 재시험이 있으면 재시험 기준
                int? displaySelectedOriginal = retestSelectedOriginal
                                               ?? examVm.SelectedNumberHistory[i];
                // Shows the retest answer when one was recorded and otherwise the first-attempt
                // answer, so the row shows the student's latest attempt.
                string? displayAnswerInput   = retestAnswerInput
                                               ?? examVm.StudentAnswerHistory[i];

                // Mark combines both attempts: a retest success turns an initial ❌ into ⭕.
                var row = new ResultRow
                {
                    Number           = i + 1,
                    Mark             = finalCorrect ? "⭕" : "❌",
                    Direction        = item.Direction ?? "",
                    Example          = item.Example   ?? "",
                    IsMultipleChoice = item.IsMultipleChoice
                };

                // Multiple-choice rows list every choice with tags; short-answer rows show the
                // input next to the stored answer.
                if (item.IsMultipleChoice)
                {
                    // 초회 셔플 순서 기준으로 보기 구성
                    var shuffleOrder = examVm.ShuffleOrderHistory[i];
                    // Choices are listed in the first attempt's shuffled order even when the
                    // retest used another order. Matching is by original number, so the selection
                    // still lines up.
                    for (int c = 0; c < shuffleOrder.Count; c++)
                    {
                        // originalNo is the choice's number in the source item, while c is its
                        // displayed position.
                        int originalNo = shuffleOrder[c];
                        string text    = GetChoiceTextByOriginal(item, originalNo);

                        // 학생이 선택한 보기 표시
                        bool isSelected = displaySelectedOriginal == originalNo;
                        // 정답 보기 표시 (항상 1번)
                        bool isCorrectChoice = originalNo == 1;

                        string tag = "";
                        if (isSelected && isCorrectChoice) tag = "(학생 선택, 정답)";
                        else if (isSelected)               tag = "(학생 선택)";
                        else if (isCorrectChoice)          tag = "(정답)";

                        // The label uses the display position, such as "2)", not the original
                        // number.
                        row.Choices.Add(new ResultChoiceLine
                        {
                            Number = $"{c + 1})",
                            Text   = text,
                            Tag    = tag
                        });
                    }

                    // 틀렸을 때만 Comment 표시
                    // 표시용 선택: 재시험 있으면 재시험 기준, 없으면 초회 기준
                    if (!finalCorrect && displaySelectedOriginal.HasValue)
                    {
                        // Shows the explanation tied to the wrong choice the student picked.
                        // Original 1 has no comment, so it gives an empty string.
                        row.Comment = GetCommentByOriginal(item, displaySelectedOriginal.Value);
                    }
                }
                else
                {
                    // 단답형
                    row.ShortAnswerInput   = displayAnswerInput ?? "";
                    // Null answers and inputs become empty strings, so the view always gets text.
                    row.ShortAnswerCorrect = item.Answer ?? "";

                    // 틀렸을 때만 Comment 표시
                    if (!finalCorrect)
                    {
                        // For short-answer items the explanation is read from the item's Choice2
                        // field.
                        row.Comment = item.Choice2 ?? "";
                    }
                }

                // Rows are added in item order, so the row number equals the list position plus 1.
                Rows.Add(row);
            }
        }

        // 원본 번호로 보기 텍스트 가져오기
        private static string GetChoiceTextByOriginal(GrammarItem item, int originalNo)
        {
            // Original numbers 1 to 5 map to the five choice fields; any other number yields an
            // empty string.
            return originalNo switch
            {
                1 => item.Choice1 ?? "",
                2 => item.Choice2 ?? "",
                3 => item.Choice3 ?? "",
                4 => item.Choice4 ?? "",
                5 => item.Choice5 ?? "",
                _ => ""
            };
        }

        // 원본 번호로 코멘트 가져오기
        private static string GetCommentByOriginal(GrammarItem item, int originalNo)
        {
            // Only wrong originals 2 to 5 have comments; 1, the correct choice, and any
            // out-of-range number yield "".
            return originalNo switch
            {
                2 => item.Comment2 ?? "",
                3 => item.Comment3 ?? "",
                4 => item.Comment4 ?? "",
                5 => item.Comment5 ?? "",
                _ => ""
            };
        }
    }

    // =================================================================
    // GrammarRetestViewModel
    // 초회 오답 문항 재시험 처리 ViewModel
    // =================================================================
    public class GrammarRetestViewModel : BaseViewModel
    {
        // ---------------------------------------------------------------
        /// <summary>다음 Phase로 전환 요청 — HostVM에서 구독</summary>
        public Action? OnNextRequested { get; set; }
        // ---------------------------------------------------------------

        private readonly ContentDatabaseService      _contentDb;
        private readonly ScoringService              _scoring;
        private readonly int                         _courseId;
        private readonly int                         _unitId;
        private readonly int?                        _studentId;
        /// <summary>
        /// One Random per instance is reused for every item's shuffle.
        /// </summary>
        private readonly Random                      _random = new();
        /// <summary>
        /// Holds the caller's list of first-attempt misses in retest order; position k here matches
        /// position k in every history list.
        /// </summary>
        private readonly List<GrammarItem>           _items;
        private int                                  _currentIndex;
        /// <summary>
        /// Set while an answer is being judged, so a second submit during the await is ignored.
        /// </summary>
        private bool                                 _isSubmitting;

        // 현재 문항의 보기 셔플 순서 — 초회와 동일 원리로 재시험에서도 활용
        private List<int> _currentShuffleOrder = new();

        // ---------------------------------------------------------------
        // 재시험 결과 기록 (초회 ExamViewModel과 동일 구조)
        // ---------------------------------------------------------------
        public List<bool>      Results              { get; } = new();
        /// <summary>
        /// Stores original choice numbers, not display positions, or null for short-answer items.
        /// </summary>
        public List<int?>      SelectedNumberHistory { get; } = new();
        public List<string?>   StudentAnswerHistory  { get; } = new();

        // ---------------------------------------------------------------
        // 보기 셔플 순서 기록
        // ---------------------------------------------------------------
        public List<List<int>> ShuffleOrderHistory { get; } = new();

        // ---------------------------------------------------------------
        // 바인딩 프로퍼티
        // ---------------------------------------------------------------
        public int CurrentIndex
        {
            get => _currentIndex;
            private set
            {
                // The equality check means setting the same index does not reshuffle or clear the
                // current answer.
                if (_currentIndex == value) return;
                SetProperty(ref _currentIndex, value);
                OnPropertyChanged(nameof(CurrentNumber));
                OnPropertyChanged(nameof(CurrentItem));
                OnPropertyChanged(nameof(IsMultipleChoice));
                OnPropertyChanged(nameof(IsShortAnswer));
                // Runs after the notifications, so the new item's choices replace the old ones and
                // the selection and typed answer are cleared.
                RefreshChoices();
            }
        }

        public int TotalCount    => _items.Count;
        public int CurrentNumber => CurrentIndex + 1;
        /// <summary>
        /// Indexes _items directly; the constructor reads this through RefreshChoices, so
        /// wrongItems must hold at least one item or construction throws.
        /// </summary>
        public GrammarItem CurrentItem => _items[CurrentIndex];
        public bool IsMultipleChoice => CurrentItem.IsMultipleChoice;
        public bool IsShortAnswer    => CurrentItem.IsShortAnswer;

        /// <summary>현재 문항 보기 텍스트 목록 (셔플 적용)</summary>
        public ObservableCollection<ChoiceOption> Choices { get; } = new();

        /// <summary>선택한 보기 번호 (객관식)</summary>
        private int? _selectedChoiceNumber;
        public int? SelectedChoiceNumber
        {
            get => _selectedChoiceNumber;
            set => SetProperty(ref _selectedChoiceNumber, value);
        }

        /// <summary>입력 답안 (단답형)</summary>
        private string _studentAnswer = "";
        public string StudentAnswer
        {
            get => _studentAnswer;
            set => SetProperty(ref _studentAnswer, value);
        }

        /// <summary>정답 개수</summary>
        public int CorrectCount => Results.Count(r => r);

        /// <summary>오답 개수</summary>
        public int WrongCount => Results.Count - CorrectCount;

        // ---------------------------------------------------------------
        // 커맨드
        // ---------------------------------------------------------------
        public RelayCommand SubmitCommand           { get; }
        public RelayCommand<ChoiceOption> SelectChoiceCommand { get; }

        // ---------------------------------------------------------------
        // 생성자
        // ---------------------------------------------------------------
        public GrammarRetestViewModel(
            List<GrammarItem> wrongItems,
            ContentDatabaseService contentDb,
            ScoringService scoring,
            int courseId,
            int unitId,
            int? studentId)
        {
            // Keeps the caller's list itself, not a copy.
            _items      = wrongItems;
            _contentDb  = contentDb;
            _scoring    = scoring;
            _courseId   = courseId;
            _unitId     = unitId;
            _studentId  = studentId;

            // The async lambda awaits the whole submit, including any database and scoring calls.
            SubmitCommand       = new RelayCommand(async () => await OnSubmitAsync());
            SelectChoiceCommand = new RelayCommand<ChoiceOption>(OnSelectChoice);

            // Prepares choices for index 0. CurrentIndex starts at 0, so the setter never ran for
            // it.
            RefreshChoices();
        }

        // ---------------------------------------------------------------
        // 보기 갱신 (셔플)
        // 초회(GrammarExamViewModel)와 동일 원리 적용
        // ---------------------------------------------------------------
        private void RefreshChoices()
        {
            Choices.Clear();
            // A fresh order list each time keeps the previous item's order separate.
            _currentShuffleOrder = new List<int>();

            var item = CurrentItem;
            if (item.IsMultipleChoice)
            {
                var rawChoices = new List<ChoiceOption>();

                // Blank or missing choice fields are skipped, so an item may show fewer than five
                // options. Each option keeps its original number.
                if (!string.IsNullOrWhiteSpace(item.Choice1)) rawChoices.Add(new ChoiceOption { OriginalNumber = 1, Text = item.Choice1 });
                if (!string.IsNullOrWhiteSpace(item.Choice2)) rawChoices.Add(new ChoiceOption { OriginalNumber = 2, Text = item.Choice2 });
                if (!string.IsNullOrWhiteSpace(item.Choice3)) rawChoices.Add(new ChoiceOption { OriginalNumber = 3, Text = item.Choice3 });
                if (!string.IsNullOrWhiteSpace(item.Choice4)) rawChoices.Add(new ChoiceOption { OriginalNumber = 4, Text = item.Choice4 });
                if (!string.IsNullOrWhiteSpace(item.Choice5)) rawChoices.Add(new ChoiceOption { OriginalNumber = 5, Text = item.Choice5 });

                // Sorting by random keys shuffles the options. Example: originals [1, 2, 3, 4]
                // could come out as [3, 1, 4, 2], which is also the order recorded below.
                var shuffled = rawChoices.OrderBy(_ => _random.Next()).ToList();

                foreach (var opt in shuffled)
                {
                    Choices.Add(opt);
                    _currentShuffleOrder.Add(opt.OriginalNumber);
                }
            }

            // Clears both answer inputs whatever the item type, so no answer carries over to the
            // next item.
            SelectedChoiceNumber = null;
            StudentAnswer        = "";
        }

        // ---------------------------------------------------------------
        // 채점 및 재시험 결과 기록
        // ---------------------------------------------------------------
        private async Task OnSubmitAsync()
        {
            // 객관식인데 아직 미선택 - 진행 불가
            if (IsMultipleChoice && SelectedChoiceNumber == null) return;

            // 단답형인데 아직 미입력 - 진행 불가
            if (IsShortAnswer && string.IsNullOrWhiteSpace(StudentAnswer)) return;

            // 채점 중이거나 마지막 문항까지 기록된 뒤의 제출은 무시
            if (_isSubmitting || Results.Count >= _items.Count) return;

            // The guards above stop unanswered items, overlapping submits and any submit after the
            // last item has been recorded.
            bool isCorrect;
            // The flag is set before the await; the finally clears it even if judging throws. In
            // that case the exception propagates and nothing is recorded for the item.
            _isSubmitting = true;
            try
            {
                isCorrect = await JudgeAsync();
            }
            finally
            {
                _isSubmitting = false;
            }

            // All four lists are appended together, so each keeps one entry per answered item at
            // the same index.
            Results.Add(isCorrect);

            SelectedNumberHistory.Add(
                IsMultipleChoice ? SelectedChoiceNumber : null);
            StudentAnswerHistory.Add(
                IsShortAnswer ? StudentAnswer : null);
            // Copies the order so the history entry holds this item's order on its own.
            ShuffleOrderHistory.Add(new List<int>(_currentShuffleOrder));

            // After the last item, Results.Count equals _items.Count, so any later submit stops at
            // the guard and the host moves on.
            if (CurrentIndex < _items.Count - 1)
                CurrentIndex++;
            else
                OnNextRequested?.Invoke(); // 재시험 완료 → 결과표로
        }

        // 정답 판정.
        // 객관식은 원본 1번 선택 여부, 단답형은 ScoringService로 채점
        private async Task<bool> JudgeAsync()
        {
            var item = CurrentItem;

            // Correct means the original choice 1 was picked, wherever the shuffle placed it.
            if (item.IsMultipleChoice)
                return SelectedChoiceNumber == 1;   // 항상 원본 1번이 정답

            // 단답형: DB 정답 목록과 함께 ScoringService로 채점
            string input = (StudentAnswer ?? "").Trim();

            // Stored answers are trimmed and blank ones dropped before scoring; the input is
            // trimmed too.
            var answers = (await _contentDb.GetAnswersByItemIdAsync(item.GrammarId))
                .Select(a => (a.AnswerText ?? "").Trim())
                .Where(t => t.Length > 0)
                .ToList();

            // The scoring service gets the course, unit, item text, stored answer, accepted
            // answers, trimmed input and student id; only IsCorrect is used.
            var result = await _scoring.ScoreGrammarAnswerAsync(
                _courseId, _unitId,
                item.GrammarId,
                item.Direction ?? "", item.Example ?? "", item.Answer ?? "",
                answers, input, _studentId);
            return result.IsCorrect;
        }

        // ---------------------------------------------------------------
        // 보기 선택 처리
        // ---------------------------------------------------------------
        private void OnSelectChoice(ChoiceOption? option)
        {
            if (option == null) return;
            // Records the original number, which JudgeAsync compares with 1 and the histories
            // store.
            SelectedChoiceNumber = option.OriginalNumber;
        }
    }
    // =================================================================
    // TagReviewResult
    // 태그 복습 결과 데이터
    // 초회시험 / 재시험 구분 없이 태그별 결과를 저장
    // =================================================================
    public class TagReviewResult
    {
        public string TagCode    { get; set; } = "";   // 태그 코드 (예: SV, ADJ)
        public int    Total      { get; set; }          // 전체 문항 수
        public int    Correct    { get; set; }          // 정답 수
        public bool   IsSuccess  { get; set; }          // 성공 여부
        public int    OldMastery { get; set; }          // 이전 mastery 점수
        /// <summary>
        /// OldMastery and NewMastery are filled in by the creator of this object; this class only
        /// formats them.
        /// </summary>
        public int    NewMastery { get; set; }          // 갱신된 mastery 점수

        // ---------------------------------------------------------------
        // 결과표 표시용 계산 프로퍼티
        // ---------------------------------------------------------------
        public string ResultMark  => IsSuccess ? "⭕" : "❌";
        /// <summary>
        /// Example: a success from 40 to 55 reads "mastery 40 → 55". A failure shows only
        /// OldMastery, and NewMastery is not shown.
        /// </summary>
        public string MasteryText => IsSuccess
            ? $"mastery {OldMastery} → {NewMastery}"
            : $"mastery {OldMastery} 유지";
    }

    // =================================================================
    // GrammarReviewResultViewModel
    // 태그 복습 결과표 ViewModel
    // 태그별 결과: 태그명 / 정답수/전체수 / mastery 변화 / ⭕❌
    // =================================================================
    public class GrammarReviewResultViewModel : BaseViewModel
    {
        /// <summary>확인 버튼 클릭 — HostVM에서 구독</summary>
        public Action? OnConfirmRequested { get; set; }

        /// <summary>태그별 결과 목록</summary>
        public List<TagReviewResult> TagResults { get; }

        public RelayCommand ConfirmCommand { get; }

        public GrammarReviewResultViewModel(List<TagReviewResult> tagResults)
        {
            // Keeps the given list as is; the table shows its entries in that order.
            TagResults     = tagResults;
            ConfirmCommand = new RelayCommand(() => OnConfirmRequested?.Invoke());
        }
    }

    // =================================================================
    // GrammarUnitStartItem
    // 유닛 학습 시작 UI에서 개별 유닛의 바인딩 데이터
    // =================================================================
    public class GrammarUnitStartItem : BaseViewModel
    {
        public int UnitId { get; set; }

        /// <summary>유닛 제목 (unit_title)</summary>
        private string _unitTitle = "";
        public string UnitTitle
        {
            get => _unitTitle;
            set => SetProperty(ref _unitTitle, value);
        }

        /// <summary>학습 완료 여부</summary>
        private bool _isCompleted;
        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                // ButtonLabel is raised on every set, even when the value does not change.
                SetProperty(ref _isCompleted, value);
                // 상태가 변경될 때 버튼 문구도 알림 전송
                OnPropertyChanged(nameof(ButtonLabel));
            }
        }

        /// <summary>상태에 따른 버튼 텍스트</summary>
        public string ButtonLabel => IsCompleted ? "재학습" : "학습 시작";

        /// <summary>유닛 학습 시작 버튼 클릭 — HostVM에서 구독</summary>
        public Action? OnStartRequested { get; set; }

        /// <summary>
        /// The expression-bodied property builds a new command on each read. It reads
        /// OnStartRequested only when run, so a callback assigned later is still used.
        /// </summary>
        public ICommand StartCommand => new RelayCommand(() =>
        {
            OnStartRequested?.Invoke();
            return Task.CompletedTask;
        });
    }

    // =================================================================
    // GrammarSessionStartViewModel
    // 유닛 학습 시작 UI ViewModel
    // =================================================================
    public class GrammarSessionStartViewModel : BaseViewModel
    {
        /// <summary>화면 상단에 노출될 과정 명칭</summary>
        private string _courseName = "";
        public string CourseName
        {
            get => _courseName;
            set => SetProperty(ref _courseName, value);
        }

        /// <summary>유닛 목록 (순서대로)</summary>
        public ObservableCollection<GrammarUnitStartItem> UnitItems { get; } = new();

        /// <summary>세션 초기화</summary>
        public async Task InitializeAsync(
            List<int>                      unitIds,
            List<bool>                     completedFlags,
            ContentDatabaseService         contentDb)
        {
            // An empty unit list returns early, leaving CourseName and UnitItems unchanged.
            if (unitIds.Count == 0) return;

            // 첫 번째 GrammarUnit의 CourseId로 과정명 조회
            var parentUnit = await contentDb.GetGrammarUnitByIdAsync(unitIds[0]);
            // If the first unit is not found, course id 0 is passed to the name lookup, and a null
            // name becomes an empty string.
            var cName = await contentDb.GetGrammarCourseNameAsync(parentUnit?.CourseId ?? 0);
            CourseName = cName ?? "";

            // The list is cleared and rebuilt with one database lookup per unit, in unitIds order.
            // The first unit is fetched twice.
            UnitItems.Clear();
            for (int i = 0; i < unitIds.Count; i++)
            {
                // GrammarUnit 데이터를 단건 조회
                var unit = await contentDb.GetGrammarUnitByIdAsync(unitIds[i]);
                // A missing flag counts as not completed. Example: 3 units with flags [true] give
                // true, false, false.
                UnitItems.Add(new GrammarUnitStartItem
                {
                    UnitId       = unitIds[i],
                    UnitTitle    = unit?.UnitTitle ?? "",
                    IsCompleted  = i < completedFlags.Count && completedFlags[i]
                });
            }
        }
    }

// =================================================================
    // GrammarVideoViewModel
    // 유닛 학습 전 안내 영상 재생 ViewModel
    // =================================================================
    public class GrammarVideoViewModel : BaseViewModel
    {
        private readonly GrammarUnit _unit;
        private readonly CdnService _cdnService;

        /// <summary>영상 재생 완료 시 다음 화면으로 전환 요청</summary>
        public Action? OnNextRequested { get; set; }

        /// <summary>토픽 명칭 (UnitTitle)</summary>
        private string _unitName = "";
        public string UnitName
        {
            get => _unitName;
            set => SetProperty(ref _unitName, value);
        }

        /// <summary>재생할 영상의 보안 주소</summary>
        private string _videoUrl = "";
        public string VideoUrl
        {
            get => _videoUrl;
            set => SetProperty(ref _videoUrl, value);
        }

        /// <summary>
        /// Like StartCommand, a new command is created on every read, and the callback is read when
        /// it runs.
        /// </summary>
        public ICommand NextCommand => new RelayCommand(() =>
        {
            OnNextRequested?.Invoke();
            return Task.CompletedTask;
        });

        public GrammarVideoViewModel(GrammarUnit unit, CdnService cdnService)
        {
            _unit = unit;
            _cdnService = cdnService;

            // 화면 표시 명칭은 유닛 타이틀
            UnitName = unit.UnitTitle;

            // The load is started without awaiting it, so the constructor returns with VideoUrl
            // still "" and the binding updates once the address arrives.
            LoadVideoUrlAsync();
        }

        // 영상 경로를 CdnService로 보안 주소로 바꿔 VideoUrl에 설정
        private async Task LoadVideoUrlAsync()
        {
            // The video path is a constant; the unit only supplies UnitName.
            var videoUrl = "videos/grammar/SG_S1001.mp4";

            // GetSignedUrlAsync prefixes the CDN domain and adds the pass query when one is
            // available; without a pass it returns the bare address.
            VideoUrl = await _cdnService.GetSignedUrlAsync(videoUrl);
        }
    }
}
