/*
 * Turns pending syntax result rows into outgoing letters and records the outcome once each one has
 * been sent. TakeAsync reads up to round.Limit rows and, for each, bundles its learning steps, its
 * masteries and its logs with their chunks into one body keyed by a result UID. The pending row
 * rides along as the letter's Tag, so AcceptedAsync and RejectedAsync can reach its ResultId again
 * after delivery.
 */
using System.Text.Json;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
namespace Selmelin.Learning.Syntax.Services;

/// <summary>
/// 문장 성분 결과표의 묶음 서신 조립소예요.
///
/// 한 결과에 속한 로그·청크·마스터리·학습단계를 하나의 편지로 묶고, 받은 답장에 따라
/// 보냄으로 표시하거나 재전송 대기(2)로 표시해요.
/// </summary>
public sealed class SyntaxResultOutbox : IResultOutbox
{
    /// <summary>
    /// Table name stamped on every letter and used by RejectedAsync to flag the row.
    /// </summary>
    internal const string Table = "DATA_SYNTAX_RESULT";
    private const string Route = "/api/syntaxresult";

    private readonly DataDatabaseService _dataDb;

    public SyntaxResultOutbox(DataDatabaseService dataDb)
    {
        _dataDb = dataDb;
    }

    public string Module => "SYNTAX";

    /// <summary>
    /// 결과표 한 줄마다 자식 표(로그·청크·마스터리·학습단계)를 함께 읽고 편지 하나로 조립해요.
    /// </summary>
    public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
    {
        // At most round.Limit rows per round; the list is sized to that count up front.
        var rs = await _dataDb.GetPendingSyntaxResultsAsync(round.Limit);
        var letters = new List<ResultLetter>(rs.Count);

        foreach (var r in rs)
        {
            var logs = await _dataDb.GetSyntaxLogsByResultIdAsync(r.ResultId);
            var masteries = await _dataDb.GetSyntaxMasteriesByResultIdAsync(r.ResultId);
            var steps = await _dataDb.GetLearningStepsForSyncAsync("SYNTAX", r.ResultId);
            // The UID is needed before the body is built: it becomes the letter's Key and
            // resultUid, and the extra-study check below looks up by it.
            var resultUid = await _dataDb.EnsureResultUidAsync("DATA_SYNTAX_RESULT", r.ResultId);

            var logEntries = new List<object>();
            var chunkCount = 0;
            foreach (var log in logs)
            {
                // Chunks are read per log and nested inside that log's entry, so 3 logs cost 3
                // chunk queries.
                var chunks = await _dataDb.GetSyntaxLogChunksByLogIdAsync(log.LogId);
                chunkCount += chunks.Count;
                logEntries.Add(new
                {
                    studentId = log.StudentId,
                    sentenceId = log.SentenceId,
                    listType = log.ListType,
                    stepType = log.StepType,
                    tagCode = log.TagCode,
                    isCorrect = log.IsCorrect,
                    syntaxScore = log.SyntaxScore,
                    korScore = log.KorScore,
                    sentenceScore = log.SentenceScore,
                    answeredAt = log.AnsweredAt,
                    chunks = chunks.Select(c => new
                    {
                        chunkIdx = c.ChunkIdx,
                        chunkCode = c.ChunkCode,
                        studentChunkWords = c.StudentChunkWords,
                        syntaxCorrect = c.SyntaxCorrect,
                        studentKorInput = c.StudentKorInput,
                        korCorrect = c.KorCorrect,
                        korScore = c.KorScore,
                        gradeStep = c.GradeStep,
                        answeredAt = c.AnsweredAt
                    }).ToList()
                });
            }

            var isExtraStudy = await _dataDb.IsExtraStudyResultAsync(resultUid);
            // doneQuestionCodes carries the learning-step rows (step code and timing), not
            // question codes.
            var body = new
            {
                resultUid,
                isExtraStudy,
                studentId = r.StudentId,
                startedAt = r.StartedAt,
                unitNo = r.UnitNo,
                scoreFirst = r.ScoreFirst,
                scoreReview = r.ScoreReview,
                scoreFinal = r.ScoreFinal,
                totalCount = r.TotalCount,
                correctCount = r.CorrectCount,
                completedAt = r.CompletedAt,
                journeyNo = r.JourneyNo,
                inning = r.Inning,
                isCompleted = r.IsCompleted,
                lastStepNo = r.LastStepNo,
                durationSec = r.DurationSec,
                doneQuestionCodes = steps.Select(st => new
                {
                    step = st.StepCode,
                    startedAt = st.StartedAt,
                    endedAt = st.EndedAt,
                    durationSec = st.DurationSec
                }).ToList(),
                logs = logEntries,
                masteries = masteries.Select(m => new
                {
                    studentId = m.StudentId,
                    tagCode = m.TagCode,
                    mastery = m.Mastery,
                    nextReviewUnit = m.NextReviewUnit,
                    lastReviewedUnit = m.LastReviewedUnit
                }).ToList()
            };

            // Tag keeps the raw pending row r; AcceptedAsync and RejectedAsync cast it back to
            // read ResultId, LastStepNo and IsCompleted.
            var letter = new ResultLetter { Module = Module, Key = resultUid, Tag = r, StudentId = r.StudentId, Route = Route, Body = body };
            // IsCompleted is an int in the row and becomes true only for 1; Score is ScoreFinal
            // and SentenceCount is TotalCount.
            letter = letter with { Head = new ResultLetterHead
            {
                StudentId = r.StudentId,
                ResultUid = resultUid,
                Module = Module,
                UnitNo = r.UnitNo,
                CompletedAt = r.CompletedAt,
                Inning = r.Inning,
                JourneyNo = r.JourneyNo,
                IsCompleted = r.IsCompleted == 1,
                Score = r.ScoreFinal,
                CorrectCount = r.CorrectCount,
                SentenceCount = r.TotalCount
            } };
            letter = letter with { Table = Table };
            // For unit 3, inning 2, step 4, not completed, 2 logs with 5 chunks and 1 mastery, the
            // note reads unit=3 inning=2 step=4, the in-progress marker, then logs=2 chunks=5
            // masteries=1.
            letter = letter with { Note = $"unit={r.UnitNo} inning={r.Inning} step={r.LastStepNo}{(r.IsCompleted == 1 ? "" : " 진행 중")} logs={logs.Count} chunks={chunkCount} masteries={masteries.Count}" };
            letters.Add(letter);
        }
        return letters;
    }

    public async Task AcceptedAsync(ResultLetter letter, JsonElement reply)
    {
        // A letter whose Tag is not a SyntaxResultPending throws InvalidCastException here.
        var r = (SyntaxResultPending)letter.Tag;
        // LastStepNo and IsCompleted are the values captured when the letter was taken, not
        // reread.
        await _dataDb.MarkSyntaxResultSentAsync(r.ResultId, r.LastStepNo, r.IsCompleted);
        // Steps are marked only after the result row, with the same module and id that were used
        // to read them.
        await _dataDb.MarkLearningStepsSentAsync("SYNTAX", r.ResultId);
    }

    /// <summary>
    /// Only the result row gets state 2; its learning steps are left as they are.
    /// </summary>
    public Task RejectedAsync(ResultLetter letter)
        => _dataDb.SetSyncStateAsync(Table, "result_id", ((SyntaxResultPending)letter.Tag).ResultId, 2);
}
