using Selmelin.Learning.Kit.Network;
using Selmelin.WPF.Common.Models.Content.Common;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelin.Learning.Kit.Scoring;

// =========================================================================
// ScoringService — 한국어 청크 / 영작 / 문법 채점
//
//   1. JudgeSentenceAsync      — 한국어(직독직해) 청크 채점
//   2. ScoreWritingAnswerAsync — 영작(텍스트 입력) 채점
//   3. ScoreGrammarAnswerAsync — 문법(텍스트 입력) 채점
// =========================================================================

public class ScoringService : ISyntaxKorGrader, IWritingAnswerGrader, IGrammarAnswerGrader
{
    private readonly ContentDatabaseService _contentDb;
    private readonly LearnedDatabaseService _learnedDb;
    private readonly IGptClient _gptClient;
    private readonly LogService _log;

    // ── 캐시 ──
    private List<MorphEntry>? _morphCache;
    private Dictionary<string, HashSet<string>>? _synCache;             // 한국어 유의어 (동사 변형)
    private Dictionary<string, HashSet<string>>? _engSynCache;          // 영어 유의어 (영작 동의어 판정)
    private readonly SemaphoreSlim _morphLoadLock = new(1, 1);
    private readonly SemaphoreSlim _synLoadLock = new(1, 1);
    private readonly SemaphoreSlim _engSynLoadLock = new(1, 1);

    public ScoringService(
        ContentDatabaseService contentDb,
        LearnedDatabaseService learnedDb,
        IGptClient gptClient,
        LogService log)
    {
        _contentDb = contentDb;
        _learnedDb = learnedDb;
        _gptClient = gptClient;
        _log = log;
    }

    // =================================================================
    // Judge — 한국어 파트 채점 (배치 청크 판정)
    //
    // 학생의 한국어 입력 텍스트 자체를 채점한다.
    //
    // 처리 순서 (청크별 독립):
    //   ① LearnedAnswer 정규화 비교   → CACHE
    //   ② 관리자 입력 정규화 비교      → ADMIN (100%)
    //   ③ 형태소 매칭 (PRT + 유의어 + 그룹ID) → MORPH (100% or 50%)
    //   ④ 이상 전부 실패 → PENDING → 미판정 청크를 모아 GPT 1회 호출
    //
    // GPT 결과는 score 100/50/0 으로만 들어온다.
    // GPT 실패(타임아웃/예외)는 GPT_TIMEOUT / GPT_ERROR 로 기록되며 0점 처리된다.
    // =================================================================

    public async Task<List<SyntaxKorChunkResult>> JudgeSentenceAsync(
        int courseId,
        int unitId,
        int sentenceId,
        string listType,
        int expectedChunkCount,
        string[] englishChunks,                          // 같은 문장의 영어 청크 (GPT 채점 기준)
        IReadOnlyList<SyntaxKorAnswer> contentAnswers,   // 관리자 입력
        string[] studentParts,                           // 학생 입력
        int? studentId = null,
        int? academyId = null)
    {
        // 캐시 로드
        await EnsureMorphLoadedAsync();
        await EnsureSynLoadedAsync();

        // DB 측 관리자 답안 (ChunkIdx 별로 그룹화)
        var contentByChunk = contentAnswers.GroupBy(a => a.ChunkIdx)
            .ToDictionary(g => g.Key, g => g.Select(a => a.KorInput).ToList());

        // DB 측 기존 LearnedAnswer (ChunkIdx 별로 그룹화)
        var learnedEntries = await _learnedDb.GetCachedAnswersAsync(
            courseId, unitId, sentenceId, listType);
        var learnedByChunk = learnedEntries.GroupBy(e => e.ChunkIdx)
            .ToDictionary(g => g.Key, g => g.ToList());

        var results = new List<SyntaxKorChunkResult>(expectedChunkCount);
        var pendingGpt = new List<(int chunkIdx, string raw)>();  // GPT 대상 누적

        // ── 1차 (로컬) 판정 ──
        for (int c = 0; c < expectedChunkCount; c++)
        {
            // Chunk indexes are 1-based to match ChunkIdx in the content and learned tables;
            // BuildResult converts back to 0-based.
            int ci = c + 1;
            // A missing part (fewer student parts than expected chunks) and a null part both grade
            // as empty, so results always holds exactly expectedChunkCount entries in chunk order.
            string raw = (c < studentParts.Length ? studentParts[c] : "") ?? "";
            string normalized = NormalizeBasic(raw);

            var contentKorList = contentByChunk.TryGetValue(ci, out var cList)
                ? cList : new List<string>();
            var learnedList = learnedByChunk.TryGetValue(ci, out var lList)
                ? lList : new List<LearnedDatabaseService.LearnedKorEntry>();

            var r = JudgeOneChunkLocal(ci, raw, normalized, contentKorList, learnedList);
            results.Add(r);
            if (r.GradeStep == "PENDING")
                pendingGpt.Add((ci, raw));
        }

        // ── 2차 (GPT) 판정 — 미판정 청크를 모아 한 번에 ──
        if (pendingGpt.Count > 0)
        {
            var chunks = pendingGpt.Select(p => new GptChunkInput
            {
                Eng = (p.chunkIdx - 1) < englishChunks.Length ? (englishChunks[p.chunkIdx - 1] ?? "") : "",
                Kor = p.raw,
            }).ToList();

            var gptResult = await _gptClient.GradeKoreanAsync(sentenceId, chunks);
            await ApplyGptResultAsync(gptResult, pendingGpt, results,
                courseId, unitId, sentenceId, listType, studentId, academyId);
        }

        return results;
    }

