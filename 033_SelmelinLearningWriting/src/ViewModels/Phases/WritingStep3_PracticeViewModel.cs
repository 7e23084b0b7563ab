using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Writing.Services;

namespace Selmelin.Learning.Writing.ViewModels.Phases
{
    public class WritingStep3_PracticeViewModel : BaseViewModel
    {
        // ── 의존성 ──────────────────────────────────────────────
        private readonly DataDatabaseService _dataDb;
        private readonly IAudioPlayer _audioPlayer;
        private readonly IAudioCache _audioCache;
        private readonly WritingUnit _unit;
        private readonly int _studentId;
        private readonly WritingLearningViewModel.WritingStep3DataBundle _bundle;

        // STEP3 완료 시 STEP4 전환을 트리거하는 이벤트
        public Action OnNextRequested { get; set; }

        // ── 문장 그룹 (QueNo 단위) ───────────────────────────────
        private readonly List<SentenceGroup> _sentenceGroups;
        private int _currentSentenceIndex;

        // ── Binding 대상 ─────────────────────────────────────────
        private string _accumulatedText = "";   // "키가 커지는 아픔을 견뎌낸다."
        private string _userInput = "";          // 현재 입력 중인 단어
        private string _commentText = "";        // 틀렸을 때 강사 코멘트
        private bool _isWrongFlash;              // 오답 배경 플래시
        private string _autoFillHint = "";       // 오답 3회 후 자동완성 힌트 단어

        // 오답 카운터 (SHA)
        private int _wrongCount;

        // 현재 모듈 진행 중 상태 (SHA)
        private ModuleState _currentModule;

