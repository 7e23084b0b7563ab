using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.Learning.Phonics.Services;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Services.System;
namespace Selmelin.Learning.Phonics.ViewModels.Phases
{
    // ──────────────────────────────────────────────
    // 비교 제시 ViewModel
    //
    // 같은 모음의 단어쌍(A: 단모음 단어, E: 장모음 단어)을 세트별로 보여 준다.
    // 좌: Short Vowel, 우: Long Vowel.
    //   ① 단어 버튼(1·2단계): 스펠링 음원을 재생하며 탐지된 시작점마다 스펠링 덩어리를 깜빡이고,
    //      이어서 단어를 칠한 뒤 Zoom 한다.
    //   ② 탐지가 스펠링 덩어리와 안 맞으면(PhonicsSoundOnsetDetector) 덩어리당 깜빡임으로
    //      대체하고 단어 발음 음원으로 대신 읽어 준다.
    //   ③ 낱글자 버튼(3·4단계): 단모음/장모음 낱글자 음원을 3회 재생한 뒤 다음 세트로 넘어간다.
    // 4단계 버튼은 순서대로 불을 켜 "지금 누를 단계"를 알린다.
    // ──────────────────────────────────────────────
    public class PhonicsCompareViewModel : BaseViewModel
    {
        // 탐지 실패 시 스펠링 덩어리를 하나씩 깜빡이는 간격
        private const int FallbackBlinkGapMs = 800;
        // 모음 낱글자 소리 반복 — 음원 3회, 사이 300ms
        private const int LetterRepeatCount = 3;
        private const int LetterRepeatGapMs = 300;
        private const int SetChangeDelayMs = 800;

        /// <summary>
        /// Only a, i, o and u have entries, matched without regard to case. Any other vowel leaves
        /// the IPA part of both notes empty.
        /// </summary>
        private static readonly Dictionary<string, (string Short, string Long)> IpaTable =
            new(System.StringComparer.OrdinalIgnoreCase)
            {
                ["a"] = ("/æ/", "/eɪ/"),
                ["i"] = ("/ɪ/", "/aɪ/"),
                ["o"] = ("/ɒ/", "/oʊ/"),
                ["u"] = ("/ʌ/", "/juː/"),
            };

        private readonly ContentDatabaseService _contentDb;
        private readonly IAudioCache            _audioCache;
        private readonly IAudioPlayer           _audioPlayer;
        private readonly LogService             _log;

        private readonly CancellationTokenSource                _cts  = new();
        // 세트별 (A 단어, E 단어) 목록 — 자료 순서대로
        private readonly List<(PhonicsData A, PhonicsData E)>   _sets = new();
        private string _vowel = "a";                    // 단모음 (비교하는 A)
        private string _longVowelFile = "";             // 장모음 글자 음원 파일명 (비교하는 E, 첫 세트 기준)
        private int    _setIndex;
        private bool   _viewReady;
        private bool   _busy;

        public System.Action OnCompleted     { get; set; }
        public System.Action OnExitRequested { get; set; }

        // 화면 문구
        public string Direction    { get => _direction;    set => SetProperty(ref _direction, value); }
        public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }
        public string CounterText  { get => _counterText;  set => SetProperty(ref _counterText, value); }
        public string ShortLabel   { get => _shortLabel;   set => SetProperty(ref _shortLabel, value); }
        public string LongLabel    { get => _longLabel;    set => SetProperty(ref _longLabel, value); }
        public string ShortNote    { get => _shortNote;    set => SetProperty(ref _shortNote, value); }
        public string LongNote     { get => _longNote;     set => SetProperty(ref _longNote, value); }
        public string VowelLetter  { get => _vowelLetter;  set => SetProperty(ref _vowelLetter, value); }

        private string _direction = "";
        private string _progressText = "";
        private string _counterText = "";
        private string _shortLabel = "";
        private string _longLabel = "";
        private string _shortNote = "";
        private string _longNote = "";
        private string _vowelLetter = "";

        // 단어 글자 줄 (양쪽)
        public List<PhonicsCompareLetter> ShortLetters { get => _shortLetters; set => SetProperty(ref _shortLetters, value); }
        public List<PhonicsCompareLetter> LongLetters  { get => _longLetters;  set => SetProperty(ref _longLetters, value); }

        private List<PhonicsCompareLetter> _shortLetters = new();
        private List<PhonicsCompareLetter> _longLetters  = new();
        // 사다리 진행: ProgressNo/Total — 현재/전체
        public int ProgressNo    { get => _progressNo;    set => SetProperty(ref _progressNo, value); }
        public int ProgressTotal { get => _progressTotal; set => SetProperty(ref _progressTotal, value); }
        private int _progressNo, _progressTotal;

