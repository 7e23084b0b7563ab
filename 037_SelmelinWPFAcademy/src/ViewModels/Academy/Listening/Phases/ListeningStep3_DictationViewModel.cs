/*
 * Runs a sentence-by-sentence dictation exercise. Each sentence is split into tokens, the blank
 * parser marks some tokens as blanks, and the learner fills one blank at a time using character,
 * backspace, space and enter input from the view. Initialization clamps the start index, then
 * either clears old logs on a fresh start or restores progress marks from saved logs on re-entry.
 * It then prefetches the sentence audio into a byte cache and enters the start sentence. Each
 * blank allows three tries: a wrong try clears the input and replays the audio, and the third
 * wrong try reveals the word. After the last blank, CompleteSentenceAsync logs the result, saves
 * progress, and either enters the next sentence or invokes OnNextRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Listening;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Scoring;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases
{
    /// <summary>
    /// STEP 3. 받아쓰기: 문장 순서대로 진행. 빈칸은 순차적으로 1개씩 활성화.
    /// </summary>
    public class ListeningStep3_DictationViewModel : BaseViewModel
    {
        private readonly DataDatabaseService _dataDb;
        private readonly CdnService _cdn;
        private readonly IAudioPlayer _audioPlayer;
        private readonly IAudioCache _audioCache;

        private ListeningUnit _unit = null!;
        private int _studentId;
        private long _resultId;
        /// <summary>
        /// Passed to ListeningBlankParser.SelectBlankIndices to choose the blanks. InitializeAsync
        /// raises any value below 1 to 1.
        /// </summary>
        private int _blankNo; // 1 | 2 | 3

        private List<ListeningSentence> _sentences = new();
        /// <summary>
        /// Filled by PrefetchMp3sAsync. A sentence whose download failed or returned no bytes has
        /// no entry here, and PlayCurrentSentenceAsync then plays nothing for it.
        /// </summary>
        private readonly Dictionary<int, byte[]> _mp3CacheBySentenceId = new();

        private int _currentSentenceIndex = 0;
        private int _currentBlankSlot = 0;              // index in _currentBlankItemIndices
        /// <summary>
        /// Counts wrong submissions on the current blank. ActivateBlank resets it to 0, and when it
        /// reaches 3 the word is revealed.
        /// </summary>
        private int _currentBlankAttempt = 0;           // per blank attempt count
        /// <summary>
        /// Highest attempt number on which any blank of this sentence was finished, with a reveal
        /// counting as 3. For example, blanks solved on the first and second tries give 2. This
        /// value is written to the log.
        /// </summary>
        private int _currentSentenceMaxAttempt = 0;     // sentence-level max attempt (1/2/3)
        private bool _currentSentenceHasReveal = false; // if true -> sentence counts as wrong (after retries)

        /// <summary>
        /// Positions in Items of the blank tokens, in sentence order. Slot k refers to
        /// Items[_currentBlankItemIndices[k]].
        /// </summary>
        private List<int> _currentBlankItemIndices = new();

        /// <summary>
        /// 항목별 진행 표시
        /// </summary>
        public ObservableCollection<bool> ProgressMarks { get; } = new();

        /// <summary>
        /// 현재 문장의 단어/빈칸 토큰 리스트
        /// </summary>
        public ObservableCollection<DictationTokenItem> Items { get; } = new();

        /// <summary>
        /// 모든 문장을 마쳤을 때 호출된다.
        /// </summary>
        public System.Action? OnNextRequested { get; set; }
        
        public RelayCommand PlayAudioCommand { get; }
        public RelayCommand FocusGainedCommand { get; }
        public RelayCommand FocusLostCommand { get; }

        public ListeningStep3_DictationViewModel(
            DataDatabaseService dataDb,
            CdnService cdn,
            IAudioPlayer audioPlayer,
            IAudioCache audioCache)
        {
            _dataDb = dataDb ?? throw new ArgumentNullException(nameof(dataDb));
            _cdn = cdn ?? throw new ArgumentNullException(nameof(cdn));
            _audioPlayer = audioPlayer ?? throw new ArgumentNullException(nameof(audioPlayer));
            _audioCache = audioCache ?? throw new ArgumentNullException(nameof(audioCache));

            // Manual play is refused while a blank has focus; PlayCurrentSentenceAsync checks this
            // as well as the button binding.
            PlayAudioCommand = new RelayCommand(() => PlayCurrentSentenceAsync(manual: true));
            FocusGainedCommand = new RelayCommand(() => { IsTypingInProgress = true; return Task.CompletedTask; });
            FocusLostCommand = new RelayCommand(() => { IsTypingInProgress = false; return Task.CompletedTask; });
        }

        /// <summary>
        /// 유닛/문장 리스트와 빈칸 유형(STEP2 결과)로 STEP3을 초기화.
        /// </summary>
        public async Task InitializeAsync(ListeningUnit unit, int studentId, long resultId, int blankNo, List<ListeningSentence> targetSentences, int startSentenceIndex = 0)
        {
            if (unit == null)
                throw new ArgumentNullException(nameof(unit));
            
            _unit = unit; 
            _studentId = studentId;
            _resultId = resultId;
            _blankNo = blankNo < 1 ? 1 : blankNo;

            var sentences = targetSentences ?? new List<ListeningSentence>();
            _sentences = sentences;

            // 시작 인덱스 검증 및 보정
            var startIdx = startSentenceIndex;
            if (startIdx < 0)
                startIdx = 0;
            // An out-of-range start, for example 5 with five sentences, falls back to 0. That is
            // also treated as a fresh start, so prior logs are deleted below.
            if (startIdx >= _sentences.Count)
                startIdx = 0;

            _currentSentenceIndex = startIdx;

            // 처음 진행(startIdx == 0)인 경우에만 이전 로그 삭제
            if (startIdx == 0)
            {
                try
                {
                    // Deletion happens only on a fresh start, so a resumed run keeps the earlier
                    // sentence logs it needs to restore marks.
                    await _dataDb.DeleteListeningDictationLogsByResultIdAsync(_resultId);
                }
                catch
                {
                    // 로그 삭제 실패는 무시
                }
            }

            ProgressMarks.Clear();
            for (var i = 0; i < _sentences.Count; i++)
                ProgressMarks.Add(false);

            // 재진입 시 문장별 마지막 정답 여부를 복원하여 ProgressMarks 에 반영
            if (startIdx > 0)
            {
                try
                {
                    var logs = await _dataDb.GetListeningDictationLogsByResultIdAsync(_resultId);
                    // For each sentence id, Last() takes the final log in the order returned.
                    // Sentences with no log keep their false mark.
                    var lastBySentence = logs
                        .GroupBy(l => l.SentenceId)
                        .ToDictionary(g => g.Key, g => g.Last().IsCorrect);

                    for (var i = 0; i < _sentences.Count; i++)
                    {
                        if (lastBySentence.TryGetValue(_sentences[i].SentenceId, out var ok))
                            ProgressMarks[i] = ok;
                    }
                }
                catch
                {
                    // 로그 조회 실패는 무시
                }
            }

            OnPropertyChanged(nameof(UnitTitle));
            OnPropertyChanged(nameof(TotalSentenceCount));
            RaiseProgressChanged();

            // With no sentences the step ends at once. OnNextRequested must already be set before
            // InitializeAsync is called for this to reach the caller.
            if (_sentences.Count == 0)
            {
                // 데이터가 없으면 즉시 종료.
                OnNextRequested?.Invoke();
                return;
            }

            // AUDIO_CLIP_URL → signed URL → 오디오 캐시
            await PrefetchMp3sAsync();

            // 첫 문장 세팅
            await EnterSentenceAsync(_currentSentenceIndex);
        }

        private async Task PrefetchMp3sAsync()
        {
            // All clips download concurrently. Each lambda catches its own errors and yields null
            // data, so one failed clip does not fail Task.WhenAll.
            var downloadTasks = _sentences
                .Where(s => !string.IsNullOrWhiteSpace(s.AudioClipUrl))
                .Select(async s =>
                {
                    try
                    {
                        var url = await _cdn.GetSignedUrlAsync(s.AudioClipUrl!);
                        if (string.IsNullOrEmpty(url))
                            return (Id: s.SentenceId, Data: (byte[]?)null);
                        await _audioCache.PreloadAsync(url);
                        var bytes = _audioCache.GetCachedBytes(url);
                        return (Id: s.SentenceId, Data: (byte[]?)bytes);
                    }
                    catch
                    {
                        // 다운로드 실패 시 문장은 재생만 누락
                        return (Id: s.SentenceId, Data: (byte[]?)null);
                    }
                })
                .ToList();

            var downloaded = await Task.WhenAll(downloadTasks);
            foreach (var item in downloaded)
            {
                // Null or zero-length results are not stored, so the cache only ever holds
                // playable bytes.
                if (item.Data is { Length: > 0 })
                    _mp3CacheBySentenceId[item.Id] = item.Data;
            }
        }

        private async Task EnterSentenceAsync(int sentenceIndex)
        {
            if (sentenceIndex < 0 || sentenceIndex >= _sentences.Count)
                return;
            
            _currentSentenceIndex = sentenceIndex;
            var sentence = _sentences[sentenceIndex];

            // tokenize & blank selection
            var tokens = ListeningBlankParser.Tokenize(sentence.SentenceEn);
            // Items are built one-to-one from tokens, so the blank indices from the parser are
            // also positions in Items.
            var blankIndices = ListeningBlankParser.SelectBlankIndices(sentence.SentenceEn, _blankNo);

            Items.Clear();
            _currentBlankItemIndices.Clear();

            var blankSet = new HashSet<int>(blankIndices);
            for (var i = 0; i < tokens.Length; i++)
            {
                var isBlank = blankSet.Contains(i);
                var item = new DictationTokenItem
                {
                    Word = tokens[i],
                    IsBlank = isBlank,
                    IsActive = false,
                    IsCorrect = false,
                    IsRevealed = false,
                    StudentInput = string.Empty
                };
                Items.Add(item);
                if (isBlank)
                    _currentBlankItemIndices.Add(i);
            }

            // Per-sentence state starts over here; nothing from the previous sentence carries into
            // the attempt count or the reveal flag.
            _currentBlankSlot = 0;
            _currentBlankAttempt = 0;
            _currentSentenceMaxAttempt = 0;
            _currentSentenceHasReveal = false;

            OnPropertyChanged(nameof(CurrentSentenceIndex));
            OnPropertyChanged(nameof(SentenceProgress));
            OnPropertyChanged(nameof(SentenceKo));

            // _currentBlankItemIndices가 비어있으면 즉시 완료 처리 (예외 방지)
            if (_currentBlankItemIndices.Count == 0)
            {
                await PlayCurrentSentenceAsync(manual: false);
                await CompleteSentenceAsync();
                return;
            }

            // 문장 진입 시: 자동 재생 + 첫 빈칸 활성화
            await PlayCurrentSentenceAsync(manual: false);
            ActivateBlank(0);
        }

        private void ActivateBlank(int slot)
        {
            // 모든 빈칸 비활성화(이미 완료된 것은 유지)
            foreach (var item in Items)
            {
                if (item.IsBlank && !item.IsCorrect && !item.IsRevealed)
                    item.IsActive = false;
            }

            // An out-of-range slot leaves every blank inactive, and input is then ignored.
            if (slot < 0 || slot >= _currentBlankItemIndices.Count)
                return;

            var itemIndex = _currentBlankItemIndices[slot];
            Items[itemIndex].IsActive = true;
            _currentBlankSlot = slot;
            // Each blank gets its own three tries.
            _currentBlankAttempt = 0;
        }

        private async Task PlayCurrentSentenceAsync(bool manual)
        {
            if (_currentSentenceIndex < 0 || _currentSentenceIndex >= _sentences.Count)
                return;

            // Typing 중(빈칸 입력 중)엔 Play 버튼을 막는다(바인딩으로도 막지만, 혹시 직접 호출 대비).
            if (manual && IsTypingInProgress)
                return;

            var s = _sentences[_currentSentenceIndex];
            // With no cached bytes for the sentence, playback is silently skipped.
            if (!_mp3CacheBySentenceId.TryGetValue(s.SentenceId, out var bytes) || bytes == null)
                return;

            // IAudioPlayer.PlayAsync로 재생
            try
            {
                await _audioPlayer.PlayAsync(bytes);
            }
            catch
            {
                // 재생 실패는 무시
            }
        }

        /// <summary>
        /// Typed characters go only to the blank at the current slot, and only while it is active.
        /// </summary>
        public void OnCharacterInput(char ch)
        {
            // Defensive guards to avoid index errors.
            if (_currentBlankItemIndices.Count == 0)
                return;
            if (_currentBlankSlot < 0 || _currentBlankSlot >= _currentBlankItemIndices.Count)
                return;

            var itemIndex = _currentBlankItemIndices[_currentBlankSlot];
            var item = Items[itemIndex];
            if (!item.IsActive)
                return;

            // Accept any character.
            item.StudentInput += ch;
        }

        public void OnBackspace()
        {
            // Defensive guards to avoid index errors.
            if (_currentBlankItemIndices.Count == 0)
                return;
            if (_currentBlankSlot < 0 || _currentBlankSlot >= _currentBlankItemIndices.Count)
                return;

            var itemIndex = _currentBlankItemIndices[_currentBlankSlot];
            var item = Items[itemIndex];
            if (!item.IsActive)
                return;

            if (item.StudentInput.Length > 0)
                item.StudentInput = item.StudentInput[..^1];
        }

        public async Task OnSpacePressedAsync()
        {
            await SubmitCurrentBlankAsync(isLastBlankShortcut: false);
        }

        /// <summary>
        /// Enter도 현재 빈칸을 제출한다. 빈칸이 없는 문장이면 문장을 완료 처리한다.
        /// </summary>
        public async Task OnEnterPressedAsync()
        {
            await SubmitCurrentBlankAsync(isLastBlankShortcut: true);
        }

        /// <summary>
        /// Space and Enter both submit the current blank. Only Enter completes a sentence that has
        /// no blanks.
        /// </summary>
        private async Task SubmitCurrentBlankAsync(bool isLastBlankShortcut)
        {
            if (_currentBlankItemIndices.Count == 0)
            {
                if (isLastBlankShortcut)
                    await CompleteSentenceAsync();
                return;
            }
            if (_currentBlankSlot < 0 || _currentBlankSlot >= _currentBlankItemIndices.Count)
                return;

            var itemIndex = _currentBlankItemIndices[_currentBlankSlot];
            var item = Items[itemIndex];
            if (!item.IsActive)
                return;

            // Blank or whitespace-only input is not submitted and does not use up a try.
            if (string.IsNullOrWhiteSpace(item.StudentInput))
                return; // 정답은 빈문자열 불가 (요구사항)

            var correct = ListeningBlankParser.IsAnswerCorrect(item.StudentInput, item.Word);
            if (correct)
            {
                // 현재 빈칸에서 몇 번째 시도에 맞췄는가
                var attempt = _currentBlankAttempt + 1;
                if (attempt > _currentSentenceMaxAttempt)
                    _currentSentenceMaxAttempt = attempt;

                item.IsActive = false;
                item.IsCorrect = true;
                // The input is replaced with the exact word, so the logged answer and the display
                // match the answer key.
                item.StudentInput = item.Word;

                await GoNextBlankOrSentenceAsync();
                return;
            }

            // 오답이면
            _currentBlankAttempt++;
            if (_currentBlankAttempt >= 3)
            {
                // 3회 모두 오답 -> reveal (오답 처리 플래그 설정)
                var attempt = 3;
                if (attempt > _currentSentenceMaxAttempt)
                    _currentSentenceMaxAttempt = attempt;

                _currentSentenceHasReveal = true;

                item.IsActive = false;
                item.IsRevealed = true;
                item.StudentInput = item.Word;

                await GoNextBlankOrSentenceAsync();
                return;
            }

            // 1~2회 오답: 재도전(입력창 비우고 유지), 오디오 재생
            item.StudentInput = string.Empty;
            await PlayCurrentSentenceAsync(manual: false);
        }

        private async Task GoNextBlankOrSentenceAsync()
        {
            var nextSlot = _currentBlankSlot + 1;
            if (nextSlot < _currentBlankItemIndices.Count)
            {
                ActivateBlank(nextSlot);
                return;
            }

            // 문장 종료
            await CompleteSentenceAsync();
        }

        private async Task CompleteSentenceAsync()
        {
            var sentence = _sentences[_currentSentenceIndex];
            var maxAttempt = _currentSentenceMaxAttempt;
            // maxAttempt is 0 only when no blank was finished, which is a sentence without blanks;
            // it is logged as 1.
            if (maxAttempt <= 0)
                maxAttempt = 1;

            // A single revealed blank marks the whole sentence wrong, even if the other blanks
            // were correct.
            var isCorrect = !_currentSentenceHasReveal;
            // Joins the final blank texts with commas in slot order; for example, blanks ending as
            // cat and ran give cat,ran. Revealed blanks contribute the correct word, because
            // StudentInput was set to it.
            var studentAnswerJson = string.Join(",", _currentBlankItemIndices.Select(idx => Items[idx].StudentInput));

            // 로그 저장이 실패하더라도 UI 흐름(다음 문장으로 이동)은 계속 진행한다.
            try
            {
                await _dataDb.InsertListeningDictationLogAsync(
                    _resultId,
                    _studentId,
                    sentence.SentenceId,
                    maxAttempt,
                    isCorrect ? 1 : 0,
                    studentAnswerJson);
            }
            catch
            {
                // 로그 저장 실패는 무시 (채점/진행에 영향 없음)
            }

            // 진행 표시 갱신
            if (_currentSentenceIndex < ProgressMarks.Count)
                ProgressMarks[_currentSentenceIndex] = isCorrect;

            // PHASE=3 진행 상황 즉시 저장
            try
            {
                // Saves phase 3 with the one-based count of finished sentences; for example,
                // finishing index 3 stores 4.
                await _dataDb.UpdateListeningProgressAsync(_studentId, _unit.UnitId, 3, _currentSentenceIndex + 1);
            }
            catch
            {
                // 진행 상황 저장 실패는 무시
            }

            // 다음 문장으로 넘어감
            var nextIndex = _currentSentenceIndex + 1;
            // After the last sentence, control returns to the owner through OnNextRequested.
            if (nextIndex >= _sentences.Count)
            {
                // 유닛 완료
                OnNextRequested?.Invoke();
                return;
            }

            await EnterSentenceAsync(nextIndex);
        }

        public string UnitTitle => _unit?.UnitTitle ?? "";

        /// <summary>
        /// Shown one-based; for example, index 0 of 10 sentences reads "1 / 10".
        /// </summary>
        public string SentenceProgress =>
            _sentences.Count == 0 ? "0 / 0" : $"{_currentSentenceIndex + 1} / {_sentences.Count}";

        public int CurrentSentenceIndex => _currentSentenceIndex; // zero-based
        public int TotalSentenceCount => _sentences.Count;

        public string SentenceKo => _currentSentenceIndex < 0 || _currentSentenceIndex >= _sentences.Count
            ? ""
            : _sentences[_currentSentenceIndex].SentenceKo;

        private bool _isTypingInProgress;
        public bool IsTypingInProgress
        {
            get => _isTypingInProgress;
            set
            {
                SetProperty(ref _isTypingInProgress, value);
                // IsPlayButtonEnabled is derived from this flag, so its change has to be raised
                // here by hand.
                OnPropertyChanged(nameof(IsPlayButtonEnabled));
            }
        }

        public bool IsPlayButtonEnabled => !IsTypingInProgress;

        /// <summary>
        /// Raised once after initialization, because the sentence list and start index have just
        /// been replaced.
        /// </summary>
        private void RaiseProgressChanged()
        {
            OnPropertyChanged(nameof(SentenceProgress));
            OnPropertyChanged(nameof(CurrentSentenceIndex));
            OnPropertyChanged(nameof(TotalSentenceCount));
        }
    }

    /// <summary>
    /// 받아쓰기 토큰 UI 모델 (ITEMS 바인딩)
    /// </summary>
    public class DictationTokenItem : BaseViewModel
    {
        private string _word = "";
        private bool _isBlank;
        private bool _isActive;
        private bool _isCorrect;
        private bool _isRevealed;
        private string _studentInput = "";

        /// <summary>
        /// Every property raises a change notification, so a token's look updates as its blank
        /// moves through active, correct or revealed.
        /// </summary>
        public string Word { get => _word; set => SetProperty(ref _word, value); }
        public bool IsBlank { get => _isBlank; set => SetProperty(ref _isBlank, value); }
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
        public bool IsCorrect { get => _isCorrect; set => SetProperty(ref _isCorrect, value); }
        public bool IsRevealed { get => _isRevealed; set => SetProperty(ref _isRevealed, value); }
        public string StudentInput { get => _studentInput; set => SetProperty(ref _studentInput, value); }
    }
}