    /// <summary>1차 로컬 판정. 판정이 나오면 그대로 확정, 실패하면 PENDING.</summary>
    private SyntaxKorChunkResult JudgeOneChunkLocal(
        int chunkIdx,
        string raw,
        string normalized,
        List<string> contentAnswers,
        List<LearnedDatabaseService.LearnedKorEntry> learnedEntries)
    {
        // 빈 입력
        if (normalized.Length == 0)
            return BuildResult(chunkIdx, raw, "WRONG", 0);

        // ── ① 캐시 (DB LearnedAnswer) ──
        foreach (var entry in learnedEntries)
        {
            if (NormalizeBasic(entry.KorInput) == normalized)
                return BuildResult(chunkIdx, raw, "CACHE", entry.Score);
        }

        // ── ② 관리자 입력 ──
        foreach (var kor in contentAnswers)
        {
            // 대괄호 제거 후 비교
            string stripped = StripBrackets(kor);
            if (NormalizeBasic(stripped) == normalized)
                return BuildResult(chunkIdx, raw, "ADMIN", 100);
        }

        // ── ③ 형태소 매칭 (PRT + 유의어 + 그룹ID) ──
        int morphScore = TryMorphMatch(raw, contentAnswers);
        if (morphScore > 0)
            return BuildResult(chunkIdx, raw, "MORPH", morphScore);

        // ── 이상 전부 실패 → GPT 에 위임 ──
        return BuildResult(chunkIdx, raw, "PENDING", 0);
    }

    /// <summary>GPT 결과를 PENDING 청크에 적용. INSERT 도 여기서.</summary>
    private async Task ApplyGptResultAsync(
        GptGradeResult gptResult,
        List<(int chunkIdx, string raw)> pendingGpt,
        List<SyntaxKorChunkResult> results,
        int courseId, int unitId, int sentenceId, string listType,
        int? studentId, int? academyId)
    {
        if (gptResult.Status != GptResultStatus.Success)
        {
            string gradeStep = gptResult.Status == GptResultStatus.Timeout
                ? "GPT_TIMEOUT" : "GPT_ERROR";
            _log.Warning($"GPT 채점 실패 sentenceId={sentenceId} status={gptResult.Status} msg={gptResult.ErrorMessage}");
            // PENDING 청크는 0점 + 시스템 장애 표시로 확정
            foreach (var (ci, raw) in pendingGpt)
            {
                // results is filled in chunk order, so chunk ci sits at ci - 1; the bounds check
                // keeps a stray index from throwing.
                int idx = ci - 1;
                if (idx >= 0 && idx < results.Count)
                    results[idx] = BuildResult(ci, raw, gradeStep, 0);
            }
            return;
        }

        var scores = gptResult.Scores;
        for (int i = 0; i < pendingGpt.Count; i++)
        {
            var (ci, raw) = pendingGpt[i];
            // Scores are matched to pendingGpt by position, not by chunk index. If GPT returns
            // fewer scores than chunks sent, the trailing chunks get 0.
            int score = i < scores.Length ? scores[i] : 0;

            // 안전 가드 (이상 점수는 0 처리)
            if (score != 100 && score != 50) score = 0;

            int idx = ci - 1;
            if (idx >= 0 && idx < results.Count)
            {
                if (score > 0)
                {
                    results[idx] = BuildResult(ci, raw, "GPT_1", score);
                    // Only a full 100 is remembered as a learned answer; a 50 is shown to the
                    // student but is graded by GPT again next time.
                    if (score == 100)
                        await InsertLearnedAsync(
                            courseId, unitId, sentenceId, ci, raw, score,
                            listType, studentId, academyId);
                }
                else
                {
                    results[idx] = BuildResult(ci, raw, "WRONG", 0);
                }
            }
        }
    }

