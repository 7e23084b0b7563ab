/*
 * Serves a syntax-analysis lesson: it loads units, sentences, helpers and Korean answers from a
 * content database, and it reads student progress and review schedules from a data database and a
 * student-record API. Review loading merges local and server "last seen" stamps. It spreads five
 * questions over up to five due tags and prefers the least recently seen sentences. Sentence
 * grading is static: both JudgeSentence overloads build answer chunks and pass them to Judge.
 * Judge matches student chunks by word-index set, with any lead word excluded. PairKorParts and
 * JudgeKoreanInputs then line up and check the per-chunk translations.
 */
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Syntax.Views.Phases;
using Selmelin.Shared.Scoring;
using Selmelin.WPF.Common.Models.Content;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Learning.Syntax.Services
{
    public class SyntaxSessionService
    {
        /// <summary>
        /// Source of lesson content: units, study, exam and review sentences, Korean answers and
        /// helpers.
        /// </summary>
        private readonly ContentDatabaseService _contentDb;
        /// <summary>
        /// Source of per-student state: the current unit, due review tags, local seen stamps and
        /// the weekly class count.
        /// </summary>
        private readonly DataDatabaseService _dataDb;
        /// <summary>
        /// Supplies the server's seen stamps, which are merged with the local ones during review
        /// loading.
        /// </summary>
        private readonly StudentRecordApiClient _records;
        public SyntaxSessionService(ContentDatabaseService contentDb, DataDatabaseService dataDb, StudentRecordApiClient records)
        {
            _contentDb = contentDb;
            _dataDb = dataDb;
            _records = records;
        }

        // 현재 학습 유닛 ID
        public async Task<int> GetCurrentUnitIdAsync(int studentId)
        {
            return await _dataDb.GetSyntaxCurrentUnitIdAsync(studentId);
        }

        // 유닛 정보
        public async Task<SyntaxUnit?> GetUnitAsync(int unitId)
        {
            return await _contentDb.GetSyntaxUnitByIdAsync(unitId);
        }

        // 코스 유닛 목록
        public async Task<List<SyntaxUnit>> GetCourseUnitsAsync(int courseId)
        {
            return await _contentDb.GetSyntaxUnitsOfCourseAsync(courseId);
        }

        // 학습 문제 로드
        public async Task<List<SyntaxSentence>> LoadStudySentencesAsync(int unitId)
        {
            return await _contentDb.GetSyntaxStudySentencesAsync(unitId);
        }

        // 시험 문제 로드
        public async Task<List<SyntaxSentence>> LoadExamSentencesAsync(int unitId)
        {
            return await _contentDb.GetSyntaxExamSentencesAsync(unitId);
        }

        // 복습 문제 로드
        public async Task<List<SyntaxReviewSentence>> LoadReviewSentencesAsync(int studentId, int unitId, int count = 5)
        {
            // When no tag is due, an empty list comes back before any further database or server
            // call.
            var dueTags = await _dataDb.GetSyntaxReviewDueTagsAsync(studentId, unitId);
            if (dueTags.Count == 0) return new List<SyntaxReviewSentence>();

            // At most five tags are used, so GetQuestionCountPerTag always returns at least one
            // entry per selected tag and perTagCounts[i] stays in range.
            var selectedTags = dueTags.Take(5).ToList();
            List<int> perTagCounts = GetQuestionCountPerTag(selectedTags.Count);

            var seenMap = await _dataDb.GetSyntaxReviewSeenMapAsync(studentId);
            // 서버 기록과 로컬 기록을 합쳐 더 최근 값을 쓴다
            var serverSeen = await _records.GetSyntaxSeenAsync(studentId);
            // A null server result leaves the local map unchanged.
            if (serverSeen != null)
            {
                foreach (var (sid, lastSeen) in serverSeen)
                {
                    // Stamps are compared as strings with CompareOrdinal. The server value wins
                    // when the local map lacks the sentence or holds an ordinally smaller string.
                    if (!seenMap.TryGetValue(sid, out var local) || string.CompareOrdinal(lastSeen, local) > 0)
                        seenMap[sid] = lastSeen;
                }
            }
            // One Random serves both the tie-break inside each tag and the final shuffle.
            var rnd = new Random();
            var result = new List<SyntaxReviewSentence>();

            for (int i = 0; i < selectedTags.Count; i++)
            {
                int needed = perTagCounts[i];
                if (needed <= 0) continue;

                // A tag with no sentences is skipped and its share is not given to other tags.
                // With two tags [3,2] and an empty second tag, only 3 sentences come back.
                var sentences = await _contentDb.GetSyntaxReviewSentencesByTagAsync(selectedTags[i].TagCode);
                if (sentences.Count == 0) continue;

                // LastSeen 오름차순(안 본 것 우선), 동순위는 셔플
                var ranked = sentences
                    .OrderBy(s => seenMap.TryGetValue(s.SentenceId, out var t) ? t : "")
                    .ThenBy(_ => rnd.Next())
                    .Take(needed)
                    .ToList();
                // Unseen sentences rank under "", which sorts before any stamp. Take(needed)
                // returns fewer when the tag has fewer sentences.
                result.AddRange(ranked);
            }
            // The final shuffle mixes sentences from different tags instead of keeping them
            // grouped by tag.
            return result.OrderBy(_ => rnd.Next()).ToList();
        }
        /// <summary>태그 수별 문항 수 분배 (합 5).
        /// 1→[5] / 2→[3,2] / 3→[2,2,1] / 4→[2,1,1,1] / 그 외→[1×5].</summary>
        private static List<int> GetQuestionCountPerTag(int tagCount)
        {
            // Shares line up by position with the due tags, so earlier tags get the larger shares.
            // The caller never passes 0 or more than 5.
            return tagCount switch
            {
                1 => new List<int> { 5 },
                2 => new List<int> { 3, 2 },
                3 => new List<int> { 2, 2, 1 },
                4 => new List<int> { 2, 1, 1, 1 },
                _ => new List<int> { 1, 1, 1, 1, 1 },
            };
        }

        // 한글 정답 로드
        public async Task<List<SyntaxKorAnswer>> LoadKoreanAnswersAsync(int sentenceId)
        {
            return await _contentDb.GetSyntaxKorAnswersAsync(sentenceId);
        }

        /// <summary>
        /// Same as LoadKoreanAnswersAsync but reads the review answer set, for sentences that come
        /// from LoadReviewSentencesAsync.
        /// </summary>
        public async Task<List<SyntaxKorAnswer>> LoadReviewKoreanAnswersAsync(int sentenceId)
        {
            return await _contentDb.GetSyntaxReviewKorAnswersAsync(sentenceId);
        }

        // 기본 도우미 로드
        public async Task<SyntaxHelper?> GetDefaultHelperAsync(int courseId, string chunkCode, string messageType)
        {
            return await _contentDb.GetSyntaxHelperAsync(courseId, chunkCode, messageType);
        }

        // 태그 코드 → 한국어 이름 변환
        public static string RoleName(string code)
        {
            // For an unknown code, FirstOrDefault yields a default tuple whose Label is null, so
            // the code itself is returned; "X" gives "X".
            return code switch
            {
                null or ""              => "",
                "OC"                    => SyntaxChunkKind.LabelOf("SC", "OBJ_C"),
                "F"                     => "문장형태",
                _                       => LevelPalettes[1].FirstOrDefault(x => x.Code == code).Label ?? code
            };
        }

        /// <summary>
        /// 레벨에 따른 문장 성분 팔레트(코드, 라벨) 반환. 없는 레벨은 level 1 팔레트를 쓴다.
        /// </summary>
        public List<(string Code, string Label)> GetLevelPalette(int level)
        {
            // A copy is returned so callers can change it without touching the static table. Only
            // key 1 exists, so every other level gets the level-1 copy.
            if (!LevelPalettes.TryGetValue(level, out var palette))
                return new List<(string, string)>(LevelPalettes[1]);
            return new List<(string, string)>(palette);
        }

        /// <summary>
        /// 진행 도우미용 팔레트 — level 2 미만은 level 1 팔레트, 그 이상은 기본 라벨에 문장형태(F)를 더하고
        /// level 3 이상에서는 SC 라벨을 '보어'로 쓴다.
        /// </summary>
        public List<(string Code, string Label)> GetDemoPalette(int level)
        {
            if (level < 2)
                return GetLevelPalette(1);
            // The order here is S, V, O, SC, M, F, unlike the level-1 order S, V, SC, O, M. Level
            // 2 keeps the level-1 SC label.
            var basic = LevelPalettes[1].ToDictionary(x => x.Code, x => x.Label);
            return new List<(string Code, string Label)>
            {
                ("S",  basic["S"]),
                ("V",  basic["V"]),
                ("O",  basic["O"]),
                ("SC", level >= 3 ? "보어" : basic["SC"]),
                ("M",  basic["M"]),
                ("F",  "문장형태"),
            };
        }

        /// <summary>정답 청크 — 단어 인덱스 + 성분 코드 + 읽는 법.</summary>
        private sealed record AnswerChunk(int[] WordIndices, string Code, string Kind);

        /// <summary>영어 청크와 성분 청크로 정답을 만들어 학생 청크를 채점한다.</summary>
        public static SyntaxSentenceResult JudgeSentence(SyntaxSentence sentence, List<StudentChunk> studentChunks)
        {
            // Words are numbered across chunks in sequence: chunks ["The dog","runs"] give indices
            // [0,1] and [2]. The component code is taken by position and is "" when there are
            // fewer syntax chunks. Kind "" turns off the kind check, and the null lead and form
            // turn off lead exclusion and form scoring.
            var engChunks = sentence.GetEngChunks();
            var sylChunks = sentence.GetSyntaxChunks();
            var answers = new List<AnswerChunk>();
            int idx = 0;
            for (int ci = 0; ci < engChunks.Length; ci++)
            {
                // Repeated spaces are dropped. A chunk of only spaces gets zero words and an empty
                // index array, which Judge scores as wrong.
                int wc = engChunks[ci].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                answers.Add(new AnswerChunk(Enumerable.Range(idx, wc).ToArray(),
                    ci < sylChunks.Length ? sylChunks[ci] : "", ""));
                idx += wc;
            }
            return Judge(sentence.SentenceId, answers, studentChunks, null, null, null);
        }

        /// <summary>진행 계획의 청크·리드·폼으로 학생 청크와 폼을 채점한다.</summary>
        public static SyntaxSentenceResult JudgeSentence(SyntaxDemoScript.Plan plan, int sentenceId,
            List<StudentChunk> studentChunks, string? studentForm)
        {
            var answers = plan.Chunks
                .Select(c => new AnswerChunk(c.WordIndices, c.Role, c.Kind))
                .ToList();
            // A missing Lead or Form passes null, so no word is excluded and no form point is
            // added.
            return Judge(sentenceId, answers, studentChunks, plan.Lead?.WordIndex, plan.Form?.Kind, studentForm);
        }

        /// <summary>
        /// With leadIndex null, comparing an int to null is always unequal, so no index is removed
        /// from either side.
        /// </summary>
        private static SyntaxSentenceResult Judge(int sentenceId, List<AnswerChunk> answers,
            List<StudentChunk> studentChunks, int? leadIndex, string? form, string? studentForm)
        {
            // 학생 청크의 키 = 리드 원소를 뺀 단어 인덱스(오름차순)
            var studentKeys = studentChunks.Select(s => (s?.WordIndices ?? new List<int>()).Where(x => x != leadIndex).OrderBy(x => x).ToArray()).ToList();
            var results = new List<SyntaxChunkResult>();
            int score = 0;

            for (int i = 0; i < answers.Count; i++)
            {
                var ac = answers[i];
                var answerKey = ac.WordIndices.Where(x => x != leadIndex).OrderBy(x => x).ToArray();
                // FindIndex takes the first student chunk with an equal key, so a later duplicate
                // chunk is never paired.
                int si = answerKey.Length == 0 ? -1 : studentKeys.FindIndex(c => c.SequenceEqual(answerKey));
                var sc = si >= 0 ? studentChunks[si] : null;
                // 리드를 빼면 비는 정답 청크는 학생이 맞출 수 없어 오답이다
                bool match = si >= 0 && sc?.ComponentCode == ac.Code;
                // 읽는 법 — 정답에 읽는 법이 있을 때만 대조
                bool kindMatch = ac.Kind.Length == 0 || (sc?.Kind ?? "") == ac.Kind;
                // One point is earned per answer chunk, and only when the word set, the component
                // code and any required kind all match.
                bool correct = match && kindMatch;
                if (correct) score++;
                results.Add(new SyntaxChunkResult
                {
                    ChunkIdx = i, StudentChunkIdx = si,
                    AnswerCode = ac.Code, StudentCode = sc?.ComponentCode,
                    AnswerKind = ac.Kind, StudentKind = sc?.Kind ?? "",
                    AnswerWordIndices = ac.WordIndices,
                    StudentWordIndices = si >= 0 ? studentKeys[si] : Array.Empty<int>(),
                    IsCorrect = correct,
                });
            }
            // The form counts as one extra slot. With 4 chunks, 3 right and the form right, the
            // ratio is 4/5 = 0.8. No answers and no form give 0.
            int total = answers.Count;
            bool? formOk = null;
            if (form != null)    // 폼이 있는 문제에만 폼 점수 칸이 있다
            {
                total++;
                // Plain string equality, so a null student form is wrong whenever a form is
                // expected.
                formOk = studentForm == form;
                if (formOk.Value) score++;
            }
            // The Korean score fields and KorChunkResults stay at their defaults here.
            return new SyntaxSentenceResult
            {
                SentenceId = sentenceId,
                ChunkResults = results,
                StudentChunks = studentChunks,
                ScoreRatio = total > 0 ? (double)score / total : 0,
                AnswerForm = form,
                StudentForm = studentForm,
                FormCorrect = formOk,
            };
        }

        /// <summary>학생 조각을 정답 청크 순서에 맞춰 나란히 놓는다.</summary>
        public static string[] PairKorParts(SyntaxSentenceResult result, string[] studentParts)
        {
            // The output has one entry per answer chunk in chunk order. An unmatched chunk (-1) or
            // an index past studentParts gives "".
            return result.ChunkResults.OrderBy(c => c.ChunkIdx)
                .Select(c => c.StudentChunkIdx >= 0 && c.StudentChunkIdx < studentParts.Length
                    ? studentParts[c.StudentChunkIdx] ?? "" : "")
                .ToArray();
        }

        /// <summary>
        /// 번역 입력 채점 — 학생 조각을 청크 순서대로 받아 그 청크의 정답 집합과 대조한다.
        /// </summary>
        public List<SyntaxKorChunkResult> JudgeKoreanInputs(
            int expectedChunkCount, List<SyntaxKorAnswer> answers, string[] studentParts)
        {
            // Answers and student input are both passed through ChunkNormalizer.Normalize.
            // Duplicate answers collapse in the HashSet.
            var validAnswersMap = answers
                .GroupBy(a => a.ChunkIdx)
                .ToDictionary(g => g.Key, g => g.Select(a => ChunkNormalizer.Normalize(a.KorInput)).ToHashSet());

            var results = new List<SyntaxKorChunkResult>();
            for (int j = 0; j < expectedChunkCount; j++)
            {
                // Parts beyond the array are taken as null and recorded as such in StudentInput.
                string studentPart = j < studentParts.Length ? studentParts[j] : null!;
                string normStudent = ChunkNormalizer.Normalize(studentPart);
                // Empty normalized input is never correct, and neither is a chunk index that has
                // no answers.
                bool correct = normStudent.Length > 0
                    && validAnswersMap.TryGetValue(j, out var validSet)
                    && validSet.Contains(normStudent);

                results.Add(new SyntaxKorChunkResult
                {
                    ChunkIdx = j,
                    StudentInput = studentPart,
                    IsCorrect = correct,
                });
            }
            return results;
        }

        // 복습 간격 조회
        public async Task<int> GetSyntaxReviewIntervalAsync(int mastery)
        {
            // The interval doubles per mastery step from one week's class count. With 3 classes a
            // week, mastery 3 gives 12, and any value other than 1 to 3 gives 24.
            var weeklyClassCount = await _dataDb.GetWeeklyClassCountAsync();
            return mastery switch
            {
                1 => weeklyClassCount,
                2 => weeklyClassCount * 2,
                3 => weeklyClassCount * 4,
                _ => weeklyClassCount * 8
            };
        }

        // 통과 기준 판단
        public bool JudgeTagSuccess(int correct, int total)
        {
            // All-or-nothing: 4 of 5 fails, and a zero total fails too.
            if (total == 0) return false;
            return correct == total;
        }

        /// <summary>
        /// 레벨별 성분 팔레트 — (성분 코드, 라벨) 튜플.
        /// </summary>
        private static readonly Dictionary<int, List<(string Code, string Label)>> LevelPalettes = new()
        {
            [1] = new List<(string,string)> { ("S","주어"),("V","동사"),("SC","주격보어"),("O","목적어"),("M","수식어") },
        };

        /// <summary>
        /// 정답 청크 하나의 채점 결과. 대응하는 학생 조각이 없으면 StudentChunkIdx = -1이다.
        /// WordIndices = 리드 원소를 뺀 오름차순 키.
        /// </summary>
        public class SyntaxChunkResult
        {
            public int ChunkIdx { get; set; }
            public int StudentChunkIdx { get; set; } = -1;
            public string AnswerCode { get; set; } = "";
            public string? StudentCode { get; set; }
            public string AnswerKind { get; set; } = "";
            public string StudentKind { get; set; } = "";
            /// <summary>
            /// AnswerWordIndices keeps the answer's indices as given, with the lead included and no
            /// sorting. Only StudentWordIndices holds the lead-free ascending key.
            /// </summary>
            public int[] AnswerWordIndices { get; set; } = Array.Empty<int>();
            public int[] StudentWordIndices { get; set; } = Array.Empty<int>();
            public bool IsCorrect { get; set; }
        }

        /// <summary>학생이 지은 조각 한 개 — 단어 인덱스 + 성분 + 읽는 법("" = 없음).</summary>
        public class StudentChunk
        {
            /// <summary>
            /// Indices may be in any order and may include the lead word, because Judge sorts them
            /// and drops the lead before matching.
            /// </summary>
            public List<int> WordIndices { get; set; } = new();
            public string ComponentCode { get; set; } = "";
            public string Kind { get; set; } = "";
        }

        /// <summary>
        /// Holds the grading of one sentence. Judge fills the chunk and form fields, and the Korean
        /// fields are set elsewhere.
        /// </summary>
        public class SyntaxSentenceResult
        {
            public int SentenceId { get; set; }
            public List<SyntaxChunkResult> ChunkResults { get; set; } = new();
            public List<StudentChunk> StudentChunks { get; set; } = new();
            /// <summary>
            /// Correct slots divided by total slots, between 0 and 1.
            /// </summary>
            public double ScoreRatio { get; set; }
            /// <summary>정답 폼 — null이면 폼 채점이 없는 문제.</summary>
            public string? AnswerForm { get; set; }
            public string? StudentForm { get; set; }
            /// <summary>
            /// Null means the sentence has no form to grade, which is different from false.
            /// </summary>
            public bool? FormCorrect { get; set; }
            public double KorScoreRatio { get; set; }
            public double CombinedScoreRatio { get; set; }
            public List<SyntaxKorChunkResult> KorChunkResults { get; set; } = new();
        }
    }
}
