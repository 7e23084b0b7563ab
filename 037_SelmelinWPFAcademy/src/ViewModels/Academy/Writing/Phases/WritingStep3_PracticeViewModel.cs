using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Helpers.Parsers;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases;

/// <summary>
/// Writing 5-Step의 Step 3 - Sentence Practice 뷰모델.
/// 
/// 1. 한 QueNo 단위로 여러 라인(정답 후보)을 **동시에** 평가. 입력이 맞는 라인들만 IsAlive 유지.
/// 2. 라인 안에서 단어 순서는 지키되, 라인들은 서로 독립적으로 진행.
/// 3. 매치 종류는 **EngTokenType 기반**:
///    - FIXED 타입 정답 단어 → 글자가 정확히 같으면 OK (대소문자 구분)
///    - MODULE 타입 정답 단어 → 모듈 경로(ModulePath)의 단어들을 차례로 검사
/// 4. FIXED 매칭이 있으면 FIXED 라인이 우선, MODULE 라인은 탈락.
/// 5. 틀리면 오답 테이블의 commentCode를 찾아 음성+자막 출력.
///    같은 네모에서 3번 틀리면 다음 단어가 hint로 표시되는 자동완성 모드로 전환,
///    학생이 hint를 그대로 쳐야 다음으로 진행.
/// 6. UpdateWritingProgressAsync로 que_no 진행도 서버에 저장.
/// </summary>
public class WritingStep3_PracticeViewModel : BaseViewModel
{
    // ================================================================
    // 의존성
    // ================================================================
    private readonly DataDatabaseService _dataDb;
    private readonly IAudioPlayer _audioPlayer;
    private readonly IAudioCache _audioCache;

    // ================================================================
    // 상태
    // ================================================================
    private readonly WritingUnit _unit;
    private readonly int _studentId;
    private readonly WritingLearningViewModel.WritingStep3DataBundle _bundle;
    private readonly List<SentenceGroup> _sentenceGroups;
    private int _currentSentenceIndex = 0;

    // 완료(다음) 시 WritingLearningViewModel에게 알릴 콜백
    public System.Action OnNextRequested { get; set; }

    // 누적 영문 (오른쪽 네모에 표시)
    private string _accumulatedText = "";
    // 학생 입력
    private string _userInput = "";
    // 네모 아래 한글 해석 (오답 코멘트)
    private string _commentText = "";
    // 자동완성 모드에서 표시되는 단어 (placeholder)
    private string _autoFillHint = "";
    // 현재 문장에서 학생이 모듈을 트리거한 상태
    private ModuleState _currentModule;
    private bool _isWrongFlash;
    private int _wrongCount; // 이번 네모에서 누적 오답 횟수 (3번 도달 시 자동완성)

    // ================================================================
    // 생성자
    // ================================================================
    public WritingStep3_PracticeViewModel(
        WritingUnit unit,
        int studentId,
        DataDatabaseService dataDb,
        IAudioPlayer audioPlayer,
        IAudioCache audioCache,
        WritingLearningViewModel.WritingStep3DataBundle bundle)
    {
        _unit = unit ?? throw new System.ArgumentNullException(nameof(unit));
        _studentId = studentId;
        _dataDb = dataDb ?? throw new System.ArgumentNullException(nameof(dataDb));
        _audioPlayer = audioPlayer ?? throw new System.ArgumentNullException(nameof(audioPlayer));
        _audioCache = audioCache ?? throw new System.ArgumentNullException(nameof(audioCache));
        _bundle = bundle ?? throw new System.ArgumentNullException(nameof(bundle));

        // SentenceLines를 QueNo별로 그룹화 → 각 그룹이 정답 후보 라인들
        _sentenceGroups = bundle.SentenceLines
            .GroupBy(l => l.QueNo)
            .OrderBy(g => g.Key)
            .Select(g => new SentenceGroup
            {
                QueNo = g.Key,
                KorText = g.OrderBy(l => l.LineNo).FirstOrDefault(l => l.LineNo == 1)?.KorText ?? "",
                Lines = g.OrderBy(l => l.LineNo).Select(l => new LineCandidate
                {
                    SentenceId = l.SentenceId,
                    LineNo = l.LineNo,
                    Tokens = EngTextParser.Parse(l.EngText),
                    TokenIndex = 0
                }).ToList()
            })
            .ToList();
    }