        // 활성 화살표 단계(1→2→3→4): 좌→우 타원이 순서대로 불이 들어옴
        public int CurrentStep
        {
            get => _currentStep;
            set
            {
                SetProperty(ref _currentStep, value);
                OnPropertyChanged(nameof(IsStep1Active));
                OnPropertyChanged(nameof(IsStep2Active));
                OnPropertyChanged(nameof(IsStep3Active));
                OnPropertyChanged(nameof(IsStep4Active));
            }
        }
        private int _currentStep;
        public bool IsStep1Active => CurrentStep == 1;
        public bool IsStep2Active => CurrentStep == 2;
        public bool IsStep3Active => CurrentStep == 3;
        public bool IsStep4Active => CurrentStep == 4;

        // View에 요청하는 연출 (애니메이션이 끝날 때까지 await)
        // 스펠링 덩어리 깜빡임: (좌/우, 시작 글자, 글자 수)
        public System.Action<bool, int, int> BlinkGroupRequested { get; set; }
        // 단어 칠하기: (좌/우, 초)
        public System.Func<bool, double, Task> FillWordRequested { get; set; }
        // 단어 Zoom: (좌/우)
        public System.Func<bool, Task> ZoomWordRequested { get; set; }

        public RelayCommand ExitCommand  { get; }
        public RelayCommand Step1Command { get; }
        public RelayCommand Step2Command { get; }
        public RelayCommand Step3Command { get; }
        public RelayCommand Step4Command { get; }
        public PhonicsCompareViewModel(ContentDatabaseService contentDb,
                                       IAudioCache            audioCache,
                                       IAudioPlayer           audioPlayer,
                                       LogService             log)
        {
            _contentDb  = contentDb;
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _log        = log;

            ExitCommand  = new RelayCommand(() => OnExitRequested?.Invoke());
            Step1Command = new RelayCommand(() => RunWordStepAsync(isLeft: true));    // 좌측 단어만
            Step2Command = new RelayCommand(() => RunWordStepAsync(isLeft: false));   // 우측 단어만
            Step3Command = new RelayCommand(() => RunLetterStepAsync(isShort: true)); // 단모음 낱글자 3회
            Step4Command = new RelayCommand(() => RunLetterStepAsync(isShort: false)); // 장모음 낱글자 3회
        }

