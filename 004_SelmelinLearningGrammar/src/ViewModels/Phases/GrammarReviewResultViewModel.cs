/*
 * Holds per-tag review outcomes and the view model of the screen that lists them. TagReviewResult
 * turns its success flag and mastery values into display text. The view model only exposes the
 * list and forwards confirm to OnConfirmRequested.
 */
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;

namespace Selmelin.Learning.Grammar.ViewModels.Phases
{
    public class TagReviewResult
    {
        public string TagCode { get; set; } = "";
        public int Total { get; set; }
        public int Correct { get; set; }

        public bool IsSuccess { get; set; }

        public int OldMastery { get; set; }
        public int NewMastery { get; set; }

        public string ResultMark => IsSuccess ? "⭕" : "❌";
        /// <summary>
        /// Mastery is shown as changing only on success. Otherwise the old value is shown as kept,
        /// and NewMastery is not displayed.
        /// </summary>
        public string MasteryText => IsSuccess
            ? $"mastery {OldMastery} → {NewMastery}"
            : $"mastery {OldMastery} 유지";
    }

    public class GrammarReviewResultViewModel : BaseViewModel
    {
        public Action? OnConfirmRequested { get; set; }
        public List<TagReviewResult> TagResults { get; }
        public RelayCommand ConfirmCommand { get; }

        public GrammarReviewResultViewModel(List<TagReviewResult> tagResults)
        {
            TagResults = tagResults;
            ConfirmCommand = new RelayCommand(() => OnConfirmRequested?.Invoke());
        }
    }
}