    // =================================================================
    // 형태소 매칭
    // 학생 입력 vs 대괄호 정답, PRT 제거 + 유의어 + 그룹ID
    // 그룹ID 까지 일치하면 100, 유의어만 일치하면 50
    // =================================================================

    private int TryMorphMatch(string studentRaw, List<string> contentAnswers)
    {
        // Trailing sentence marks are stripped before the particle search so that the particle
        // check sees the last real syllable, e.g. "학교에." → "학교에".
        string trimmed = studentRaw.Trim().TrimEnd('.', ',', '!', '?', '。', '~').Trim();
        if (trimmed.Length == 0) return 0;

        int best = 0;
        foreach (var ca in contentAnswers)
        {
            // Only answers that mark the main word in brackets can take part in morph matching;
            // answers without brackets are handled only by the exact ADMIN comparison.
            if (!ca.Contains('[') || !ca.Contains(']')) continue;

            int score = MatchOneAnswer(trimmed, ca);
            if (score > best) best = score;
            if (best == 100) break;
        }
        return best;
    }

    private int MatchOneAnswer(string studentTrimmed, string answerWithBrackets)
    {
        int bStart = answerWithBrackets.IndexOf('[');
        int bEnd = answerWithBrackets.IndexOf(']');
        if (bStart < 0 || bEnd < 0 || bEnd <= bStart) return 0;

        // Only the first bracket pair is used. For "[학교]에" the main word is "학교" and the text
        // after the bracket is "에".
        string dbMain = answerWithBrackets.Substring(bStart + 1, bEnd - bStart - 1).Trim();

        // ① DB 측 PRT 빼기
        string dbAfter = answerWithBrackets.Substring(bEnd + 1).Trim();
        if (dbMain.Length == 0) return 0;
        int prtGrpId = -1;
        if (dbAfter.Length > 0)
        {
            var dbPrt = MatchLongestPrt(dbAfter);
            // The text after the bracket counts as a particle only if it is itself a whole PRT
            // entry; otherwise prtGrpId stays -1 and the best possible score is 50.
            if (dbPrt != null && dbPrt.Word == dbAfter)
                prtGrpId = dbPrt.GroupId;
        }

        // ② 학생 입력 뒤에서 PRT 제거
        var studentPrt = MatchLongestPrtAtEnd(studentTrimmed);
        string studentMain;
        int studentGrpId = -1;
        if (studentPrt != null)
        {
            // The particle is cut from the end by length. For "학교에서" with particle "에서" this
            // leaves "학교".
            studentMain = studentTrimmed.Substring(
                0, studentTrimmed.Length - studentPrt.Word.Length).Trim();
            studentGrpId = studentPrt.GroupId;
        }
        else
        {
            studentMain = studentTrimmed;
        }

        // ③ 유의어 비교
        var syns = GetSynonyms(dbMain);
        // The synonym set always contains dbMain itself, so an unchanged main word passes here.
        // Words are compared exactly, without spaces removed.
        if (!syns.Contains(studentMain)) return 0;

        // ④ 그룹ID 비교
        if (prtGrpId >= 0 && studentGrpId == prtGrpId) return 100;
        return 50;
    }

    private MorphEntry? MatchLongestPrt(string text)
    {
        // This returns the first exact PRT match in cache order; the caller needs a result only
        // when it equals the whole text.
        return _morphCache!
            .Where(m => m.Type == "PRT" && m.Word == text)
            .FirstOrDefault();
    }

    private MorphEntry? MatchLongestPrtAtEnd(string text)
    {
        // This returns the first PRT in cache order that ends the text, not necessarily the
        // longest. Which particle is cut therefore depends on the order of the morph data.
        return _morphCache!
            .Where(m => m.Type == "PRT" && text.EndsWith(m.Word))
            .FirstOrDefault();
    }

    private async Task InsertLearnedAsync(
        int courseId, int unitId, int sentenceId, int chunkIdx,
        string korInput, int score, string listType,
        int? studentId, int? academyId)
    {
        // PRT 뒤에서 제거하지 않음 — korInput 은 학생 입력 원본
        await _learnedDb.InsertLearnedAsync(
            courseId, unitId, sentenceId, chunkIdx,
            korInput.Trim(), score, listType, "AUTO", studentId, academyId);
    }