        // ──────────────────────────────────────────
        // 사다리의 제시 단위 하나(세트 여럿)를 세운다.
        // 세트 목록을 모으고, 세트별 스펠링 음원과 단모음·장모음 낱글자 음원을 미리 캐시에 올린다
        // ──────────────────────────────────────────
        public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
        {
            Direction      = string.IsNullOrWhiteSpace(step.Direction) ? "step 1 ~ step 4까지 클릭하여 2번 학습 하세요." : step.Direction;
            ProgressText   = $"{stepNo} / {totalSteps}";
            ProgressNo     = stepNo;
            ProgressTotal  = totalSteps;

            var rows = (await _contentDb.GetPhonicsDataByStepAsync(step.StepId)).ToList();

            // 세트 = 연속 두 줄 — 첫 줄 A는 WordRed에 _ 없는 단어, 둘째 줄 E는 _ 있는 단어
            _sets.Clear();
            // Rows pair up in order (0–1, 2–3, …). An odd last row has no partner and is dropped,
            // so 5 rows give 2 sets.
            for (int i = 0; i + 1 < rows.Count; i += 2)
            {
                var (a, e) = (rows[i], rows[i + 1]);
                // A pair that breaks the underscore rule is only logged. It is still added and
                // shown as given.
                if ((a.WordRed ?? "").Contains('_') || !(e.WordRed ?? "").Contains('_'))
                    _log.Info($"[PhonicsCompare] 단어쌍 이상 — {a.Word}({a.WordRed}) / {e.Word}({e.WordRed})");
                _sets.Add((a, e));
            }

            // 모음 — 첫 A 단어의 WordRed. 소리(IPA) 안내는 이 모음 기준.
            var firstSet = _sets.Count > 0 ? _sets[0] : default;
            // The vowel is the text before the first underscore in the first A word's WordRed,
            // trimmed and lower-cased. If there are no sets, WordRed is null or the result isn't
            // exactly one character, the next check replaces it.
            _vowel = (firstSet.A?.WordRed ?? "").Split('_')[0].Trim().ToLowerInvariant();
            // 모음이 모호하면 스텝타입 마지막 글자로 보완
            if (_vowel.Length != 1)
                _vowel = step.StudyType.Length > 0 ? step.StudyType[^1..].ToLowerInvariant() : "a";
            // Only the first set's E word decides the long-vowel file. Every set in this step
            // replays the same two letter sounds.
            _longVowelFile = string.IsNullOrWhiteSpace(firstSet.E?.WordRed) ? _vowel + "_e" : firstSet.E!.WordRed!.Trim().ToLowerInvariant();

            (string shortIpa, string longIpa) = IpaTable.TryGetValue(_vowel, out var ipa) ? ipa : ("", "");
            ShortLabel = $"Short Vowel {_vowel}";
            LongLabel  = $"Long Vowel {_vowel}";
            ShortNote  = $"단모음 {_vowel}는 {shortIpa}소리가 납니다.";
            LongNote   = $"장모음 {_vowel}는 {longIpa}소리가 납니다.";
            VowelLetter = _vowel;

            var ct = _cts.Token;
            // 예고 음원: 세트별 A 단어 스펠링·E 단어 스펠링 + 두 글자 낱소리, 중복 제거
            var paths = new List<string>();
            foreach (var (a, e) in _sets)
            {
                paths.Add(PhonicsMediaPaths.SpellingSound(PhonicsSoundOnsetDetector.SpellingFileName(a.Word!)));
                paths.Add(PhonicsMediaPaths.SpellingSound(PhonicsSoundOnsetDetector.SpellingFileName(e.Word!)));
            }
            paths.Add(PhonicsMediaPaths.LetterSound(_vowel));            // 단모음 a
            paths.Add(PhonicsMediaPaths.LetterSound(_longVowelFile));    // 장모음 a_e/i_e/o_e/u_e …
            // The preload runs without being awaited, so the screen comes up before the audio is
            // cached. Each step loads its own file again before playing. Distinct drops repeated
            // paths, and cancelling on Dispose stops the loop.
            _ = Task.Run(async () =>
            {
                foreach (var p in paths.Distinct())
                {
                    if (ct.IsCancellationRequested) break;
                    await _audioCache.PreloadAsync(p, ct);
                }
            }, ct);
        }

        // View.Loaded에서 호출 — 첫 세트 준비 + 1단계 버튼 활성화
        public void OnViewLoaded()
        {
            // Runs only once per view. With no sets the phase completes at once and CurrentStep
            // stays 0.
            if (_viewReady) return;
            _viewReady = true;
            if (_sets.Count == 0)
            {
                OnCompleted?.Invoke();  // 자료 없음 — 바로 넘긴다
                return;
            }
            LoadSet(0);
            CurrentStep = 1;  // 1단계 — 단어1
        }

        private void LoadSet(int index)
        {
            _setIndex = index;
            var set = _sets[index];
            ShortLetters = BuildLetters(set.A.Word!, isLong: false);
            LongLetters  = BuildLetters(set.E.Word!, isLong: true);
            CounterText  = $"{index + 1} / {_sets.Count}";
        }

        // 글자 줄 만들기 — long 단어는 마지막 e를 따로 표시
        private static List<PhonicsCompareLetter> BuildLetters(string word, bool isLong)
        {
            // Only a long word longer than one letter that ends in e gets its last letter marked.
            int greenIdx = isLong && word.Length > 1 && char.ToLowerInvariant(word[^1]) == 'e' ? word.Length - 1 : -1;
            var list = new List<PhonicsCompareLetter>(word.Length);
            for (int i = 0; i < word.Length; i++)
            {
                string t = word[i].ToString();
                list.Add(new PhonicsCompareLetter(t, PhonicsWordSegment.ToneOf(t, i) == PhonicsSegmentTone.Vowel, i == greenIdx));
            }
            return list;
        }