    // ================================================================
    // 화면 바인딩 프로퍼티
    // ================================================================
    public string UnitTitle => _unit.UnitTitle;
    public string UnitImageUrl => _bundle.UnitImageUrl;

    private SentenceGroup CurrentGroup
    {
        get
        {
            if (_currentSentenceIndex < 0 || _currentSentenceIndex >= _sentenceGroups.Count)
                return null;
            return _sentenceGroups[_currentSentenceIndex];
        }
    }

    /// <summary>현재 문장의 한글 (Line1의 KorText)</summary>
    public string CurrentKorText => CurrentGroup?.KorText ?? "";

    /// <summary>
    /// This is 1-based for display. For example, index 2 of 5 groups shows "3 / 5" with a ratio of
    /// 0.6.
    /// </summary>
    public string Progress => $"{_currentSentenceIndex + 1} / {_sentenceGroups.Count}";
    public double ProgressRatio => _sentenceGroups.Count > 0 ? (double)(_currentSentenceIndex + 1) / _sentenceGroups.Count : 0;

    /// <summary>누적된 영문 (학생 입력으로 채워지는 부분)</summary>
    public string AccumulatedText
    {
        get => _accumulatedText;
        private set => SetProperty(ref _accumulatedText, value);
    }

    /// <summary>학생 입력창의 텍스트</summary>
    public string UserInput
    {
        get => _userInput;
        set
        {
            SetProperty(ref _userInput, value);
            OnPropertyChanged(nameof(IsPlaceholderVisible));
        }
    }

    /// <summary>한글 코멘트 (오답 안내)</summary>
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

    /// <summary>자동완성 모드에서 입력창에 표시되는 단어</summary>
    public string AutoFillHint
    {
        get => _autoFillHint;
        private set
        {
            SetProperty(ref _autoFillHint, value);
            OnPropertyChanged(nameof(IsPlaceholderVisible));
        }
    }

    public bool IsPlaceholderVisible => !string.IsNullOrEmpty(AutoFillHint) && string.IsNullOrEmpty(UserInput);

    /// <summary>
    /// startQueNo에 해당하는 문장(없으면 첫 문장)으로 화면을 시작.
    /// </summary>
    public Task InitializeAsync(int startQueNo = 0)
    {
        if (_sentenceGroups.Count == 0)
            return Task.CompletedTask;

        // startQueNo에 해당하는 그룹 인덱스 찾기
        int targetIndex = 0;
        if (startQueNo > 0)
        {
            int foundIdx = _sentenceGroups.FindIndex(g => g.QueNo == startQueNo);
            // An unknown startQueNo quietly starts at the first sentence.
            if (foundIdx >= 0) targetIndex = foundIdx;
        }
        _currentSentenceIndex = targetIndex;
        StartCurrentSentence();
        return Task.CompletedTask;
    }

    private void StartCurrentSentence()
    {
        var group = CurrentGroup;
        if (group == null) return;

        // 라인 상태 초기화
        foreach (var line in group.Lines)
        {
            line.TokenIndex = 0;
            line.IsAlive = true;
        }

        AccumulatedText = "";
        UserInput = "";
        CommentText = "";
        AutoFillHint = "";
        IsWrongFlash = false;
        _wrongCount = 0;
        _currentModule = null;

        RaiseStateChanged();
    }