        public WritingStep3_PracticeViewModel(
            WritingUnit unit,
            int         studentId,
            DataDatabaseService        dataDb,
            IAudioPlayer audioPlayer,
            IAudioCache  audioCache,
            WritingLearningViewModel.WritingStep3DataBundle bundle)
        {
            _unit      = unit      ?? throw new ArgumentNullException(nameof(unit));
            _studentId = studentId;
            _dataDb    = dataDb    ?? throw new ArgumentNullException(nameof(dataDb));
            _audioPlayer = audioPlayer ?? throw new ArgumentNullException(nameof(audioPlayer));
            _audioCache  = audioCache  ?? throw new ArgumentNullException(nameof(audioCache));
            _bundle    = bundle    ?? throw new ArgumentNullException(nameof(bundle));

            // SentenceGroup 구성 — SHA: 라인별 토큰화 포함
            _sentenceGroups = _bundle.SentenceLines
                .GroupBy(l => l.QueNo)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    // Lines are ordered by LineNo so Line1 and the Korean prompt come from LineNo
                    // 1; a group without it gets an empty prompt.
                    var lines = g.OrderBy(l => l.LineNo).ToList();
                    return new SentenceGroup
                    {
                        QueNo   = g.Key,
                        KorText = lines.FirstOrDefault(l => l.LineNo == 1)?.KorText ?? "",
                        Lines   = lines.Select(l => new LineCandidate
                        {
                            SentenceId = l.SentenceId,
                            LineNo     = l.LineNo,
                            Tokens     = EngTextParser.Parse(l.EngText),
                            TokenIndex = 0
                        }).ToList()
                    };
                })
                .ToList();
        }

        // ── 공개 프로퍼티 ────────────────────────────────────────

        public string UnitTitle    => _unit.UnitTitle;
        public string UnitImageUrl => _bundle.UnitImageUrl;

        private SentenceGroup CurrentGroup =>
            _currentSentenceIndex < 0 || _currentSentenceIndex >= _sentenceGroups.Count
                ? null
                : _sentenceGroups[_currentSentenceIndex];

        public string CurrentKorText => CurrentGroup?.KorText ?? "";
        /// <summary>
        /// Shows the current sentence one-based, e.g. index 2 of 5 reads "3 / 5" and ratio 0.6.
        /// </summary>
        public string Progress => $"{_currentSentenceIndex + 1} / {_sentenceGroups.Count}";
        public double ProgressRatio => _sentenceGroups.Count == 0 ? 0 : (double)(_currentSentenceIndex + 1) / _sentenceGroups.Count;

        public string AccumulatedText
        {
            get => _accumulatedText;
            private set => SetProperty(ref _accumulatedText, value);
        }

        public string UserInput
        {
            get => _userInput;
            set
            {
                SetProperty(ref _userInput, value);
                OnPropertyChanged(nameof(IsPlaceholderVisible));
            }
        }

        public string CommentText
        {
            get => _commentText;
            private set => SetProperty(ref _commentText, value);
        }

        public bool IsWrongFlash
        {
            get => _isWrongFlash;
            private set => SetProperty(ref _isWrongFlash, value);
        }

        /// <summary>오답 3회 후 표시할 자동완성 힌트 단어 (UI에 회색으로 표시)</summary>
        public string AutoFillHint
        {
            get => _autoFillHint;
            private set
            {
                SetProperty(ref _autoFillHint, value);
                OnPropertyChanged(nameof(IsPlaceholderVisible));
            }
        }

        /// <summary>UserInput이 비어있고 AutoFillHint가 있을 때 플레이스홀더 표시</summary>
        public bool IsPlaceholderVisible =>
            !string.IsNullOrEmpty(AutoFillHint) && string.IsNullOrEmpty(UserInput);

        // ── 초기화 ───────────────────────────────────────────────

        /// <param name="startQueNo">resume 시 이어서 풀 QueNo. 해당 QueNo를 찾지 못하면 첫 문장부터.</param>
        public System.Threading.Tasks.Task InitializeAsync(int startQueNo = 0)
        {
            if (_sentenceGroups.Count == 0)
                return System.Threading.Tasks.Task.CompletedTask;

            int startIdx = 0;
            if (startQueNo > 0)
            {
                int idx = _sentenceGroups.FindIndex(g => g.QueNo == startQueNo);
                // An unknown QueNo falls back to the first sentence rather than failing.
                if (idx >= 0) startIdx = idx;
            }
            _currentSentenceIndex = startIdx;
            StartCurrentSentence();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void StartCurrentSentence()
        {
            var group = CurrentGroup;
            if (group == null) return;

            foreach (var line in group.Lines)
            {
                // Indexes and liveness are reset because candidates are reused when a sentence is
                // started again.
                line.TokenIndex = 0;
                line.IsAlive    = true;
            }
            AccumulatedText = "";
            UserInput       = "";
            CommentText     = "";
            AutoFillHint    = "";
            IsWrongFlash    = false;

            _wrongCount     = 0;
            _currentModule  = null;

            RaiseStateChanged();
        }

        private void RaiseStateChanged()
        {
            OnPropertyChanged(nameof(CurrentKorText));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(ProgressRatio));
        }

        // ── 입력 처리 ────────────────────────────────────────────

        public async System.Threading.Tasks.Task SubmitAsync()
        {
            // ① 자동완성 힌트가 표시 중이면 힌트 단어 기준으로 진행
            if (!string.IsNullOrEmpty(AutoFillHint))
            {
                await ProcessAutoFillInputAsync();
                return;
            }

            // Blank input is ignored and counts as no miss.
            var input = (UserInput ?? "").Trim();
            if (input.Length == 0) return;

            // The flash and comment from the previous miss are cleared before the new word is
            // judged.
            IsWrongFlash = false;
            CommentText  = "";

            if (_currentModule != null)
            {
                await ProcessModuleWordAsync(input);
            }
            else
            {
                await ProcessLineWordAsync(input);
            }
        }

        /// <summary>
        /// ① 라인에서 대기 중인 단어 처리 (SHA 알고리즘)
        /// </summary>
        private async System.Threading.Tasks.Task ProcessLineWordAsync(string input)
        {
            var group = CurrentGroup;
            if (group == null) return;

            // 살아있는 라인 중 현재 토큰이 입력과 일치하는 고정 단어 찾기
            var aliveLines = group.Lines
                .Where(l => l.IsAlive && !l.IsCompleted)
                .ToList();

            // Matching is ordinal, so case and trailing punctuation of a fixed token must match
            // exactly; "Boy" never matches "boy".
            var matchFixed = aliveLines
                .Where(l => l.CurrentToken.Type == EngTokenType.Fixed &&
                            string.Equals(l.CurrentToken.Text, input, StringComparison.Ordinal))
                .ToList();

            // 현재 라인의 단어가 모듈인지 확인
            var matchModule = aliveLines
                .Where(l => l.CurrentToken.Type == EngTokenType.Module)
                .ToList();

            // 모듈 라인 중 첫 번째 모듈-1 경로를 포함해 진입 후보 수집
            // coreInput: 입력에서 문장부호를 제거한 순수 단어
            // 예) "boy" → CoreInputForModule="boy", "boy." → CoreInputForModule="boy"
            var moduleEntries = new List<(LineCandidate line, ModulePath path, string word)>();
            // The stripped core is compared against module-1, so "boy." and "boy" both enter a
            // module whose first word is "boy".
            var (coreInputForModule, _) = StripTrailingPunctuation(input);

            foreach (var line in matchModule)
            {
                var word  = line.CurrentToken.Text;
                // Word 단어 자체(모듈-1)는 언어학적 원형이므로 문장부호 없이 비교
                // 예) "boy." on line → CoreInput "boy" == "boy"(모듈-1) ✓
                var paths = BuildModulePaths(word)
                    .Where(p => string.Equals(p.WordAt(1), coreInputForModule, StringComparison.Ordinal))
                    .ToList();

                if (paths.Count > 0)
                {
                    // Only the first matching path is stored per line; the full path set for the
                    // word is rebuilt later from the first entry alone.
                    moduleEntries.Add((line, paths[0], word));
                }
            }

            if (matchFixed.Count == 0 && moduleEntries.Count == 0)
            {
                // 아무 라인도 맞지 않음
                await HandleWrongAsync(input, isModule: false);
                return;
            }

            // ① 생존 라인 결정
            // 고정 단어가 일치한 라인과 모듈 경로에 진입한 라인이 생존.
            var survivingLineCandidates = matchFixed
                .Concat(moduleEntries.Select(e => e.line))
                .Distinct()
                .ToList();

            // ② 진입 모드 확정
            // 고정 단어 우선: matchFixed가 있으면 고정 진행
            // 고정 단어가 없고 모듈 시작이면 모듈 모드 진입
            if (matchFixed.Count > 0)
            {
                // 생존 상태 업데이트 — 후보에 없는 라인은 이 단어로 죽음
                foreach (var line in group.Lines)
                    line.IsAlive = survivingLineCandidates.Contains(line);
                // 고정 단어 진행 — 모듈 경로 진입 후보는 이 단어로 죽음
                foreach (var entry in moduleEntries)
                    entry.line.IsAlive = false;
                await AdvanceFixedAsync(input);
            }
            else
            {
                // Only the first module entry drives module mode; other lines that entered a
                // module stay alive but follow this one word's paths.
                var first = moduleEntries[0];

                // 모듈-1이 전체 Word와 동일한 경로가 있으면 끝 문장부호까지 일치해야 함
                var allPathsForWord = BuildModulePaths(first.word)
                    .Where(p => string.Equals(p.WordAt(1), coreInputForModule, StringComparison.Ordinal))
                    .ToList();

                // The bare-word path (one word long) finishes the module on this very input, so
                // its trailing punctuation has to be checked now rather than on a later word.
                bool isAffixOnly = allPathsForWord.Any(p => p.Words.Count == 1); // 모듈-1이 전체 Word와 동일한 경로
                if (isAffixOnly)
                {
                    string inputTrailingPunct = StripTrailingPunctuation(input).Item2;
                    string wordTrailingPunct  = first.line.CurrentToken?.TrailingPunctuation ?? "";
                    if (wordTrailingPunct != inputTrailingPunct)
                    {
                        // trailing punct 불일치 → 오답
                        await HandleWrongAsync(input, isModule: false);
                        return;
                    }
                }

                // 생존 상태 업데이트 — 오답이 아닌 것이 확정된 뒤에만 후보에 없는 라인을 죽임
                foreach (var line in group.Lines)
                    line.IsAlive = survivingLineCandidates.Contains(line);

                // 모듈 모드 진입
                _currentModule = new ModuleState
                {
                    Word              = first.word,
                    LinePosition      = first.line.CurrentToken.Position,
                    AlivePaths        = allPathsForWord,
                    CurrentModuleNo   = 1  // 모듈-1 단어가 방금 입력됨
                };
                AppendToAccumulated(coreInputForModule);
                UserInput = "";

                // With a one-word path the module completes here and the lines advance past the
                // module token immediately.
                await TryFinishModuleOrAdvanceAsync();
            }
        }

        /// <summary>② 고정 단어 = 정답 입력 처리</summary>
        private async System.Threading.Tasks.Task AdvanceFixedAsync(string input)
        {
            var group = CurrentGroup;
            if (group == null) return;

            AppendToAccumulated(input);
            UserInput = "";

            // 이 단어가 일치한 라인들의 인덱스를 +1
            // (SHA: 일치한 라인만 진행, 불일치 라인은 IsAlive=false로 이미 처리됨)
            var aliveLines = group.Lines.Where(l => l.IsAlive).ToList();
            foreach (var line in aliveLines)
            {
                // Every alive line advances, and the caller has already marked non-matching lines
                // dead, so alive lines are exactly the ones that matched.
                line.TokenIndex++;
            }

            _wrongCount = 0;

            // The sentence ends once no alive line has tokens left; dead lines are ignored, so a
            // single surviving phrasing is enough.
            if (group.Lines.All(l => !l.IsAlive || l.IsCompleted))
            {
                await CompleteCurrentSentenceAsync();
                return;
            }
        }

        /// <summary>③ 모듈 진행 중 단어 처리 (SHA ModuleCheck 연동)</summary>
        private async System.Threading.Tasks.Task ProcessModuleWordAsync(string input)
        {
            var module = _currentModule;
            int nextNo = module.CurrentModuleNo + 1;

            // 입력에서 문장부호 분리 — 모듈 비교에는 부호 없는 순수 단어만 사용
            // trailing punct("." / "?" / "!")는 모듈 끝 확인에만 사용
            var (coreInput, trailingPunct) = StripTrailingPunctuation(input);

            var validPaths = module.AlivePaths
                .Where(p => string.Equals(p.WordAt(nextNo), coreInput, StringComparison.Ordinal))
                .ToList();

            if (validPaths.Count == 0)
            {
                await HandleWrongAsync(input, isModule: true);
                return;
            }

            // 모듈 끝(완료) 확인: nextNo == 한 경로의 단어 수 이면 해당 Path 완료
            bool hasCompletedPath = validPaths.Any(p => p.Words.Count == nextNo);
            if (hasCompletedPath)
            {
                // DB에 저장된 trailing punct와 입력이 일치하는지 확인
                // 부호 불일치 시 오답 처리
                var wordTrailingPunct = CurrentGroup.Lines
                    .Where(l => l.IsAlive)
                    .Select(l => l.CurrentToken)
                    .FirstOrDefault()?.TrailingPunctuation ?? "";
                if (wordTrailingPunct != trailingPunct)
                {
                    await HandleWrongAsync(input, isModule: true);
                    return;
                }
            }

            // Narrowing to validPaths drops every phrasing that disagreed with this word, so later
            // words are compared only against paths still consistent.
            module.AlivePaths      = validPaths;
            module.CurrentModuleNo = nextNo;
            AppendToAccumulated(coreInput);
            UserInput = "";
            _wrongCount = 0;

            await TryFinishModuleOrAdvanceAsync();
        }

        /// <summary>입력에서 끝 문장부호(. ? !)를 분리해 (core, trailing) 튜플 반환.
        /// 모듈 비교에는 core만 사용 — trailing은 끝 확인에만 사용.</summary>
        private static (string core, string trailing) StripTrailingPunctuation(string input)
        {
            if (string.IsNullOrEmpty(input))
                return (input, "");

            char last = input[input.Length - 1];
            // Only one trailing mark is split, e.g. "boy." gives ("boy", ".") and "boy?!" gives
            // ("boy?", "!").
            if (last == '.' || last == '?' || last == '!')
                return (input.Substring(0, input.Length - 1), last.ToString());

            return (input, "");
        }

        /// <summary>모든 Path의 끝에 도달했으면 모듈 완료, 아니면 다음 입력 대기</summary>
        private async System.Threading.Tasks.Task TryFinishModuleOrAdvanceAsync()
        {
            var module = _currentModule;

            // The module finishes only when every remaining path has been fully typed; while a
            // longer path is still alive, input keeps going.
            bool allPathsComplete = module.AlivePaths.All(p => p.Words.Count <= module.CurrentModuleNo);

            if (allPathsComplete)
            {
                // 모듈 완료 — accumulated 에 문장부호 append
                var group = CurrentGroup;
                string pendingPunct = "";
                foreach (var line in group.Lines.Where(l => l.IsAlive))
                {
                    var tok = line.CurrentToken;
                    // Only the first module token's punctuation is appended, so lines ending with
                    // different marks add one mark, not several.
                    if (tok?.Type == EngTokenType.Module && string.IsNullOrEmpty(pendingPunct))
                        pendingPunct = tok.TrailingPunctuation;
                    // Alive lines all step past the module token together, which keeps their token
                    // indexes aligned for the next fixed word.
                    line.TokenIndex++;
                }
                if (!string.IsNullOrEmpty(pendingPunct))
                    AccumulatedText += pendingPunct;

                _currentModule = null;
                _wrongCount    = 0;

                // 문장 완료 체크
                if (group.Lines.All(l => !l.IsAlive || l.IsCompleted))
                    await CompleteCurrentSentenceAsync();
            }
        }

        // ── 오답 처리 ─────────────────────────────────────────────

        /// <summary>
        /// 오답 처리 (SHA / CS 오답 카운터 로직)
        /// - 배경 깜빡임은 즉시, 입력창 클리어는 500ms 후 실행 (완료를 기다리지 않음)
        /// - 코멘트 (화면 텍스트 + mp3) 표시
        /// - 3회 연속 오답 시 자동완성 힌트 표시
        /// </summary>
        /// <param name="input">사용자 입력 원본</param>
        /// <param name="isModule">모듈 슬롯 중 입력이었는지 여부 (코멘트 조회 시 사용)</param>
        private async System.Threading.Tasks.Task HandleWrongAsync(string input, bool isModule)
        {
            _wrongCount++;
            IsWrongFlash = true;
            // 댓글 조회를 위해 현재 입력값 저장
            var wrongInput = input;

            // The clear runs on a thread-pool continuation 500ms later and is not awaited, so a
            // word typed within that window is wiped too.
            _ = System.Threading.Tasks.Task.Delay(500).ContinueWith(_ =>
            {
                UserInput   = "";
                IsWrongFlash = false;
            });

            // 코멘트 mp3
            if (isModule)
                await FireWrongCommentModuleAsync(wrongInput);
            else
                await FireWrongCommentLineAsync(wrongInput);

            // 3회 오답 → 자동완성 힌트 모드 진입
            if (_wrongCount >= 3)
            {
                // The counter is reset only by a correct word or a new sentence, so every miss
                // after the third also rebuilds the hint.
                await EnterAutoFillAsync();
            }
        }

        /// <summary>라인 단어 오답 코멘트: CurrentToken.Position 기준 lineWrongWordList 조회</summary>
        private async System.Threading.Tasks.Task FireWrongCommentLineAsync(string input)
        {
            // 문장 1행(Line1) 의 현재 단어를 기준으로 코멘트 조회
            var line1 = CurrentGroup?.Line1;
            if (line1 == null) return;
            // Past the last token the position falls back to the token count, so comments can
            // still be keyed to a slot after the final word.
            int pos = line1.CurrentToken?.Position ?? line1.Tokens.Count;
            string? code = LookupLineCommentCode(line1.SentenceId, pos, input);
            await FireCommentAsync(code);
        }

        /// <summary>모듈 단어 오답 코멘트: targetWordRepl + moduleNo + input 기준 조회</summary>
        private async System.Threading.Tasks.Task FireWrongCommentModuleAsync(string input)
        {
            if (_currentModule == null)
            {
                await FireWrongCommentLineAsync(input);
                return;
            }

            var module    = _currentModule;
            int nextNo    = module.CurrentModuleNo + 1;
            // Non-inline paths are preferred because inline paths carry no module comment rows; an
            // inline choice is routed to line comments below.
            var firstPath = module.AlivePaths.FirstOrDefault(p => !p.IsInline) ?? module.AlivePaths.FirstOrDefault();
            if (firstPath == null) return;

            if (firstPath.IsInline)
            {
                // Inline 경로는 라인 코멘트로 처리
                await FireWrongCommentLineAsync(input);
                return;
            }

            string? code = LookupModuleCommentCode(module.Word, firstPath.WordRepl, nextNo, input);
            await FireCommentAsync(code);
        }

        private string? LookupLineCommentCode(int sentenceId, int position, string input)
        {
            if (!_bundle.LineWrongWordsBySentence.TryGetValue(sentenceId, out var wrongs))
                return null;

            // 1순위: 실제 오답/부적절 단어 매칭 (CaseText == input)
            var byInput = wrongs.FirstOrDefault(r => r.Position == position && r.CaseText == input);
            if (byInput != null) return byInput.CommentCode;

            // 2순위: 공란/아무 말(#) → Position 기준
            return wrongs.FirstOrDefault(r => r.Position == position && r.CaseText == "#")?.CommentCode;
        }

        private string? LookupModuleCommentCode(string word, string wordRepl, int moduleNo, string input)
        {
            if (!_bundle.ModuleWrongWordsByWord.TryGetValue(word, out var wrongs))
                return null;

            // 1순위: 실제 오답/부적절 단어 매칭
            var byInput = wrongs.FirstOrDefault(r =>
                r.WordRepl == wordRepl && r.ModuleNo == moduleNo && r.CaseText == input);
            if (byInput != null) return byInput.CommentCode;

            // 2순위: 공란/아무 말(#) → targetWordRepl + moduleNo 기준
            return wrongs.FirstOrDefault(r =>
                r.WordRepl == wordRepl && r.ModuleNo == moduleNo && r.CaseText == "#")?.CommentCode;
        }

        private async System.Threading.Tasks.Task FireCommentAsync(string? commentCode)
        {
            if (string.IsNullOrEmpty(commentCode))
            {
                // With no code or no master row, a generic retry message is shown and no audio
                // plays.
                CommentText       = "다시 입력해 주세요.";
                return;
            }
            if (!_bundle.CommentMastersByCode.TryGetValue(commentCode, out var master))
            {
                CommentText       = "다시 입력해 주세요.";
                return;
            }

            // 화면 코멘트
            CommentText = master.CommentText;

            // 강사 코멘트 mp3 재생
            if (_bundle.CommentMp3UrlsByCode.TryGetValue(commentCode, out var mp3Url)
                && !string.IsNullOrEmpty(mp3Url))
            {
                // Audio plays only from the cache; an uncached URL is silently skipped rather than
                // downloaded here.
                var bytes = _audioCache.GetCachedBytes(mp3Url);
                if (bytes != null)
                {
                    // Playback failure is only logged, so the wrong-answer flow and hint logic
                    // continue without audio.
                    try { await _audioPlayer.PlayAsync(bytes); }
                    catch (Exception ex)
                    {
                        Selmelin.WPF.Common.Services.System.AppLog.Warn(
                            $"[WritingStep3] mp3 재생 실패 — code={commentCode}", ex);
                    }
                }
            }
        }

        /// <summary>3회 오답 시 자동완성 힌트 모드 진입</summary>
        private async System.Threading.Tasks.Task EnterAutoFillAsync()
        {
            var group = CurrentGroup;
            var line  = group?.Lines.FirstOrDefault(l => l.IsAlive && !l.IsCompleted) ?? group?.Line1;
            if (line == null) return;

            string hint;

            if (_currentModule != null)
            {
                // ③ 모듈 진행 중 — 다음 단어 + trailing punct 표시
                int nextNo = _currentModule.CurrentModuleNo + 1;
                var firstPath = _currentModule.AlivePaths.FirstOrDefault(p => !p.IsInline) 
                             ?? _currentModule.AlivePaths.FirstOrDefault();

                string nextWord;
                // nextNo past the path's end falls back to the whole module word, e.g. path
                // ["a","b"] at module 2 hints the Word itself.
                if (firstPath != null && nextNo <= firstPath.Words.Count)
                {
                    nextWord = firstPath.Words[nextNo - 1];
                }
                else
                {
                    nextWord = _currentModule.Word;
                }

                // 모듈 끝 단어라면 trailing punct 붙임
                string trailing = "";
                // The mark is added when the hinted word is the path's last, e.g. path length 2
                // and nextNo 2 gives "word" plus ".".
                if (firstPath != null && nextNo >= firstPath.Words.Count)
                {
                    var tok = line.CurrentToken;
                    trailing = tok?.Type == EngTokenType.Module ? tok.TrailingPunctuation : "";
                }
                hint = nextWord + trailing;
            }
            else
            {
                // ② 고정 단어 입력 중 — 현재 라인 단어를 hint로 표시
                var currentToken = line.CurrentToken;
                if (currentToken == null)
                {
                    // A null current token means Line1 has no words left, so the sentence is
                    // treated as finished instead of hinting.
                    await CompleteCurrentSentenceAsync();
                    return;
                }
                // 모듈이면 trailing punct도 포함
                hint = currentToken.Type == EngTokenType.Module
                    ? currentToken.Text + currentToken.TrailingPunctuation
                    : currentToken.Text;
            }

            AutoFillHint = hint;
            UserInput    = "";
            IsWrongFlash = false;
        }

        /// <summary>
        /// ④ 자동완성 힌트 표시 중 처리
        /// UserInput 이 힌트와 같으면 힌트 단어로 강제 진행, 다르면 배경 깜빡임 후 입력창 클리어.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessAutoFillInputAsync()
        {
            var entered = (UserInput ?? "").Trim();
            if (entered.Length == 0) return;

            // 사용자가 힌트 단어와 다르게 입력하면 깜빡임 후 클리어 (완료를 기다리지 않음)
            if (!string.Equals(entered, AutoFillHint, StringComparison.Ordinal))
            {
                IsWrongFlash = true;
                _ = System.Threading.Tasks.Task.Delay(500).ContinueWith(_ =>
                {
                    UserInput    = "";
                    IsWrongFlash = false;
                });
                return;
            }

            // 힌트를 만든 살아있는 첫 라인만 유지, 나머지는 모두 죽임
            var group = CurrentGroup;
            var hintLine = group.Lines.FirstOrDefault(l => l.IsAlive && !l.IsCompleted) ?? group.Line1;
            foreach (var line in group.Lines)
            {
                // Forcing follows the hinted line only, so after a hint the sentence is completed
                // along the first alive phrasing whatever others were alive.
                line.IsAlive = line == hintLine;
            }
            string hintToForce = AutoFillHint;
            AutoFillHint = "";
            CommentText  = "";

            if (_currentModule != null)
            {
                // 힌트에서 끝 문장부호를 뗀 단어로 비교·누적
                var (hintCore, _) = StripTrailingPunctuation(hintToForce);
                // The hint equals the Word itself when it came from the fallback above, so the
                // module is finished in one step.
                if (string.Equals(hintCore, _currentModule.Word, StringComparison.Ordinal))
                {
                    // ③-a 힌트가 모듈 단어(Word) 자체이면 모듈 강제 완료
                    _currentModule.AlivePaths = _currentModule.AlivePaths
                        .Where(p => p.IsInline)
                        .ToList();
                    // If no inline path exists, a one-word path holding the Word is synthesised so
                    // the module count below has something to reach.
                    if (_currentModule.AlivePaths.Count == 0)
                    {
                        _currentModule.AlivePaths = new List<ModulePath>
                        {
                            new ModulePath { WordRepl = "", Words = new List<string> { _currentModule.Word } }
                        };
                    }
                    AppendToAccumulated(hintCore);
                    UserInput = "";
                    _wrongCount = 0;
                    // Setting the count to the path length makes TryFinishModuleOrAdvanceAsync see
                    // every path as complete.
                    _currentModule.CurrentModuleNo = _currentModule.AlivePaths[0].Words.Count;
                    await TryFinishModuleOrAdvanceAsync();
                }
                else
                {
                    // ③-b 힌트가 다음 모듈 단어이면 해당 경로로 좁혀 한 단계 진행
                    int nextNo = _currentModule.CurrentModuleNo + 1;
                    var nextPaths = _currentModule.AlivePaths
                        .Where(p => !p.IsInline
                                 && nextNo <= p.Words.Count
                                 && string.Equals(p.Words[nextNo - 1], hintCore, StringComparison.Ordinal))
                        .ToList();
                    if (nextPaths.Count > 0)
                    {
                        _currentModule.AlivePaths = nextPaths;
                    }
                    // 매칭 경로가 없으면 AlivePaths 유지
                    _currentModule.CurrentModuleNo = nextNo;
                    AppendToAccumulated(hintCore);
                    UserInput = "";
                    _wrongCount = 0;
                    await TryFinishModuleOrAdvanceAsync();
                }
            }
            else
            {
                // ② 고정 단어 강제 진행
                await AdvanceFixedAsync(hintToForce);
            }
        }

        // ── 내부 헬퍼 ────────────────────────────────────────────

        /// <summary>accumulated 에 단어 추가</summary>
        private void AppendToAccumulated(string word)
        {
            // Words are joined with single spaces; punctuation from modules is appended directly
            // with no space.
            AccumulatedText = AccumulatedText.Length == 0
                ? word
                : AccumulatedText + " " + word;
        }

        /// <summary>모듈 단어(Word)에서 모듈 번호 1개에 해당하는 단어 경로 추출</summary>
        private List<ModulePath> BuildModulePaths(string word)
        {
            // 모듈-1 단어 자체를 첫 번째 path로 추가
            var paths = new List<ModulePath>
            {
                new ModulePath { WordRepl = "", Words = new List<string> { word } }
            };

            if (_bundle.ModulePathsByWord.TryGetValue(word, out var rows))
            {
                // WordRepl별로 그룹핑하여 경로 생성
                var grouped = rows.GroupBy(r => r.WordRepl)
                                  .Select(g => new ModulePath
                                  {
                                      WordRepl = g.Key,
                                      Words    = g.OrderBy(r => r.ModuleNo).Select(r => r.Words).ToList()
                                  });
                paths.AddRange(grouped);
            }

            return paths;
        }

        /// <summary>현재 문장 완료 → 다음 문장(QueNo) 체크포인트 저장</summary>
        private async System.Threading.Tasks.Task CompleteCurrentSentenceAsync()
        {
            if (CurrentGroup == null) return;

            // 마지막 그룹이면 STEP4 전환
            bool isLast = _currentSentenceIndex >= _sentenceGroups.Count - 1;
            try
            {
                if (!isLast)
                {
                    // 다음 QueNo 저장 (FlowStep=3, LastQueNo=다음을_풀_QueNo)
                    int nextQueNo = _sentenceGroups[_currentSentenceIndex + 1].QueNo;
                    await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId,
                        flowStep: 3, lastQueNo: nextQueNo);
                }
                else
                {
                    // STEP4 단계로 전환
                    await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId,
                        flowStep: 4, lastQueNo: 0);
                }
            }
            catch (Exception ex)
            {
                // A failed save is logged and the student still moves on; progress is only retried
                // on the next sentence.
                Selmelin.WPF.Common.Services.System.AppLog.Warn("[ERROR] WritingStep3 진도 저장 실패", ex);
            }

            if (isLast)
            {
                // The index is not advanced on the last sentence, so Progress keeps showing the
                // final count when the step changes.
                OnNextRequested?.Invoke();
                return;
            }

            _currentSentenceIndex++;
            StartCurrentSentence();
        }
    }
}
