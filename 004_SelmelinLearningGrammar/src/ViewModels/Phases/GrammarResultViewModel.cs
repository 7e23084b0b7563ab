/*
 * Builds the read-only result screen for a grammar session. It counts correct answers from the
 * first exam and from the optional retest, and hands them to GrammarSessionService.CalcScores for
 * the two displayed scores. It then turns every item into a ResultRow. Rows are matched to exam
 * data by position, so items, examVm.Results and the exam history lists must share one order and
 * length. Retest data is reached through retestSourceIndices, which gives, for each retest
 * position, the original item index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Selmelin.Learning.Grammar.Services;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Grammar.ViewModels.Phases
{
    public class GrammarResultViewModel : BaseViewModel
    {
        /// <summary>
        /// Set by the host after construction. ConfirmCommand reads it only at click time, so a
        /// later assignment still takes effect.
        /// </summary>
        public Action? OnConfirmRequested { get; set; }

        public int FirstScore { get; }
        public int FinalScore { get; }

        public ObservableCollection<ResultRow> Rows { get; } = new();

        public RelayCommand ConfirmCommand { get; }

        public GrammarResultViewModel(
            List<GrammarItem> items,
            GrammarExamViewModel examVm,
            GrammarRetestViewModel? retestVm,
            List<int> retestSourceIndices)
        {
            int total = items.Count;

            // 시험 결과 (최초 시험 => 채점)
            int examCorrect = examVm.Results.Count(r => r);
            // With no retest, the retest count is zero, so both scores come from the exam results
            // alone.
            int retestCorrect = retestVm != null
              ? retestVm.Results.Count(r => r)
              : 0;

            // The third value returned by CalcScores is not used here.
            var (firstScore, finalScore,_) = GrammarSessionService.CalcScores(total, examCorrect, retestCorrect);
            FirstScore = firstScore;
            FinalScore = finalScore;

            BuildRows(items, examVm, retestVm, retestSourceIndices);

            ConfirmCommand = new RelayCommand(() => OnConfirmRequested?.Invoke());
        }

        private void BuildRows(
            List<GrammarItem> items,
            GrammarExamViewModel examVm,
            GrammarRetestViewModel? retestVm,
            List<int> retestSourceIndices)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                bool examCorrect = examVm.Results[i];

                // 재시험 여부 & 결과
                bool? retestCorrect = null;
                int? retestSelectedNumber = null;
                string? retestStudentAnswer = null;

                // Only items missed in the exam look for a retest answer. Example:
                // retestSourceIndices [1, 4, 7] and i = 4 give retest position 1. IndexOf returns
                // the first match. A position beyond retestVm.Results, as when the retest was not
                // finished, leaves the retest values null.
                if (!examCorrect && retestVm != null)
                {
                    int retestIndex = retestSourceIndices.IndexOf(i);
                    if (retestIndex >= 0 && retestIndex < retestVm.Results.Count)
                    {
                        retestCorrect = retestVm.Results[retestIndex];
                        retestSelectedNumber = retestVm.SelectedNumberHistory[retestIndex];
                        retestStudentAnswer = retestVm.StudentAnswerHistory[retestIndex];
                    }
                }

                // A right answer in either attempt marks the row correct. When a retest answer
                // exists, it replaces the exam answer shown.
                bool finalCorrect = examCorrect || retestCorrect == true;
                int? finalSelectedNumber = retestSelectedNumber ?? examVm.SelectedNumberHistory[i];
                string? finalStudentAnswer = retestStudentAnswer ?? examVm.StudentAnswerHistory[i];

                var row = new ResultRow
                {
                    Number = i + 1,
                    Mark = finalCorrect ? "⭕" : "❌",
                    Direction = item.Direction ?? "",
                    Example = item.Example ?? "",
                    IsMultipleChoice = item.IsMultipleChoice,
                };

                if (item.IsMultipleChoice)
                {
                    // 보기 섞인 순서 목록
                    var past = examVm.ShuffleOrderHistory[i];

                    for (int j = 0; j < past.Count; j++)
                    {
                        int originalNo = past[j];
                        string text = GetChoiceTextByOriginal(item, originalNo);

                        string tag = "";
                        bool isSelected = finalSelectedNumber == originalNo;
                        // Original choice 1 is always the correct one, the same rule the retest
                        // grader uses.
                        bool isAnswer = originalNo == 1;

                        if (isSelected && isAnswer) tag = "(학생 선택, 정답)";
                        else if (isSelected) tag = "(학생 선택)";
                        else if (isAnswer) tag = "(정답)";

                        row.Choices.Add(new ResultChoiceLine
                        {
                            Number = $"{j + 1})",   // 섞인 순서 기준 번호
                            Text = text,
                            Tag = tag
                        });
                    }

                    // 오답 comment 체크
                    if (!finalCorrect && finalSelectedNumber.HasValue)
                    {
                        // Comments exist only for original choices 2 to 5; any other number yields
                        // an empty comment.
                        row.Comment = GetCommentByOriginal(item, finalSelectedNumber.Value);
                    }
                }
                else
                {
                    // 단답형: 학생 입력 vs 정답
                    row.ShortAnswerInput = finalStudentAnswer ?? "";
                    row.ShortAnswerCorrect = item.Answer ?? "";
                    // For a wrong short answer, the comment is taken from Choice2, not from the
                    // Comment fields.
                    if (!finalCorrect)
                        row.Comment = item.Choice2 ?? "";
                }

                Rows.Add(row);
            }
        }

        /// <summary>
        /// Maps an original choice number from 1 to 5 to its text; other numbers or missing text
        /// give an empty string.
        /// </summary>
        private static string GetChoiceTextByOriginal(GrammarItem item, int originalNo) => originalNo switch
        {
            1 => item.Choice1 ?? "",
            2 => item.Choice2 ?? "",
            3 => item.Choice3 ?? "",
            4 => item.Choice4 ?? "",
            5 => item.Choice5 ?? "",
            _ => ""
        };

        private static string GetCommentByOriginal(GrammarItem item, int originalNo) => originalNo switch
        {
            2 => item.Comment2 ?? "",
            3 => item.Comment3 ?? "",
            4 => item.Comment4 ?? "",
            5 => item.Comment5 ?? "",
            _ => ""
        };
    }
}
