/*
 * Runs a spelling drill over a fixed word list. The view shows the current word and its image, the
 * learner types it, and SubmitAsync either shows a hint and clears the input or moves to the next
 * word. After each correct answer, progress is saved as step 1 with the next word's number, or as
 * step 2 with 0 after the last word; in that case OnNextRequested fires instead of advancing.
 * InitializeAsync resets the index and loads the first image, so it should run before the first
 * submit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Writing.ViewModels.Phases
{
    public class WritingStep1_VocaViewModel : BaseViewModel
    {
        private readonly DataDatabaseService _dataDb;
        /// <summary>
        /// Image URLs keyed by WordNo; a word with no entry or an empty URL shows no image.
        /// </summary>
        private readonly IReadOnlyDictionary<int, string> _imageUrls;
        private readonly int _studentId;
        private readonly WritingUnit _unit;
        private readonly List<WritingWordItem> _words;

        private int _currentIndex;
        private string _hintMessage;
        private string _userInput = "";
        private string _currentImageUrl;

        public Action OnNextRequested { get; set; }

        public WritingStep1_VocaViewModel(List<WritingWordItem> words, WritingUnit unit, int studentId, DataDatabaseService dataDb, IReadOnlyDictionary<int, string> imageUrls)
        {
            _words = words ?? throw new ArgumentNullException(nameof(words));
            _unit = unit ?? throw new ArgumentNullException(nameof(unit));
            _studentId = studentId;
            _dataDb = dataDb;
            _imageUrls = imageUrls ?? throw new ArgumentNullException(nameof(imageUrls));
        }

        public string UnitTitle => _unit.UnitTitle;
        /// <summary>
        /// Null when the index is outside the list, as with an empty word list; SubmitAsync then
        /// returns at once and no image is shown.
        /// </summary>
        public WritingWordItem CurrentWord => _currentIndex >= 0 && _currentIndex < _words.Count ? _words[_currentIndex] : null;
        /// <summary>
        /// With 5 words at index 2 this reads "3 / 5" and ProgressRatio is 0.6; an empty list reads
        /// "1 / 0" with a ratio of 0.
        /// </summary>
        public string Progress => $"{_currentIndex + 1} / {_words.Count}";
        public double ProgressRatio => _words.Count > 0 ? (double)(_currentIndex + 1) / _words.Count : 0;

        public string UserInput { get => _userInput; set => SetProperty(ref _userInput, value); }
        public string HintMessage { get => _hintMessage; set => SetProperty(ref _hintMessage, value); }
        public string CurrentImageUrl { get => _currentImageUrl; private set => SetProperty(ref _currentImageUrl, value); }

        public Task InitializeAsync()
        {
            _currentIndex = 0;
            UserInput = "";
            HintMessage = null;
            RaiseAllChanged();
            LoadCurrentImageUrl();
            return Task.CompletedTask;
        }

        public async Task SubmitAsync()
        {
            var current = CurrentWord;
            if (current == null) return;

            // Whitespace-only input is ignored without a hint. Both sides are trimmed and compared
            // ignoring case, so " Apple" matches "apple".
            var input = (UserInput ?? "").Trim();
            if (input.Length == 0) return;

            var targetWord = current.Word.Trim();
            if (!string.Equals(input, targetWord, StringComparison.OrdinalIgnoreCase))
            {
                HintMessage = "철자가 다릅니다. 다시 입력해 주세요.";
                UserInput = "";
                return;
            }

            HintMessage = null;
            UserInput = "";

            // Progress is saved before the index moves. A failed save is only logged, so the drill
            // continues even when the database write fails.
            bool isLast = _currentIndex >= _words.Count - 1;
            try
            {
                if (!isLast)
                {
                    // Step 1 stores the WordNo of the upcoming word; with word numbers [10, 11],
                    // answering the first stores 11.
                    var nextWordNo = _words[_currentIndex + 1].WordNo;
                    await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 1, nextWordNo);
                }
                else
                {
                    await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 2, 0);
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[ERROR] WritingStep1 진도 저장 실패", ex);
            }

            // On the last word the index is not advanced, so CurrentWord stays on that word while
            // the caller moves on.
            if (isLast)
            {
                OnNextRequested?.Invoke();
                return;
            }

            _currentIndex++;
            // The computed properties have no setters, so their change notifications must be
            // raised here after the index changes.
            RaiseAllChanged();
            LoadCurrentImageUrl();
        }

        private void RaiseAllChanged()
        {
            OnPropertyChanged(nameof(CurrentWord));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(ProgressRatio));
        }

        private void LoadCurrentImageUrl()
        {
            var word = CurrentWord;
            if (word == null)
            {
                CurrentImageUrl = null;
                return;
            }
            CurrentImageUrl = _imageUrls.TryGetValue(word.WordNo, out var url) && !string.IsNullOrEmpty(url)
                ? url
                : null;
        }
    }
}