    // =================================================================
    // BuildResult — SyntaxKorChunkResult 생성
    // =================================================================

    private static SyntaxKorChunkResult BuildResult(
        int chunkIdx, string raw, string gradeStep, int score)
    {
        return new SyntaxKorChunkResult
        {
            ChunkIdx = chunkIdx - 1, // DB 1-based → VM 0-based
            StudentInput = raw,
            IsCorrect = score == 100,
            GradeStep = gradeStep,
            Score = score,
        };
    }

    private static string StripBrackets(string s)
    {
        return s.Replace("[", "").Replace("]", "");
    }

    private static string NormalizeBasic(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Removing all whitespace makes "학교 에" and "학교에" compare equal. Only a trailing mark is
        // removed, so inner punctuation still counts.
        return s.Replace(" ", "").Replace("\t", "").Replace("\n", "").Replace("\r", "")
                .TrimEnd('.', ',', '!', '?', '。', '~');
    }

    // =================================================================
    // 캐시 로딩
    // =================================================================

    private async Task EnsureMorphLoadedAsync()
    {
        // Checked before and again after taking the lock, so only one caller loads the data while
        // later calls skip the semaphore. The cache is never reloaded for the life of the service.
        if (_morphCache != null) return;
        await _morphLoadLock.WaitAsync();
        try
        {
            if (_morphCache != null) return;
            _morphCache = await _contentDb.GetMorphDataAsync();
        }
        finally { _morphLoadLock.Release(); }
    }

    private async Task EnsureSynLoadedAsync()
    {
        if (_synCache != null) return;
        await _synLoadLock.WaitAsync();
        try
        {
            if (_synCache != null) return;

            var entries = await _contentDb.GetMeaningSynEntriesAsync();

            // GroupId별로 유의어 HashSet 구성
            var grouped = entries.GroupBy(e => e.GroupId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(e => e.Word).ToHashSet());

            // 단어 → 유의어 세트 매핑 (본인도 포함)
            var cache = new Dictionary<string, HashSet<string>>();
            // Every word in a group points to the same shared HashSet. A word listed in more than
            // one group keeps only the set of the last entry read.
            foreach (var e in entries)
            {
                cache[e.Word] = grouped[e.GroupId];
            }

            _synCache = cache;
        }
        finally { _synLoadLock.Release(); }
    }

    private HashSet<string> GetSynonyms(string word)
    {
        if (_synCache != null && _synCache.TryGetValue(word, out var set))
            return set;
        // Words not in the dictionary still match themselves, so an unchanged word always passes
        // the synonym check.
        return new HashSet<string> { word };
    }

    // =================================================================
    // 영작 / 문법 채점
    //
    //   1. 로컬 사전검증 (빈 값 → EMPTY)
    //   2. LearnedEngAnswer 캐시 정확 일치 → CACHE 100
    //   3. 정답 후보 리스트 정확 일치 → ORIGIN 100 (GPT 호출 생략)
    //   4. 영어 유의어 토큰 매칭 → SYN 100
    //   5. GPT 호출 — canonical(index 0) 과 index 1 후보를 전달한다.
    //   6. GPT 점수 100 이면 LearnedEngAnswer INSERT
    //   7. GPT 실패 → GPT_TIMEOUT / GPT_ERROR, 0점
    // =================================================================

    /// <summary>영작 채점에 쓰이는 원본 결과 타입.</summary>
    public class WritingScoringResult
    {
        /// <summary>최종 점수 (문장부호·대문자 감점 반영).</summary>
        public int Score { get; set; }

        /// <summary>GPT/ORIGIN/CACHE/SYN 에서 감점 전 원본 점수.</summary>
        public int RawScore { get; set; }

        /// <summary>정답 처리 여부 (감점 후 점수 >= 1).</summary>
        public bool IsCorrect { get; set; }

        /// <summary>채점 경로 (CACHE/ORIGIN/SYN/GPT/GPT_TIMEOUT/GPT_ERROR/EMPTY).</summary>
        public string GradingSource { get; set; } = "";

        /// <summary>정답 마지막 문자가 . ? ! 인데 학생 입력에 종결부호가 없으면 true.</summary>
        public bool MissingPunctuation { get; set; }

        /// <summary>정답 첫 글자가 대문자인데 학생 입력 첫 글자가 소문자면 true.</summary>
        public bool MissingCapital { get; set; }
    }

    public class GrammarScoringResult
    {
        public int Score { get; set; }
        public bool IsCorrect { get; set; }
        public string GradingSource { get; set; } = "";
    }

