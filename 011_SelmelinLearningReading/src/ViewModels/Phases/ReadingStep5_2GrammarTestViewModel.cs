/*
 * Runs a two-choice grammar quiz one question at a time, moving forward through one index shared
 * by all methods. InitializeAsync resets the counters and shows the first question. Each choice's
 * command calls OnChoiceSelectedAsync, which plays feedback, waits, may show the explanation, and
 * then either rebuilds Choices or calls CompleteFlow. OnCompletedRequested must be assigned before
 * InitializeAsync, because a short list reports completion from inside it.
 */
using System.Collections.ObjectModel;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    /// <summary>
    /// Step5-2 Grammar Test ViewModel. 문제를 순서대로 보여준다.
    /// 클릭 → 정오답 피드백 → 오답이면 해설 표시 → 다음 문제 → 결과 화면 표시.
    /// </summary>
    public class ReadingStep5_2GrammarTestViewModel : BaseViewModel
    {
        private readonly ISoundEffectPlayer _soundEffects;
        private readonly List<ReadingGrammarTestQuestion> _questions;
        private int _currentIdx;
        private int _correctCount;
        /// <summary>
        /// Stays set through the whole feedback delay, so clicks on either choice during it are
        /// ignored instead of scoring a question twice.
        /// </summary>
        private bool _isProcessingClick;

        public string QuestionText { get => _questionText; private set => SetProperty(ref _questionText, value); }
        private string _questionText = "";
        public string ProgressDisplay { get => _progressDisplay; private set => SetProperty(ref _progressDisplay, value); }
        private string _progressDisplay = "";
        public ObservableCollection<TestChoiceItem> Choices { get; } = new();
        public string ExplanationText { get => _explanationText; private set => SetProperty(ref _explanationText, value); }
        private string _explanationText = "";
        public bool IsExplanationVisible { get => _isExplanationVisible; private set => SetProperty(ref _isExplanationVisible, value); }
        private bool _isExplanationVisible;

        /// <summary>문제 완료 시 전달. ExpEarned = 정답 수 × 50.</summary>
        public Action<int>? OnCompletedRequested { get; set; }

        public ReadingStep5_2GrammarTestViewModel(List<ReadingGrammarTestQuestion> questions, ISoundEffectPlayer soundEffects)
        {
            _questions = questions;
            _soundEffects = soundEffects;
        }

        /// <summary>첫 문제 표시.</summary>
        public Task InitializeAsync()
        {
            // Null, empty or single-question lists all skip the quiz: completion is reported with
            // 0 experience, nothing is shown and the completion sound is not played.
            if (_questions == null || _questions.Count < 2)
            {
                OnCompletedRequested?.Invoke(0);
                return Task.CompletedTask;
            }
            _currentIdx = 0;
            _correctCount = 0;
            ShowCurrentQuestion();
            return Task.CompletedTask;
        }

        /// <summary>현재 문제와 보기 표시.</summary>
        private void ShowCurrentQuestion()
        {
            var q = _questions[_currentIdx];
            QuestionText = q.QuestionText;
            ProgressDisplay = $"{_currentIdx + 1} / {_questions.Count}";
            IsExplanationVisible = false;
            ExplanationText = "";
            // Clearing first keeps exactly two choices on screen; old items and their feedback
            // flags are simply discarded.
            Choices.Clear();

            // Option1
            var item1 = new TestChoiceItem(q.Option1, q.Answer == 1);
            // The lambda captures item1 so the handler knows which choice was clicked; an Answer
            // other than 1 or 2 leaves both choices wrong.
            item1.SelectCommand = new RelayCommand(async () => await OnChoiceSelectedAsync(item1));
            Choices.Add(item1);

            // Option2
            var item2 = new TestChoiceItem(q.Option2, q.Answer == 2);
            item2.SelectCommand = new RelayCommand(async () => await OnChoiceSelectedAsync(item2));
            Choices.Add(item2);
        }

        /// <summary>보기 클릭 처리: 피드백 → (오답 시 해설) → 다음 문제 or 결과 표시.</summary>
        private async Task OnChoiceSelectedAsync(TestChoiceItem clicked)
        {
            // A click arriving during one of the awaits below returns here without effect.
            if (_isProcessingClick) return;
            _isProcessingClick = true;

            if (clicked.IsCorrect)
            {
                clicked.IsCorrectFeedback = true;
                _soundEffects.Play(SoundEffect.Correct);
                _correctCount++;
                // A correct answer holds for 1000 ms in total before advancing.
                await Task.Delay(1000);
            }
            else
            {
                clicked.IsWrongFeedback = true;
                _soundEffects.Play(SoundEffect.Wrong);
                await Task.Delay(1000);

                var q = _questions[_currentIdx];
                var exp = q.Explanation;
                // A wrong answer waits 1000 ms, plus 1500 ms more only when the explanation has
                // visible text; a blank explanation moves straight on.
                if (!string.IsNullOrWhiteSpace(exp))
                {
                    ExplanationText = exp;
                    IsExplanationVisible = true;
                    await Task.Delay(1500);
                }
            }

            // The guard is released before the next question is built, so the new choices accept
            // clicks as soon as they appear.
            _currentIdx++;
            _isProcessingClick = false;

            // With 5 questions the flow completes when the index reaches 5; on that path the
            // explanation is left as it is.
            if (_currentIdx >= _questions.Count)
            {
                CompleteFlow();
            }
            else
            {
                ShowCurrentQuestion();
            }
        }

        /// <summary>완료 신호 방출.</summary>
        private void CompleteFlow()
        {
            // Fifty experience per correct answer, e.g. 3 correct gives 150.
            int expEarned = _correctCount * 50;
            _soundEffects.Play(SoundEffect.Complete);
            OnCompletedRequested?.Invoke(expEarned);
        }
    }

    /// <summary>보기 항목. 클릭 시 정오답 피드백 표시.</summary>
    public class TestChoiceItem : BaseViewModel
    {
        public string Text { get; }
        public bool IsCorrect { get; }

        private bool _isCorrectFeedback;
        /// <summary>
        /// Set only on the clicked item and never reset, since the item is replaced when the next
        /// question is shown.
        /// </summary>
        public bool IsCorrectFeedback { get => _isCorrectFeedback; set => SetProperty(ref _isCorrectFeedback, value); }
        private bool _isWrongFeedback;
        public bool IsWrongFeedback { get => _isWrongFeedback; set => SetProperty(ref _isWrongFeedback, value); }
        /// <summary>
        /// Assigned after construction because the command's lambda needs the item itself.
        /// </summary>
        public RelayCommand? SelectCommand { get; set; }

        public TestChoiceItem(string text, bool isCorrect)
        {
            Text = text;
            IsCorrect = isCorrect;
        }
    }
}