        // ──────────────────────────────────────────
        // 단어 칸 버튼(1: 단어1=A, 2: 단어2=E): 스펠링 음원을 재생하며
        // 덩어리 깜빡임 → 단어 칠하기 → Zoom 순서로 연출한다. 끝나면 다음 단계 버튼을 켠다
        // ──────────────────────────────────────────
        private async Task RunWordStepAsync(bool isLeft)
        {
            // _busy is set before the first await, so a press that arrives while a step is running
            // returns here. A press on a button that isn't lit is ignored too.
            if (_busy || (isLeft ? !IsStep1Active : !IsStep2Active)) return;
            _busy = true;
            // 버튼 비활성화로 단계 고리 전체를 어둡게 한다
            CurrentStep = 0;
            var ct = _cts.Token;
            try
            {
                var set = _sets[_setIndex];
                string word = isLeft ? set.A.Word! : set.E.Word!;
                var letters = isLeft ? ShortLetters : LongLetters;
                // Silent letters are left out, so a trailing silent e isn't counted as spoken.
                int letterCount = letters.Count(l => !l.IsSilent);

                // 스펠링 덩어리별 시작점·글자 수
                var groups = PhonicsSoundOnsetDetector.SplitSpellingGroups(word);
                var groupStarts = new List<int>(groups.Count);
                int pos = 0;
                foreach (var g in groups) { groupStarts.Add(pos); pos += g.Length; }
                int spoken = groups.Count;
                while (spoken > 0 && groupStarts[spoken - 1] >= letterCount) spoken--;   // 묵음 e는 안 칠함

                string path = PhonicsMediaPaths.SpellingSound(PhonicsSoundOnsetDetector.SpellingFileName(word));
                await _audioCache.PreloadAsync(path, ct);
                var bytes = _audioCache.GetCachedBytes(path);
                // Silent letters count here, so a 4-letter word fills in 1.6 s. In the detected
                // path this is replaced by the measured stretch length.
                double fillSec = letters.Count * 0.4;  // 칠하는 초수 - 글자 수 × 0.4초
                Task? fillTask = null, zoomTask = null;

                // Detection runs off the calling thread. With no cached bytes it is skipped and
                // map stays null.
                var measured = bytes != null
                    ? await Task.Run(() => PhonicsSoundOnsetDetector.Detect(bytes), ct)
                    : null;
                // A null map means one of three things: the audio is missing, detection failed, or
                // the onsets didn't match the spoken group count.
                var map = measured != null ? PhonicsSoundOnsetDetector.MapSpelling(measured, spoken) : null;

                if (map == null)
                {
                    // 신뢰 밖 — 음원 없음 · 스펠링과 안 맞음 — 덩어리별 깜빡임 후 단어 발음으로 대신 읽는다
                    _log.Info(bytes != null
                        ? $"[PhonicsCompare] 스펠링 마디 안 맞음 — {path}: " +
                          $"덩어리 {measured?.Bursts.Count ?? 0} / 낱소리 {spoken} (단어 발음으로 대신 읽어 준다)"
                        : $"[PhonicsCompare] 스펠링 음원 없음 — {path} (단어 발음으로 대신 읽어 준다)");
                    // Each spoken group blinks 800 ms apart, so 3 groups take 2.4 s before the
                    // fill starts.
                    for (int i = 0; i < spoken; i++)
                    {
                        BlinkGroupRequested?.Invoke(isLeft, groupStarts[i], groups[i].Length);
                        await Task.Delay(FallbackBlinkGapMs, ct);
                    }
                    fillTask = FillWordRequested?.Invoke(isLeft, fillSec);
                    if (fillTask != null)
                        await fillTask;                      // 단어 발음 전에 다 칠해 둔다
                    string wordPath = PhonicsMediaPaths.WordSound(word);
                    await _audioCache.PreloadAsync(wordPath, ct);
                    var wordBytes = _audioCache.GetCachedBytes(wordPath);
                    if (wordBytes != null)
                    {
                        zoomTask = ZoomWordRequested?.Invoke(isLeft);
                        await _audioPlayer.PlayAsync(wordBytes, ct);
                    }
                    else
                        _log.Info($"[PhonicsCompare] 단어 발음도 없음 — {wordPath} (소리 없이 진행)");
                }
                else
                {
                    // 시작점: 덩어리별 시작 + 늘여 읽기 시작(칠하기) + 단어 시작(Zoom)
                    var starts = new List<double>(map.LetterOnsetsSec) { map.StretchStartSec, map.WordStartSec };
                    // A fill always lasts at least 0.5 s. A measured stretch of 0.3 s still fills
                    // in 0.5 s.
                    fillSec = System.Math.Max(0.5, map.StretchEndSec - map.StretchStartSec);
                    await PhonicsSoundOnsetDetector.PlayWithOnsetsAsync(_audioPlayer, bytes!, starts,
                        measured!.DurationSec, i =>
                        {
                            if (i < spoken)
                                BlinkGroupRequested?.Invoke(isLeft, groupStarts[i], groups[i].Length);
                            else if (i == spoken)
                                fillTask = FillWordRequested?.Invoke(isLeft, fillSec);
                            else
                                zoomTask = ZoomWordRequested?.Invoke(isLeft);
                        }, ct);
                }
                // This covers a fill or zoom the callback never started, and a word sound that was
                // missing. When a handler isn't attached, its task stays null and is skipped.
                if (fillTask == null)
                    // 어떤 경로든 단어 칠하기는 한다
                    fillTask = FillWordRequested?.Invoke(isLeft, fillSec);
                if (fillTask != null)
                    await fillTask;
                if (zoomTask == null)
                    zoomTask = ZoomWordRequested?.Invoke(isLeft);
                if (zoomTask != null)
                    await zoomTask;                        // Zoom 끝난 뒤에 버튼 해제
                // The left word leads to step 2 and the right word to step 3.
                CurrentStep = isLeft ? 2 : 3;
            }
            catch (System.OperationCanceledException) { /* 나가기 */ }
            catch (System.Exception e)
            {
                _log.Error("[PhonicsCompare] 글자 연출 오류", e);
                // Other errors still advance the step, so the lesson doesn't stop with every
                // button dark.
                CurrentStep = isLeft ? 2 : 3;
            }
            finally { _busy = false; }
        }