    private void RaiseStateChanged()
    {
        OnPropertyChanged(nameof(CurrentKorText));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(ProgressRatio));
    }

    // ================================================================
    // 검사 로직
    // ================================================================

    /// <summary>엔터 입력 처리 (학생이 단어 1개를 쳤을 때)</summary>
    public async Task SubmitAsync()
    {
        // 자동완성 모드: hint를 그대로 받아치는 모드
        if (!string.IsNullOrEmpty(AutoFillHint))
        {
            await ProcessAutoFillInputAsync();
            return;
        }

        var input = (UserInput ?? "").Trim();
        if (input.Length == 0) return;

        // The flash and comment from the previous miss are cleared before the new word is judged.
        IsWrongFlash = false;
        CommentText = "";

        if (_currentModule != null)
        {
            await ProcessModuleWordAsync(input);
        }
        else
        {
            await ProcessLineWordAsync(input);
        }
    }

    /// <summary>모듈 모드가 아닌 평상시 단어 검사</summary>
    private async Task ProcessLineWordAsync(string input)
    {
        var group = CurrentGroup;
        if (group == null) return;

        // 현재 토큰이 FIXED 타입인 라인 = 글자가 같으면 OK
        var fixedLine1 = group.Lines
            .Where(l => l.IsAlive && !l.IsCompleted)
            .Where(l => l.CurrentToken.Type == EngTokenType.Fixed &&
                        string.Equals(l.CurrentToken.Text, input, System.StringComparison.Ordinal))
            .ToList();  // 대소문자까지 일치해야 함.

        // 현재 토큰이 MODULE 타입인 라인 = 모듈 경로의 첫 단어로 검사
        var moduleLines = new List<LineCandidate>();
        var modulePaths = new List<(LineCandidate line, ModulePath path, string word)>();
        var moduleLine1 = group.Lines
            .Where(l => l.IsAlive && !l.IsCompleted)
            .Where(l => l.CurrentToken.Type == EngTokenType.Module)
            .ToList();

        // trailing punctuation을 제외하고 비교
        var (coreInputForModule, inputPunct) = StripTrailingPunctuation(input);
        foreach (var line in moduleLine1)
        {
            var word = line.CurrentToken.Text;
            var paths = BuildModulePaths(word);
            var matched = paths.Where(p => string.Equals(p.WordAt(1), coreInputForModule, System.StringComparison.Ordinal)).ToList();
            if (matched.Count > 0)
            {
                moduleLines.Add(line);
                foreach (var m in matched)
                {
                    modulePaths.Add((line, m, word));
                }
            }
        }

        // 매칭 결과가 없으면 오답
        if (fixedLine1.Count == 0 && moduleLines.Count == 0)
        {
            await HandleWrongAsync(input, false);
            return;
        }

        // 입력이 맞은 라인들만 IsAlive 유지
        var aliveSet = fixedLine1.Concat(moduleLines).Distinct().ToList();

        if (fixedLine1.Count > 0)
        {
            foreach (var line in group.Lines)
                line.IsAlive = aliveSet.Contains(line);
            // FIXED 매칭이 있으면 FIXED 라인 우선, MODULE 라인은 탈락
            foreach (var line in moduleLines)
            {
                line.IsAlive = false;
            }
            await AdvanceFixedAsync(input);
        }
        else
        {
            // MODULE 타입 매칭: 첫 번째 매칭 라인이 주도
            var mod = modulePaths[0];
            var matchedWord = mod.word;
            var matchedPaths = BuildModulePaths(matchedWord)
                .Where(p => string.Equals(p.WordAt(1), coreInputForModule, System.StringComparison.Ordinal)).ToList();

            // 한 단어로 끝나는 경로가 있으면 입력의 구두점이 라인 토큰의 구두점과 일치해야 함
            bool hasPunct = matchedPaths.Any(p => p.Words.Count == 1);
            if (hasPunct)
            {
                var strippedInput = StripTrailingPunctuation(input);
                var line1Token = mod.line.CurrentToken;
                string expectedPunct = line1Token?.TrailingPunctuation ?? "";
                if (expectedPunct != strippedInput.Item2)
                {
                    await HandleWrongAsync(input, false);
                    return;
                }
            }

            foreach (var line in group.Lines)
                line.IsAlive = aliveSet.Contains(line);

            _currentModule = new ModuleState
            {
                Word = matchedWord,
                LinePosition = mod.line.CurrentToken.Position,
                AlivePaths = matchedPaths,
                CurrentModuleNo = 1
            };

            AppendToAccumulated(coreInputForModule);
            UserInput = "";

            // 모듈이 이미 끝났으면 바로 진행
            await TryFinishModuleOrAdvanceAsync();
        }
    }

    /// <summary>FIXED 단어를 정답으로 받아 줄별 진행</summary>
    private async Task AdvanceFixedAsync(string input)
    {
        var group = CurrentGroup;
        if (group == null) return;

        AppendToAccumulated(input);
        UserInput = "";

        // IsAlive 라인 토큰만 진행 (TokenIndex++)
        foreach (var line in group.Lines.Where(l => l.IsAlive))
        {
            line.TokenIndex++;
        }

        _wrongCount = 0;

        // 문장 완료 체크
        if (group.Lines.All(l => !l.IsAlive || l.IsCompleted))
        {
            await CompleteCurrentSentenceAsync();
            return;
        }
    }

    /// <summary>모듈 모드에서 다음 단어 검사</summary>
    private async Task ProcessModuleWordAsync(string input)
    {
        var module = _currentModule;
        int nextNo = module.CurrentModuleNo + 1;

        var (coreInput, newPunct) = StripTrailingPunctuation(input);
        var matched = module.AlivePaths.Where(p => string.Equals(p.WordAt(nextNo), coreInput, System.StringComparison.Ordinal)).ToList();
        if (matched.Count == 0)
        {
            await HandleWrongAsync(input, true);
            return;
        }

        // 이번 단어로 끝나는 경로가 있으면 구두점도 라인 토큰과 일치해야 함
        if (matched.Any(p => p.Words.Count == nextNo))
        {
            var aliveToken = CurrentGroup.Lines.FirstOrDefault(l => l.IsAlive)?.CurrentToken;
            string currentPunct = aliveToken?.TrailingPunctuation ?? "";

            if (currentPunct != newPunct)
            {
                await HandleWrongAsync(input, true);
                return;
            }
        }

        // 매칭된 경로만 유지, currentModuleNo 증가
        module.AlivePaths = matched;
        module.CurrentModuleNo = nextNo;
        AppendToAccumulated(coreInput);
        UserInput = "";
        _wrongCount = 0;

        await TryFinishModuleOrAdvanceAsync();
    }

    private static (string core, string punct) StripTrailingPunctuation(string input)
    {
        if (string.IsNullOrEmpty(input))
            return (input, "");
        char last = input[input.Length - 1];
        // Only one trailing mark is removed. For "wait?!" this gives ("wait?", "!").
        if (last == '.' || last == '?' || last == '!')
            return (input.Substring(0, input.Length - 1), last.ToString());
        return (input, "");
    }

    /// <summary>모듈의 모든 경로를 다 맞췄는지 체크. 끝났으면 라인 토큰 진행</summary>
    private async Task TryFinishModuleOrAdvanceAsync()
    {
        var module = _currentModule;
        // 모든 AlivePaths를 끝까지 친 경우
        if (module.AlivePaths.All(p => p.Words.Count <= module.CurrentModuleNo))
        {
            // 살아있는 라인의 토큰을 진행하고, MODULE 토큰의 구두점을 누적 영문에 붙임
            var group = CurrentGroup;
            string modReset = "";
            foreach (var line in group.Lines.Where(l => l.IsAlive))
            {
                var tok = line.CurrentToken;
                if (tok != null && tok.Type == EngTokenType.Module && string.IsNullOrEmpty(modReset))
                    modReset = tok.TrailingPunctuation ?? "";
                // Every alive line advances here, even one whose current token was FIXED, so a
                // FIXED line that survived alongside the module moves in step with it.
                line.TokenIndex++;
            }
            if (!string.IsNullOrEmpty(modReset))
                AccumulatedText += modReset;
            _currentModule = null;
            _wrongCount = 0;

            // 문장 완료 체크
            if (group.Lines.All(l => !l.IsAlive || l.IsCompleted))
                await CompleteCurrentSentenceAsync();
        }
    }

    /// <summary>오답 처리: flash + 코멘트 + 3회 시 자동완성 모드</summary>
    private async Task HandleWrongAsync(string input, bool isModule)
    {
        _wrongCount++;
        IsWrongFlash = true;

        string wrongInput = input;
        // This is fire-and-forget. After 500 ms the input box is cleared and the flash is reset on
        // a thread-pool continuation, which may run after the student has already typed again.
        Task.Delay(500).ContinueWith(_ =>
        {
            UserInput = "";
            IsWrongFlash = false;
        });

        // 코멘트 검색: 모듈 모드면 모듈 오답, 아니면 Line1 오답
        if (isModule)
            await FireWrongCommentModuleAsync(wrongInput);
        else
            await FireWrongCommentLineAsync(wrongInput);

        // The wrong count resets on every accepted word, so three misses must happen on the same
        // slot to trigger auto-fill.
        if (_wrongCount >= 3)
        {
            await EnterAutoFillAsync();
        }
    }

    /// <summary>라인 모드 오답 코멘트</summary>
    private async Task FireWrongCommentLineAsync(string input)
    {
        var line1 = CurrentGroup?.Line1;
        if (line1 == null) return;
        // A completed Line1 has no current token, so the position falls back to the token count,
        // which is one past the last word.
        int position = line1.CurrentToken?.Position ?? line1.Tokens.Count;
        string code = LookupLineCommentCode(line1.SentenceId, position, input);
        await FireCommentAsync(code);
    }

    /// <summary>모듈 모드 오답 코멘트</summary>
    private async Task FireWrongCommentModuleAsync(string input)
    {
        if (_currentModule == null) { await FireWrongCommentLineAsync(input); return; }

        var module = _currentModule;
        int nextNo = module.CurrentModuleNo + 1;
        // The comment is taken from the first replacement path. If only the inline path remains,
        // the line-mode comment table is used instead.
        var curPath = module.AlivePaths.FirstOrDefault(p => !p.IsInline) ?? module.AlivePaths.FirstOrDefault();
        if (curPath == null) return;

        if (curPath.IsInline)
        {
            await FireWrongCommentLineAsync(input);
            return;
        }

        var code = LookupModuleCommentCode(module.Word, curPath.WordRepl, nextNo, input);
        await FireCommentAsync(code);
    }

    private string LookupLineCommentCode(int sentenceId, int position, string input)
    {
        if (!_bundle.LineWrongWordsBySentence.TryGetValue(sentenceId, out var rows))
            return null;
        // An exact wrong-word row wins; "#" at the same position is the catch-all for any other
        // input there.
        var match = rows.FirstOrDefault(r => r.Position == position && r.CaseText == input);
        return match?.CommentCode
               ?? rows.FirstOrDefault(r => r.Position == position && r.CaseText == "#")?.CommentCode;
    }

    private string LookupModuleCommentCode(string word, string wordRepl, int moduleNo, string input)
    {
        if (!_bundle.ModuleWrongWordsByWord.TryGetValue(word, out var rows))
            return null;
        var match = rows.FirstOrDefault(r => r.WordRepl == wordRepl && r.ModuleNo == moduleNo && r.CaseText == input);
        return match?.CommentCode
               ?? rows.FirstOrDefault(r => r.WordRepl == wordRepl && r.ModuleNo == moduleNo && r.CaseText == "#")?.CommentCode;
    }

    /// <summary>commentCode에 해당하는 한글 + 음성을 출력</summary>
    private async Task FireCommentAsync(string commentCode)
    {
        if (string.IsNullOrEmpty(commentCode))
        {
            CommentText = "다시 입력해 주세요.";
            return;
        }

        if (!_bundle.CommentMastersByCode.TryGetValue(commentCode, out var master))
        {
            CommentText = "다시 입력해 주세요.";
            return;
        }

        CommentText = master.CommentText;

        if (_bundle.CommentMp3UrlsByCode.TryGetValue(commentCode, out var mp3Url) &&
            !string.IsNullOrEmpty(mp3Url))
        {
            var bytes = _audioCache.GetCachedBytes(mp3Url);
            if (bytes != null)
            {
                // Playback failures are swallowed so the text comment is still shown. Audio plays
                // only if the bytes are already in the cache; nothing is downloaded here.
                try { await _audioPlayer.PlayAsync(bytes); } catch { }
            }
        }
    }

    /// <summary>자동완성 모드 진입: 3번 틀리면 다음 단어를 보여주고 학생이 그대로 받아쳐야 함</summary>
    private async Task EnterAutoFillAsync()
    {
        var line1 = CurrentGroup?.Lines.FirstOrDefault(l => l.IsAlive && !l.IsCompleted) ?? CurrentGroup?.Line1;
        if (line1 == null) return;

        string hintText;
        if (_currentModule != null)
        {
            // 모듈 진행 중: 다음 모듈 단어 (경로의 마지막 단어면 살아있는 라인 MODULE 토큰의 구두점 포함)
            int nextNo = _currentModule.CurrentModuleNo + 1;
            var path = _currentModule.AlivePaths.FirstOrDefault(p => !p.IsInline) ?? _currentModule.AlivePaths.FirstOrDefault();
            // When nextNo runs past the path, the hint falls back to the bare module word, which
            // the auto-fill handler then treats as completing the inline path.
            string word = path != null && nextNo <= path.Words.Count
                ? path.Words[nextNo - 1]
                : _currentModule.Word;
            string punct = "";
            // The punctuation belongs only on the last word of a path. For a 3-word path, nextNo 3
            // gets the MODULE token's punctuation and nextNo 1 or 2 does not.
            if (path != null && nextNo >= path.Words.Count)
            {
                var token = line1.CurrentToken;
                punct = token != null && token.Type == EngTokenType.Module ? token.TrailingPunctuation : "";
            }
            hintText = word + punct;
        }
        else
        {
            var line1Token = line1.CurrentToken;
            if (line1Token == null)
            {
                // No next Line1 token means Line1 is already complete, so auto-fill has nothing to
                // show and the sentence is closed.
                await CompleteCurrentSentenceAsync();
                return;
            }
            hintText = line1Token.Type == EngTokenType.Module
                ? line1Token.Text + line1Token.TrailingPunctuation
                : line1Token.Text;
        }

        AutoFillHint = hintText;
        UserInput = "";
        IsWrongFlash = false;
    }

    /// <summary>자동완성 모드에서 표시된 단어를 받아침</summary>
    private async Task ProcessAutoFillInputAsync()
    {
        var input = (UserInput ?? "").Trim();
        if (input.Length == 0) return;

        string expected = AutoFillHint;
        if (!string.Equals(input, expected, System.StringComparison.Ordinal))
        {
            // 틀림 → 별 변화 없이 리셋, 계속 대기
            IsWrongFlash = true;
            Task.Delay(500).ContinueWith(_ =>
            {
                UserInput = "";
                IsWrongFlash = false;
            });
            return;
        }

        // 자동완성 성공 → 진행
        // 모듈이 있으면 모듈 진행으로, 없으면 hint를 낸 라인 진행으로 처리
        var hintLine = CurrentGroup.Lines.FirstOrDefault(l => l.IsAlive && !l.IsCompleted) ?? CurrentGroup.Line1;
        foreach (var line in CurrentGroup.Lines)
            line.IsAlive = line == hintLine;  // hint를 낸 라인만 남김

        string paste = AutoFillHint;
        AutoFillHint = "";
        CommentText = "";

        if (_currentModule != null)
        {
            var (hintCore, hintPunct) = StripTrailingPunctuation(paste);
            // hint가 모듈 단어 자체와 일치하는 경우 = 인라인 경로로 완료
            if (string.Equals(hintCore, _currentModule.Word, System.StringComparison.Ordinal))
            {
                _currentModule.AlivePaths = _currentModule.AlivePaths.Where(p => p.IsInline).ToList();
                if (_currentModule.AlivePaths.Count == 0)
                    _currentModule.AlivePaths = new List<ModulePath> { new ModulePath { WordRepl = "", Words = new List<string> { _currentModule.Word } } };
                AppendToAccumulated(hintCore);
                UserInput = "";
                _wrongCount = 0;
                _currentModule.CurrentModuleNo = _currentModule.AlivePaths[0].Words.Count;
                await TryFinishModuleOrAdvanceAsync();
            }
            else
            {
                int nextNo = _currentModule.CurrentModuleNo + 1;
                var matched = _currentModule.AlivePaths.Where(p => !p.IsInline && nextNo <= p.Words.Count && string.Equals(p.Words[nextNo - 1], hintCore, System.StringComparison.Ordinal)).ToList();
                // If nothing matches, the old paths are kept and the count still advances, so
                // progress never stalls while in auto-fill mode.
                if (matched.Count > 0) _currentModule.AlivePaths = matched;
                _currentModule.CurrentModuleNo = nextNo;
                AppendToAccumulated(hintCore);
                UserInput = "";
                _wrongCount = 0;
                await TryFinishModuleOrAdvanceAsync();
            }
        }
        else
        {
            await AdvanceFixedAsync(paste);
        }
    }

    private void AppendToAccumulated(string word)
    {
        // Words are joined with single spaces; module punctuation is appended afterwards without a
        // space.
        AccumulatedText = AccumulatedText.Length == 0 ? word : $"{AccumulatedText} {word}";
    }

    /// <summary>
    /// MODULE 타입 단어의 전체 경로 후보(ModulePath)를 빌드.
    /// 첫 번째 경로는 인라인(원본 단어, WordRepl="") 경로.
    /// </summary>
    private List<ModulePath> BuildModulePaths(string word)
    {
        var paths = new List<ModulePath>
        {
            new ModulePath { WordRepl = "", Words = new List<string> { word } }  // 인라인 경로
        };

        if (_bundle.ModulePathsByWord.TryGetValue(word, out var modRows))
        {
            var grouped = modRows.GroupBy(r => r.WordRepl).Select(g =>
                new ModulePath
                {
                    WordRepl = g.Key,
                    Words = g.OrderBy(r => r.ModuleNo).Select(r => r.Words).ToList()
                });
            paths.AddRange(grouped);
        }

        return paths;
    }

    /// <summary>문장 완료 처리(서버 저장 + 다음 문장 또는 OnNextRequested 호출)</summary>
    private async Task CompleteCurrentSentenceAsync()
    {
        var currentId = CurrentGroup?.QueNo;
        if (currentId == null) return;

        bool isLast = _currentSentenceIndex >= _sentenceGroups.Count - 1;

        try
        {
            if (!isLast)
            {
                // On a resume the saved value is the next sentence's QueNo, which InitializeAsync
                // looks up; an unknown QueNo falls back to index 0.
                int nextNo = _sentenceGroups[_currentSentenceIndex + 1].QueNo;
                // 다음 문장의 queNo 를 저장 → 이어하기 시 다음 문장부터 시작
                await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 3 /* Step3 */, nextNo);
            }
            else
            {
                // 마지막 문장: Step4 시작으로 진행도 저장 + Step3 통과 기록
                await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 4 /* Step4 */, 0);
                await _dataDb.UpsertWritingStepPassedAsync(_studentId, _unit.CourseId, _unit.UnitId, 3);
            }
        }
        catch
        {
            // 진행도 저장 실패는 화면 진행을 막지 않음
        }

        if (isLast)
        {
            OnNextRequested?.Invoke();
            return;
        }

        // 다음 문장으로 이동
        _currentSentenceIndex++;
        StartCurrentSentence();
    }
}