    /// <summary>
    /// 영작 채점 (텍스트 입력).
    ///
    /// engTextCandidates 는 영어 정답 후보 리스트다.
    ///   [0] = canonical (감점 판정 기준)
    ///   [1...] = 추가 허용 정답 후보
    /// </summary>
    public async Task<WritingScoringResult> ScoreWritingAnswerAsync(
        int courseId,
        int unitId,
        int sentenceId,
        IReadOnlyList<string> engTextCandidates,
        string korText,
        string studentAnswer,
        int? studentId = null,
        int? academyId = null)
    {
        // ① 로컬 사전검증 — 빈 값은 GPT 호출 불필요
        if (string.IsNullOrWhiteSpace(studentAnswer))
        {
            return new WritingScoringResult
            {
                Score = 0, RawScore = 0, GradingSource = "EMPTY",
                IsCorrect = false, MissingPunctuation = false, MissingCapital = false,
            };
        }

        // 정답 후보가 없으면 의미 있는 판정을 할 수 없으므로
        // CACHE 조회도 INSERT 도 하지 않고 로컬에서 종료한다.
        if (engTextCandidates == null || engTextCandidates.Count == 0)
        {
            _log.Warning($"영작 채점 — 정답 후보 없음 sentenceId={sentenceId}");
            return new WritingScoringResult
            {
                Score = 0, RawScore = 0, GradingSource = "GPT_ERROR",
                IsCorrect = false, MissingPunctuation = false, MissingCapital = false,
            };
        }

        // canonical 은 index 0.
        string canonicalAnswer = engTextCandidates[0];

        // ② 캐시 정확 일치 검색 (LearnedEngAnswer)
        var cached = await _learnedDb.GetCachedWritingAnswersAsync(courseId, unitId, sentenceId);
        // The student input is normalized once and reused for the cache and candidate comparisons.
        string normalizedStudent = NormalizeWriting(studentAnswer);
        foreach (var entry in cached)
        {
            if (NormalizeWriting(entry.EngInput) == normalizedStudent)
            {
                return BuildWritingResult(100, "CACHE", studentAnswer, canonicalAnswer);
            }
        }

        // ③ 정답 후보 리스트 정확 일치 검색
        foreach (var fallback in engTextCandidates)
        {
            if (!string.IsNullOrWhiteSpace(fallback) &&
                NormalizeWriting(fallback) == normalizedStudent)
            {
                // GPT 호출을 생략하고 로컬에서 즉시 100 을 반환한다.
                await InsertWritingLearnedAsync(
                    courseId, unitId, sentenceId, studentAnswer, studentId, academyId);
                return BuildWritingResult(100, "ORIGIN", studentAnswer, canonicalAnswer);
            }
        }

        // ④ 영어 유의어 매칭 — 각 후보와 학생 입력을 토큰화해 같은 위치끼리 1:1 비교한다.
        //    일치하지 않는 토큰은 영어 유의어 사전에서 같은 의미 그룹이면 허용한다.
        await EnsureEngSynLoadedAsync();
        foreach (var candidate in engTextCandidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            if (TryWritingSynMatch(candidate, studentAnswer))
            {
                await InsertWritingLearnedAsync(
                    courseId, unitId, sentenceId, studentAnswer, studentId, academyId);
                return BuildWritingResult(100, "SYN", studentAnswer, canonicalAnswer);
            }
        }

        // ── ⑤ GPT 폴백 ──
        //   - canonical(index 0) 과 index 1 후보(있으면)를 GPT 에 전달한다.
        //   - GPT 100 → 학생 입력을 LearnedEngAnswer 에 INSERT
        //   - GPT 0  → 오답 처리
        //   - 실패  → 실패 처리
        string? engText2 = engTextCandidates.Count >= 2 ? engTextCandidates[1] : null;
        var gptResult = await _gptClient.GradeWritingAsync(sentenceId, new GptWritingInput
        {
            EngText = canonicalAnswer,
            EngText2 = engText2,
            KorText = korText,
            StudentAnswer = studentAnswer,
        });

        // GPT 호출 실패 (타임아웃 / 예외) → 실패 처리
        if (gptResult.Status != GptResultStatus.Success)
        {
            string gradeStep = gptResult.Status == GptResultStatus.Timeout
                ? "GPT_TIMEOUT" : "GPT_ERROR";
            _log.Warning($"GPT 영작 채점 실패 sentenceId={sentenceId} " +
                         $"status={gptResult.Status} msg={gptResult.ErrorMessage}");
            return new WritingScoringResult
            {
                Score = 0,
                RawScore = 0,
                GradingSource = gradeStep,
                IsCorrect = false,
                MissingPunctuation = false,
                MissingCapital = false,
            };
        }

        // The GPT score is used as it comes, with no check that it is 0 or 100. A value such as 50
        // still goes through the deductions below.
        int rawScore = gptResult.Score;

        // GPT 100 점이면 학생 입력을 LearnedEngAnswer 에 INSERT.
        // — 이후 같은 sentenceId/문자열은 Step ② 캐시 히트로 곧장 처리된다.
        if (rawScore == 100)
        {
            await InsertWritingLearnedAsync(
                courseId, unitId, sentenceId,
                studentAnswer, studentId, academyId);
        }

        // GPT 0 점은 감점·검증 플래그 없이 0 그대로 반환한다.
        if (rawScore == 0)
        {
            return new WritingScoringResult
            {
                Score = 0,
                RawScore = 0,
                GradingSource = "GPT",
                IsCorrect = false,
                MissingPunctuation = false,
                MissingCapital = false,
            };
        }

        return BuildWritingResult(rawScore, "GPT", studentAnswer, canonicalAnswer);
    }