        // ──────────────────────────────────────────
        // 낱글자 버튼: 단모음(3단계) 또는 장모음(4단계) 낱글자 소리를 음원 3회 재생
        // ──────────────────────────────────────────
        private async Task RunLetterStepAsync(bool isShort)
        {
            if (_busy || (isShort ? !IsStep3Active : !IsStep4Active)) return;
            _busy = true;
            // 버튼 비활성화로 단계 고리 전체를 어둡게 한다
            CurrentStep = 0;
            var ct = _cts.Token;
            try
            {
                await PlayLetterSoundRepeatAsync(isShort ? _vowel : _longVowelFile, ct);
                if (isShort)
                {
                    CurrentStep = 4;  // 단모음 재생 직후 장모음 낱글자 단계로 넘어간다
                    return;
                }
                // 다음 세트가 있으면 SetChangeDelayMs 뒤 넘긴다
                if (_setIndex + 1 < _sets.Count)
                {
                    // The delay takes the token, so closing during the pause never loads the next
                    // set.
                    await Task.Delay(SetChangeDelayMs, ct);
                    LoadSet(_setIndex + 1);
                    CurrentStep = 1;    // 새 세트 단어1 버튼만 활성화
                }
                else
                {
                    _log.Info($"[PhonicsCompare] 스텝 완료 — 모음 {_vowel}, 단어쌍 {_sets.Count}세트");
                    // After the last set CurrentStep stays 0, so no step button lights again.
                    OnCompleted?.Invoke();
                }
            }
            catch (System.OperationCanceledException) { /* 나가기 */ }
            catch (System.Exception e)
            {
                _log.Error("[PhonicsCompare] 낱글자 소리 오류", e);
                // 단모음 실패 시 장모음 단계로 보낸다 — 버튼 전체가 막혀 단위가 끊기는 상황 방지
                CurrentStep = isShort ? 4 : CurrentStep;
            }
            finally { _busy = false; }
        }

        // 낱글자 음원을 LetterRepeatCount회 재생 — 사이 LetterRepeatGapMs
        private async Task PlayLetterSoundRepeatAsync(string letterFile, CancellationToken ct)
        {
            string path = PhonicsMediaPaths.LetterSound(letterFile);
            await _audioCache.PreloadAsync(path, ct);
            var bytes = _audioCache.GetCachedBytes(path);
            // A missing letter sound returns without playing. The caller moves on as if it had
            // been heard.
            if (bytes == null) { _log.Info($"[PhonicsCompare] 낱글자 음원 없음 — {path} (건너뜀)"); return; }
            for (int i = 0; i < LetterRepeatCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                var playTask = _audioPlayer.PlayAsync(bytes, ct);
                // 완료 신호가 어떤 경로로든 못 오면 UI가 갇히지 않도록 안전망
                var finished = await Task.WhenAny(playTask, Task.Delay(System.TimeSpan.FromSeconds(8), ct));
                if (finished != playTask)
                {
                    _log.Info($"[PhonicsCompare] 재생 완료 신호 8초 초과 — 강제 정지 후 진행: {path}");
                    _audioPlayer.Stop();
                }
                // The gap comes only between plays: 3 plays leave 2 gaps, or 600 ms in all.
                if (i < LetterRepeatCount - 1) await Task.Delay(LetterRepeatGapMs, ct);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Cancelling first ends pending delays, preloads and playback waits before the source
            // is disposed. Stop silences audio that is already playing.
            if (disposing) { _cts.Cancel(); _cts.Dispose(); _audioPlayer.Stop(); }
            base.Dispose(disposing);
        }
    }
}
