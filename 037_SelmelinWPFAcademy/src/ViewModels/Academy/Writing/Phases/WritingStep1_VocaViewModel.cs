/*
 * Runs a spelling drill that shows one word at a time, with its image and text, and checks what
 * the student types. _currentIndex is the single piece of state: CurrentWord, Progress,
 * ProgressRatio and CurrentImageUrl are all derived from it. InitializeAsync must run first to
 * reset the index and load the first image. Each correct SubmitAsync saves progress and moves to
 * the next word. After the last word it records progress and the step 1 pass, then hands control
 * to OnNextRequested.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases
{
    /// <summary>
    /// Writing 1단계: 문제 화면 (단어 이미지 + 단어 텍스트 + 입력창 + 제출)
    /// </summary>
    public class WritingStep1_VocaViewModel : BaseViewModel
    {
        private readonly WritingUnit _unit;
        private readonly List<WritingWordItem> _words;
        private readonly int _studentId;
        private readonly DataDatabaseService _dataDb;
        /// <summary>
        /// Words with no entry here, or with an empty value, show no image.
        /// </summary>
        private readonly IReadOnlyDictionary<int, string> _imageUrls; // WordNo -> path key
        /// <summary>
        /// Indexes _words and only moves forward, one step per correct answer.
        /// </summary>
        private int _currentIndex;

        public Action? OnNextRequested { get; set; }

        public WritingStep1_VocaViewModel(
            List<WritingWordItem> words,
            WritingUnit unit,
            int studentId,
            DataDatabaseService dataDb,
            IReadOnlyDictionary<int, string> imageUrls)
        {
            _words = words ?? throw new ArgumentNullException(nameof(words));
            _unit = unit ?? throw new ArgumentNullException(nameof(unit));
            _studentId = studentId;
            _dataDb = dataDb;
            _imageUrls = imageUrls ?? throw new ArgumentNullException(nameof(imageUrls));
        }

        public string UnitTitle => _unit.UnitTitle;
        /// <summary>
        /// Yields null when the index is out of range, for example with an empty list; SubmitAsync
        /// then does nothing.
        /// </summary>
        public WritingWordItem? CurrentWord => _currentIndex >= 0 && _currentIndex < _words.Count ? _words[_currentIndex] : null;
        /// <summary>
        /// An index of 2 with 10 words displays "3 / 10".
        /// </summary>
        public string Progress => $"{_currentIndex + 1} / {_words.Count}";

        /// <summary>
        /// An index of 2 with 10 words gives 0.3. An empty list returns 0 rather than dividing by
        /// zero.
        /// </summary>
        public double ProgressRatio => _words.Count > 0 ? (_currentIndex + 1) / (double)_words.Count : 0;

        private string _userInput = "";
        public string UserInput
        {
            get => _userInput;
            set => SetProperty(ref _userInput, value);
        }

        private string? _hintMessage;
        public string? HintMessage
        {
            get => _hintMessage;
            set => SetProperty(ref _hintMessage, value);
        }

        private string? _currentImageUrl;
        public string? CurrentImageUrl
        {
            get => _currentImageUrl;
            private set => SetProperty(ref _currentImageUrl, value);
        }

        public Task InitializeAsync()
        {
            _currentIndex = 0;
            UserInput = "";
            HintMessage = null;
            // These properties are computed and have no setters, so change notifications are
            // raised by hand whenever the index moves.
            RaiseAllChanged();
            LoadCurrentImageUrl();
            return Task.CompletedTask;
        }

        private void RaiseAllChanged()
        {
            OnPropertyChanged(nameof(CurrentWord));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(ProgressRatio));
        }

        private void LoadCurrentImageUrl()
        {
            var w = CurrentWord;
            if (w == null) { CurrentImageUrl = null; return; }
            // Looked up by WordNo rather than by list position.
            CurrentImageUrl = _imageUrls.TryGetValue(w.WordNo, out var url) && !string.IsNullOrEmpty(url) ? url : null;
        }

        public async Task SubmitAsync()
        {
            var word = CurrentWord;
            if (word == null)
                return;

            // Empty or whitespace-only input is ignored without showing a hint.
            var input = (UserInput ?? "").Trim();
            if (input.Length == 0)
                return;

            // 대소문자 무시하고 철자만 비교
            if (!string.Equals(input, word.Word.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // On a wrong spelling the input is cleared and the index stays on the same word.
                HintMessage = "철자가 다릅니다. 다시 입력해 주세요.";
                UserInput = "";
                return;
            }

            HintMessage = null;
            UserInput = "";

            // Decides both what gets saved and whether to advance or finish.
            var isLast = _currentIndex >= _words.Count - 1;
            try
            {
                if (!isLast)
                {
                    var nextWordNo = _words[_currentIndex + 1].WordNo;
                    // Saves step 1 with the next word's WordNo, so a resumed session starts at the
                    // word that comes next. For example, after word 3 of [3, 8] it saves 8.
                    await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 1, nextWordNo);
                }
                else
                {
                    // After the last word, progress moves to step 2 with word 0 and the step 1
                    // pass is recorded.
                    await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 2, 0);
                    await _dataDb.UpsertWritingStepPassedAsync(_studentId, _unit.CourseId, _unit.UnitId, 1);
                }
            }
            catch (Exception)
            {
                // 진도/합격 저장 실패해도 화면 전환은 진행
            }

            // The index is not advanced here; leaving the screen is up to the OnNextRequested
            // handler.
            if (isLast)
            {
                OnNextRequested?.Invoke();
                return;
            }

            // Advancing happens only after the save attempt, whether or not the save succeeded.
            _currentIndex++;
            RaiseAllChanged();
            LoadCurrentImageUrl();
        }
    }
}