    /// <summary>
    /// GradingSource/RawScore 와 정답 대비 학생 입력의 문장부호·대문자 존재 여부를
    /// 종합해 WritingScoringResult 를 만든다.
    /// IsCorrect 판정 기준은 감점 후 점수가 1 이상인지 여부이다.
    /// </summary>
    private static WritingScoringResult BuildWritingResult(
        int rawScore,
        string gradingSource,
        string studentAnswer,
        string correctAnswer)
    {
        bool missingPunctuation = MissingTerminalPunctuation(correctAnswer, studentAnswer);
        bool missingCapital = MissingLeadingCapital(correctAnswer, studentAnswer);

        int score = rawScore;
        // Each missing mark costs 25. A GPT 100 that lacks both final punctuation and an opening
        // capital gives 50; a raw 25 with both missing is clamped to 0, which makes IsCorrect
        // false.
        if (missingPunctuation) score -= 25;
        if (missingCapital) score -= 25;
        if (score < 0) score = 0;

        return new WritingScoringResult
        {
            Score = score,
            RawScore = rawScore,
            GradingSource = gradingSource,
            IsCorrect = score >= 1,
            MissingPunctuation = missingPunctuation,
            MissingCapital = missingCapital,
        };
    }

    /// <summary>정답 마지막 문자가 . ? ! 인데 학생 입력에 종결부호가 없으면 true.</summary>
    private static bool MissingTerminalPunctuation(string correct, string student)
    {
        // Brackets are removed so that a bracketed last or first word does not hide the real
        // punctuation or letter.
        string cleanCorrect = correct.Replace("[", "").Replace("]", "").TrimEnd();
        string trimmedStudent = student.TrimEnd();
        if (cleanCorrect.Length == 0 || trimmedStudent.Length == 0) return false;

        char lastCorrect = cleanCorrect[cleanCorrect.Length - 1];
        // If the correct answer does not end in . ! or ?, no punctuation is demanded.
        if (lastCorrect != '.' && lastCorrect != '!' && lastCorrect != '?') return false;

        char lastStudent = trimmedStudent[trimmedStudent.Length - 1];
        return lastStudent != '.' && lastStudent != '!' && lastStudent != '?';
    }

    /// <summary>정답 첫 글자가 대문자인데 학생 입력 첫 글자가 소문자면 true.</summary>
    private static bool MissingLeadingCapital(string correct, string student)
    {
        string cleanCorrect = correct.Replace("[", "").Replace("]", "").TrimStart();
        string trimmedStudent = student.TrimStart();
        if (cleanCorrect.Length == 0 || trimmedStudent.Length == 0) return false;

        char firstCorrect = cleanCorrect[0];
        char firstStudent = trimmedStudent[0];
        // Input that starts with a digit or a quote is never charged for a missing capital.
        if (!char.IsLetter(firstCorrect) || !char.IsLetter(firstStudent)) return false;

        return char.IsUpper(firstCorrect) && char.IsLower(firstStudent);
    }

