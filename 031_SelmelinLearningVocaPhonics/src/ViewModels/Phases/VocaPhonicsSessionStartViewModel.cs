using System.Collections.Generic;
using Selmelin.WPF.Common.Models.Content.VocaPhonics;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Linq;

namespace Selmelin.Learning.VocaPhonics.ViewModels.Phases
{
    // ============================================================
    // 보카-파닉스 세션 시작 화면
    //  유닛 정보와 단계 순서를 미리 보여준다.
    // ============================================================
    public class VocaPhonicsSessionStartViewModel : BaseViewModel
    {
        private string _courseTitle = "";
        public string CourseTitle
        {
            get => _courseTitle;
            set => SetProperty(ref _courseTitle, value);
        }

        private string _unitNoText = "";
        public string UnitNoText
        {
            get => _unitNoText;
            set => SetProperty(ref _unitNoText, value);
        }

        private string _unitTitle = "";
        public string UnitTitle
        {
            get => _unitTitle;
            set => SetProperty(ref _unitTitle, value);
        }

        // 이번 유닛 단어 미리보기
        private string _wordsText = "";
        public string WordsText
        {
            get => _wordsText;
            set => SetProperty(ref _wordsText, value);
        }

        // 단계 순서
        private string _flowText = "";
        public string FlowText
        {
            get => _flowText;
            set => SetProperty(ref _flowText, value);
        }

        private string _wordCountText = "";
        public string WordCountText
        {
            get => _wordCountText;
            set => SetProperty(ref _wordCountText, value);
        }

        public Action? OnStartRequested { get; set; }
        public Action? OnExitRequested { get; set; }

        public RelayCommand StartCommand { get; }
        public RelayCommand BackCommand { get; }

        public VocaPhonicsSessionStartViewModel()
        {
            StartCommand = new RelayCommand(() => OnStartRequested?.Invoke());
            BackCommand = new RelayCommand(() => OnExitRequested?.Invoke());
        }

        public void SetUnit(string courseTitle, int unitNo, string unitTitle,
            IReadOnlyList<VocaPhonicsWord> words)
        {
            CourseTitle = courseTitle;
            UnitNoText = $"UNIT {unitNo:00}";
            UnitTitle = unitTitle;
            WordsText = string.Join("   ·   ", words.Select(w => w.Word));
            // The step count comes from StepNames, so this text follows any change to the step
            // list.
            WordCountText = $"단어 {words.Count}개 · 총 {VocaPhonicsLearningViewModel.StepNames.Length}단계";

            // ①②③… + 단계 이름 잇기 (VocaPhonicsLearningViewModel.StepNames 기준)
            var names = VocaPhonicsLearningViewModel.StepNames;
            // Only five circled numbers exist. A sixth step name would appear with no number
            // before it.
            string[] circled = { "①", "②", "③", "④", "⑤" };
            // The index check keeps the lookup inside the circled array, so a longer StepNames
            // list cannot cause an out-of-range error.
            FlowText = string.Join("   →   ",
                names.Select((n, i) => i < circled.Length ? circled[i] + " " + n : n));
        }
    }
}
