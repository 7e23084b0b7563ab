/*
 * Turns unsent grammar results into letters and records what happened after each letter is
 * answered. TakeAsync reads up to round.Limit pending result rows, loads each row's question logs,
 * tag masteries and learning steps, and packs them with a result UID into one letter. The letter's
 * Tag keeps the pending row, so AcceptedAsync and RejectedAsync can reach the result_id and step
 * values again. AcceptedAsync marks the result row and then its steps as sent, while RejectedAsync
 * sets the row's sync state to 2.
 */
using System.Text.Json;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Grammar.Services;

/// <summary>
/// Grammar의 미전송 편지 노출.
///
/// 행 키는 결과(DATA_GRAMMAR_RESULT.result_id)다.
///   result_id → (1 결과행, N 문항 로그, N 진척/단계, N 숙련도). 그 묶음이 한 통의 편지.
/// </summary>
public sealed class GrammarResultOutbox : IResultOutbox
{
    /// <summary>
    /// Also used by GrammarResultStore.ResultUidAsync, so both classes request the UID from the
    /// same table.
    /// </summary>
    internal const string Table = "DATA_GRAMMAR_RESULT";
    private const string Route = "/api/grammarresult";

    private readonly DataDatabaseService _dataDb;

    public GrammarResultOutbox(DataDatabaseService dataDb)
    {
        _dataDb = dataDb;
    }

    public string Module => "GRAMMAR";

    public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
    {
        // round.Limit caps how many pending results one round sends, and each one then costs
        // several sequential database calls.
        var pending = await _dataDb.GetPendingGrammarResultsAsync(round.Limit);
        var letters = new List<ResultLetter>(pending.Count);

        foreach (var item in pending)
        {
            var logRows = await _dataDb.GetGrammarLogsByResultIdAsync(item.ResultId);
            var masteries = await _dataDb.GetGrammarMasteriesByResultIdAsync(item.ResultId);
            var stepRows = await _dataDb.GetLearningStepsForSyncAsync(Module, item.ResultId);

            // This UID is reused as the letter Key, as Head.ResultUid and as the lookup key for
            // the extra-study flag.
            var resultUid = await _dataDb.EnsureResultUidAsync(Table, item.ResultId);
            var extra = await _dataDb.IsExtraStudyResultAsync(resultUid);

            var steps = stepRows.Select(st => new
            {
                stepCode = st.StepCode,
                startedAt = st.StartedAt,
                endedAt = st.EndedAt,
                durationSec = st.DurationSec
            }).ToList();

            var logs = logRows.Select(l => new
            {
                studentId = item.StudentId,
                grammarId = l.GrammarId,
                examStep = l.ExamStep,
                isCorrect = l.IsCorrect != false ? 1 : 0,
                studentAnswer = l.StudentAnswer,
                answeredAt = l.AnsweredAt
            }).ToList();

            var msArray = masteries.Select(m => new
            {
                studentId = m.StudentId,
                tagCode = m.TagCode,
                mastery = m.Mastery,
                nextReviewUnit = m.NextReviewUnit,
                lastReviewedUnit = m.LastReviewedUnit
            }).ToList();

            var newBody = new
            {
                resultUid,
                extra,
                studentId = item.StudentId,
                startedAt = item.StartedAt,
                unitNo = item.UnitNo,
                journeyNo = item.JourneyNo,
                scoreFirst = item.ScoreFirst,
                scoreFinal = item.ScoreFinal,
                totalCount = item.TotalCount,
                correctCount = item.CorrectCount,
                completedAt = item.CompletedAt,
                inning = item.Inning,
                isCompleted = item.IsCompleted,
                lastStepNo = item.LastStepNo,
                durationSec = item.DurationSec,
                steps,
                logs,
                masteries = msArray
            };

            // Tag stores the pending row itself, so the accept and reject handlers get ResultId,
            // LastStepNo and IsCompleted without another query.
            letters.Add(new ResultLetter
            {
                Module = Module,
                Key = resultUid,
                Tag = item,
                StudentId = item.StudentId,
                Head = new ResultLetterHead
                {
                    StudentId = item.StudentId,
                    ResultUid = resultUid,
                    Module = Module,
                    UnitNo = item.UnitNo,
                    Inning = item.Inning,
                    JourneyNo = item.JourneyNo,
                    IsCompleted = item.IsCompleted == 1,
                    CompletedAt = item.CompletedAt,
                    Score = item.ScoreFinal,
                    CorrectCount = item.CorrectCount,
                    SentenceCount = item.TotalCount
                },
                Route = Route,
                Body = newBody,
                Table = Table,
                Note = $"unit={item.UnitNo} inning={item.Inning} step={item.LastStepNo}"
                     + (item.IsCompleted == 1 ? "" : " 진행 중")
                     + $" logs={logRows.Count} masteries={masteries.Count}"
            });
        }

        return letters;
    }

    /// <summary>
    /// 접수 통보를 받으면 결과행과 해당 학습 단계를 전송 완료로 표시한다.
    /// </summary>
    public async Task AcceptedAsync(ResultLetter letter, JsonElement reply)
    {
        // Only letters built by TakeAsync carry a GrammarResultPending in Tag, so this cast relies
        // on the letter coming from there.
        var item = (GrammarResultPending)letter.Tag!;
        // LastStepNo and IsCompleted are passed from the sent snapshot rather than read again from
        // the row.
        await _dataDb.MarkGrammarResultSentAsync(item.ResultId, item.LastStepNo, item.IsCompleted);
        await _dataDb.MarkLearningStepsSentAsync(Module, item.ResultId);
    }

    public Task RejectedAsync(ResultLetter letter) =>
        _dataDb.SetSyncStateAsync(Table, "result_id", ((GrammarResultPending)letter.Tag!).ResultId, 2);
}