    /// <summary>
    /// 영작 캐시 정규화 — 대괄호 제거, 소문자화, 모든 공백 시퀀스(스페이스/탭/개행)를
    /// 단일 스페이스로 축약하고 마지막 문장부호 . ? ! 를 제거한다.
    /// </summary>
    private static string NormalizeWriting(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Cache and candidate comparisons ignore letter case, so the capital penalty is checked
        // separately in BuildWritingResult.
        string trimmed = s.Replace("[", "").Replace("]", "").Trim().ToLowerInvariant();

        var sb = new StringBuilder(trimmed.Length);
        bool prevWasSpace = false;
        foreach (var ch in trimmed)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!prevWasSpace) sb.Append(' ');
                prevWasSpace = true;
            }
            else
            {
                sb.Append(ch);
                prevWasSpace = false;
            }
        }

        // Only . ! and ? are stripped from the end; a trailing comma or inner punctuation still
        // has to match.
        return sb.ToString().TrimEnd('.', '!', '?');
    }

    /// <summary>
    /// 유의어 토큰 매칭 — 정답 후보와 학생 입력을 토큰화하고 같은 위치에서
    /// 1:1 비교한다. 토큰 수가 같고 모든 위치가 정확 일치하거나
    /// 영어 유의어 그룹에 속하면 true.
    /// </summary>
    private bool TryWritingSynMatch(string correctAnswer, string studentAnswer)
    {
        var correctT = TokenizeWriting(correctAnswer);
        var studentT = TokenizeWriting(studentAnswer);
        if (correctT.Count == 0 || studentT.Count == 0) return false;
        // Tokens are compared by position, so any added or missing word fails the match even if
        // the words are synonyms.
        if (correctT.Count != studentT.Count) return false;

        for (int i = 0; i < correctT.Count; i++)
        {
            string c = correctT[i];
            string s = studentT[i];
            if (c == s) continue;
            // The lookup is one-way, from the correct token's set. For a word shared by groups it
            // depends on which group was read last.
            if (GetEnglishSynonyms(c).Contains(s)) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// 영작 유의어 매칭용 토큰화 — 대괄호 제거, 소문자화 후 스페이스/탭/개행으로 자른다.
    /// 토큰 끝의 문장부호(. ! ? , ; :) 는 제거해 단어 단위 비교가 되도록 한다.
    /// </summary>
    private static List<string> TokenizeWriting(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return new List<string>();
        var raw = s.Replace("[", "").Replace("]", "")
                   .Trim().ToLowerInvariant()
                   .Split(new[] { ' ', '\t', '\n', '\r' },
                          StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>(raw.Length);
        foreach (var t in raw)
        {
            // Only trailing marks are cut from each token; a leading quote or a bracket inside a
            // word is kept.
            var trimmed = t.TrimEnd('.', '!', '?', ',', ';', ':');
            if (trimmed.Length > 0) result.Add(trimmed);
        }
        return result;
    }

    /// <summary>
    /// 영어 유의어 세트 조회. 사전에 없으면 본인만 담긴 세트 반환.
    /// 단어 단위 정확 매칭 — 형태소 분석기 아님.
    /// </summary>
    private HashSet<string> GetEnglishSynonyms(string word)
    {
        if (_engSynCache != null && _engSynCache.TryGetValue(word, out var set))
            return set;
        return new HashSet<string> { word };
    }

    /// <summary>
    /// 영어 유의어 캐시 로드 — ContentDatabaseService.GetEnglishMeaningSynEntriesAsync.
    /// 한국어 캐시와 구분하기 위해 별도 dictionary 사용.
    /// </summary>
    private async Task EnsureEngSynLoadedAsync()
    {
        if (_engSynCache != null) return;
        await _engSynLoadLock.WaitAsync();
        try
        {
            if (_engSynCache != null) return;

            var entries = await _contentDb.GetEnglishMeaningSynEntriesAsync();
            var grouped = entries.GroupBy(e => e.GroupId)
                .ToDictionary(g => g.Key, g => g.Select(e => e.Word).ToHashSet());

            var cache = new Dictionary<string, HashSet<string>>();
            foreach (var e in entries)
                cache[e.Word] = grouped[e.GroupId];

            _engSynCache = cache;
        }
        finally { _engSynLoadLock.Release(); }
    }

    /// <summary>
    /// LearnedEngAnswer INSERT 헬퍼 (ORIGIN / SYN / GPT 100 경로).
    /// </summary>
    private async Task InsertWritingLearnedAsync(
        int courseId, int unitId, int sentenceId,
        string studentAnswer, int? studentId, int? academyId)
    {
        await _learnedDb.InsertWritingLearnedAsync(
            courseId, unitId, sentenceId,
            studentAnswer.Trim(),
            100,                          // 100 점 판정만 여기 도달
            "AUTO", studentId, academyId);
    }

    /// <summary>
    /// 문법 채점 (텍스트 입력).
    ///
    /// 동작:
    ///   ① 빈 값/정답 없음 — 로컬 폴백
    ///   ② LearnedGrammarAnswer 캐시 일치(direction, example, answer) — CACHE 100
    ///   ③ mainAnswer / extraAnswers — 정규화 후 일치 시 ORIGIN 100
    ///   ④ GPT 호출 — 점수 그대로 반환
    ///   ⑤ GPT 100 점수만 LearnedGrammarAnswer INSERT (캐시 최적화)
    ///   ⑥ GPT 실패 — 점수 0 (GradingSource=GPT_TIMEOUT/GPT_ERROR)
    /// </summary>
    public async Task<GrammarScoringResult> ScoreGrammarAnswerAsync(
        int courseId,
        int unitId,
        int itemId,
        string direction,
        string example,
        string mainAnswer,
        IReadOnlyList<string> extraAnswers,
        string studentAnswer,
        int? studentId = null,
        int? academyId = null)
    {
        if (string.IsNullOrWhiteSpace(studentAnswer))
        {
            return new GrammarScoringResult
            {
                Score = 0, GradingSource = "EMPTY", IsCorrect = false,
            };
        }

        if (string.IsNullOrWhiteSpace(mainAnswer))
        {
            _log.Warning($"문법 채점 — 대표 정답 없음 itemId={itemId}");
            return new GrammarScoringResult
            {
                Score = 0, GradingSource = "GPT_ERROR", IsCorrect = false,
            };
        }

        // direction/example 값이 없으면 빈 문자열로 폴백한다.
        string dir = direction ?? "";
        string ex = example ?? "";

        string normalizedStudent = NormalizeWriting(studentAnswer);

        // ② 캐시 정확 일치
        var cached = await _learnedDb.GetCachedGrammarAnswersAsync(courseId, unitId, itemId);
        foreach (var entry in cached)
        {
            // A cached grammar answer counts only for the same direction and example text. Null
            // inputs were already turned into "", so stored empty strings match.
            if (entry.Direction == dir && entry.Example == ex &&
                NormalizeWriting(entry.AnswerInput) == normalizedStudent)
            {
                return new GrammarScoringResult
                {
                    Score = 100, GradingSource = "CACHE", IsCorrect = true,
                };
            }
        }

        // ③ mainAnswer / extraAnswers 일치
        var candidates = new List<string> { mainAnswer };
        if (extraAnswers != null)
            candidates.AddRange(extraAnswers.Where(s => !string.IsNullOrWhiteSpace(s)));

        foreach (var c in candidates)
        {
            if (NormalizeWriting(c) == normalizedStudent)
            {
                await InsertGrammarLearnedInternalAsync(
                    courseId, unitId, itemId, dir, ex,
                    studentAnswer, studentId, academyId);
                return new GrammarScoringResult
                {
                    Score = 100, GradingSource = "ORIGIN", IsCorrect = true,
                };
            }
        }

        // ④ GPT 호출
        var gptResult = await _gptClient.GradeGrammarAsync(itemId, new GptGrammarInput
        {
            Direction = dir,
            Example = ex,
            MainAnswer = mainAnswer,
            ExtraAnswers = extraAnswers?.ToList() ?? new List<string>(),
            StudentAnswer = studentAnswer,
        });

        if (gptResult.Status != GptResultStatus.Success)
        {
            string gradeStep = gptResult.Status == GptResultStatus.Timeout
                ? "GPT_TIMEOUT" : "GPT_ERROR";
            _log.Warning($"GPT 문법 채점 실패 itemId={itemId} " +
                         $"status={gptResult.Status} msg={gptResult.ErrorMessage}");
            return new GrammarScoringResult
            {
                Score = 0, GradingSource = gradeStep, IsCorrect = false,
            };
        }

        int score = gptResult.Score;

        // ⑤ GPT 100 점수만 INSERT (그 외 점수는 매번 GPT 재요청되도록 캐시 안 함)
        if (score == 100)
        {
            await InsertGrammarLearnedInternalAsync(
                courseId, unitId, itemId, dir, ex,
                studentAnswer, studentId, academyId);
        }

        return new GrammarScoringResult
        {
            Score = score,
            GradingSource = "GPT",
            IsCorrect = score == 100,
        };
    }

    /// <summary>LearnedGrammarAnswer INSERT 헬퍼.</summary>
    private async Task InsertGrammarLearnedInternalAsync(
        int courseId, int unitId, int itemId,
        string direction, string example,
        string studentAnswer, int? studentId, int? academyId)
    {
        await _learnedDb.InsertGrammarLearnedAsync(
            courseId, unitId, itemId, direction, example,
            studentAnswer.Trim(), 100, "AUTO", studentId, academyId);
    }
}
