/*
 * Grades a student's sentence-structure analysis against an answer plan. Each answer chunk is
 * matched to the student chunk that covers exactly the same words, with the lead word left out;
 * then its role code and kind are compared. An optional sentence-form check adds one more item to
 * the score ratio. Korean translation parts are reordered to follow answer chunks through the
 * matched student chunk index. Each part is then checked against normalized accepted answers
 * loaded from the content database. Role labels and per-level role palettes are also supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Shared.Scoring;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Reading.Services;

public class ReadingSyntaxRule
{
    private readonly ContentDatabaseService _contentDb;

    public ReadingSyntaxRule(ContentDatabaseService contentDb)
    {
        _contentDb = contentDb;
    }

    public Task<List<SyntaxUnit>> GetCourseUnitsAsync(int courseId)
        => _contentDb.GetSyntaxUnitsOfCourseAsync(courseId);

    public Task<List<SyntaxKorAnswer>> LoadKoreanAnswersAsync(int sentenceId)
        => _contentDb.GetSyntaxKorAnswersAsync(sentenceId);

    /// <summary>
    /// Code holds the plan's role for the chunk.
    /// </summary>
    private sealed record AnswerChunk(int[] WordIndices, string Code, string Kind);

    public class StudentChunk
    {
        public List<int> WordIndices { get; set; } = new();
        public string ComponentCode { get; set; } = "";
        public string Kind { get; set; } = "";
    }

    public class ReadingSyntaxChunkResult
    {
        public int ChunkIdx { get; set; }
        public string? StudentCode { get; set; }
        public bool IsCorrect { get; set; }
        /// <summary>
        /// Stays -1 when no student chunk covers the same words as the answer chunk.
        /// </summary>
        public int StudentChunkIdx { get; set; } = -1;
        public string AnswerCode { get; set; } = "";
        public string AnswerKind { get; set; } = "";
        public string StudentKind { get; set; } = "";
        public int[] AnswerWordIndices { get; set; } = Array.Empty<int>();
        public int[] StudentWordIndices { get; set; } = Array.Empty<int>();
    }

    public class ReadingSyntaxSentenceResult
    {
        public int SentenceId { get; set; }
        public double ScoreRatio { get; set; }
        public string? AnswerForm { get; set; }
        public string? StudentForm { get; set; }
        /// <summary>
        /// Null when the plan has no form to check.
        /// </summary>
        public bool? FormCorrect { get; set; }
        public double KorScoreRatio { get; set; }
        public double CombinedScoreRatio { get; set; }
        public List<ReadingSyntaxChunkResult> ChunkResults { get; set; } = new();
        public List<StudentChunk> StudentChunks { get; set; } = new();
        public List<SyntaxKorChunkResult> KorChunkResults { get; set; } = new();
    }

    /// <summary>
    /// Codes not in the level-1 palette make FirstOrDefault return a default tuple whose Label is
    /// null, so the code itself comes back; for example, "X" gives "X".
    /// </summary>
    public static string RoleName(string code) => code switch
    {
        null or "" => "",
        "OC" => ReadingSyntaxChunkKind.LabelOf("SC", "OBJ_C"),
        "F" => "문장형태",
        _ => LevelPalettes[1].FirstOrDefault(x => x.Code == code).Label ?? code
    };

    /// <summary>
    /// Returns a new list, so callers can change it without touching the shared palette; any level
    /// without an entry falls back to level 1.
    /// </summary>
    public List<(string Code, string Label)> GetLevelPalette(int level)
        => LevelPalettes.TryGetValue(level, out var list) ? new(list) : new(LevelPalettes[1]);

    public List<(string Code, string Label)> GetDemoPalette(int level)
    {
        // From level 2 up, the list puts O before SC and adds the form entry F; from level 3, SC
        // gets a different label.
        if (level < 2) return GetLevelPalette(1);

        var map = LevelPalettes[1].ToDictionary(x => x.Code, x => x.Label);
        return new()
        {
            ("S",  map["S"]),
            ("V",  map["V"]),
            ("O",  map["O"]),
            ("SC", level >= 3 ? "보어" : map["SC"]),
            ("M",  map["M"]),
            ("F",  "문장형태"),
        };
    }

    /// <summary>
    /// Only level 1 is defined, so every other level resolves to this list.
    /// </summary>
    static readonly Dictionary<int, List<(string Code, string Label)>> LevelPalettes = new()
    {
        [1] = new()
        {
            ("S",  "주어"),
            ("V",  "동사"),
            ("SC", "주격보어"),
            ("O",  "목적어"),
            ("M",  "수식어"),
        },
    };

    public static ReadingSyntaxSentenceResult JudgeSentence(ReadingSyntaxScript.Plan plan, int sentenceId,
        List<StudentChunk> studentChunks, string? studentForm)
    {
        var answers = plan.Chunks
            .Select(c => new AnswerChunk(c.WordIndices, c.Role, c.Kind))
            .ToList();

        // Lead word index and form kind are null when the plan lacks them, which disables lead
        // filtering and the form check.
        return Judge(sentenceId, answers, studentChunks,
                     plan.Lead?.WordIndex, plan.Form?.Kind, studentForm);
    }

    static ReadingSyntaxSentenceResult Judge(int sentenceId,
        List<AnswerChunk> answers,
        List<StudentChunk> studentChunks,
        int?               leadIndex,
        string?            form,
        string?            studentForm)
    {
        // The lead word is removed and the indices are sorted, so grouping order doesn't matter;
        // list positions stay aligned with studentChunks, so index s addresses both lists.
        var studentSplits = studentChunks.Select(s =>
            (s?.WordIndices ?? new List<int>()).Where(x => x != leadIndex).OrderBy(x => x).ToArray()
        ).ToList();

        var results = new List<ReadingSyntaxChunkResult>();
        int correct = 0;

        for (int i = 0; i < answers.Count; i++)
        {
            var ac   = answers[i];
            var core = ac.WordIndices.Where(x => x != leadIndex).OrderBy(x => x).ToArray();

            // An answer chunk holding only the lead word has an empty core and is never matched,
            // so it always counts as wrong; if several student chunks match, the first is used.
            int s = core.Length == 0
                    ? -1
                    : studentSplits.FindIndex(c => c.SequenceEqual(core));

            var sc = s >= 0 ? studentChunks[s] : null;
            bool splitOk = s >= 0;
            bool codeOk  = sc?.ComponentCode == ac.Code;
            // An empty answer kind accepts any student kind.
            bool kindOk  = ac.Kind.Length == 0 || (sc?.Kind ?? "") == ac.Kind;
            bool ok      = splitOk && codeOk && kindOk;
            if (ok) correct++;

            results.Add(new ReadingSyntaxChunkResult
            {
                ChunkIdx        = i,
                StudentChunkIdx = s,
                AnswerCode      = ac.Code,
                StudentCode     = sc?.ComponentCode,
                AnswerKind      = ac.Kind,
                StudentKind     = sc?.Kind ?? "",
                AnswerWordIndices  = ac.WordIndices,
                StudentWordIndices = s >= 0 ? studentSplits[s] : Array.Empty<int>(),
                IsCorrect       = ok,
            });
        }

        // The form counts as one extra item: with 4 chunks, 3 correct and the form right, the
        // ratio is 4/5 = 0.8; with nothing to grade it is 0.
        int total = answers.Count;
        bool? formOk = null;
        if (form is not null)
        {
            total++;
            formOk = studentForm == form;
            if (formOk == true) correct++;
        }

        return new ReadingSyntaxSentenceResult
        {
            SentenceId     = sentenceId,
            ChunkResults   = results,
            StudentChunks  = studentChunks,
            ScoreRatio     = total > 0 ? (double)correct / total : 0,
            AnswerForm     = form,
            StudentForm    = studentForm,
            FormCorrect    = formOk,
        };
    }

    /// <summary>
    /// Puts Korean parts in answer-chunk order. If answer chunk 0 matched student chunk 2, slot 0
    /// gets studentParts[2]; unmatched or out-of-range chunks get "".
    /// </summary>
    public static string[] PairKorParts(ReadingSyntaxSentenceResult result, string[] studentParts)
        => result.ChunkResults
                 .OrderBy(c => c.ChunkIdx)
                 .Select(c => c.StudentChunkIdx >= 0 && c.StudentChunkIdx < studentParts.Length
                              ? studentParts[c.StudentChunkIdx] ?? "" : "")
                 .ToArray();

    public List<SyntaxKorChunkResult> JudgeKoreanInputs(int expectedChunkCount,
        List<SyntaxKorAnswer> answers, string[] studentParts)
    {
        // Accepted answers are normalized and grouped into one set per chunk, so a student input
        // only needs to equal one normalized variant.
        var accByChunk = answers
            .GroupBy(a => a.ChunkIdx)
            .ToDictionary(g => g.Key,
                          g => g.Select(a => ChunkNormalizer.Normalize(a.KorInput)).ToHashSet());

        var result = new List<SyntaxKorChunkResult>();
        for (int i = 0; i < expectedChunkCount; i++)
        {
            var input = i < studentParts.Length ? studentParts[i] : null;
            var norm  = ChunkNormalizer.Normalize(input);
            // Input that normalizes to empty is always wrong, as is any chunk with no accepted
            // answers; indices past the end of studentParts are judged as null input.
            bool ok   = norm.Length > 0
                        && accByChunk.TryGetValue(i, out var set)
                        && set.Contains(norm);
            result.Add(new SyntaxKorChunkResult
            {
                ChunkIdx      = i,
                StudentInput  = input,
                IsCorrect     = ok,
            });
        }
        return result;
    }
}
