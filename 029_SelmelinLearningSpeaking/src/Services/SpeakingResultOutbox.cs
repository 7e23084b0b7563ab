/*
 * Turns pending speaking rounds into result letters for sync. TakeAsync reads up to the round's
 * limit of unsent result rows and, for each, loads its sentence logs and learning steps, ensures a
 * result uid and packs a detailed body plus a summary head. Recordings are attached only to
 * completed rounds. AcceptedAsync and RejectedAsync get the row id back from the letter's Tag and
 * update sync state. LeftoverAttachmentsAsync re-offers recordings still on disk whose round is
 * already sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>
/// 말하기 결과 아웃박스 — DATA_SPEAKING_RESULT(회독) + 문장별 발음평가 이력을 편지로 보낸다.
/// 완료된 회독만 녹음을 첨부한다.
/// </summary>
public sealed class SpeakingResultOutbox : IResultOutbox
{
    internal const string Table = "DATA_SPEAKING_RESULT";
    private const string Route = "/api/speakingresult";
    private const string RecordingRoute = "/api/speakingresult/recording";
    private readonly DataDatabaseService _dataDb;
    private readonly SpeakingRecordingStore _recordings;

    public SpeakingResultOutbox(DataDatabaseService dataDb, SpeakingRecordingStore recordings)
    {
        _dataDb = dataDb;
        _recordings = recordings;
    }

    public string Module => "SPEAKING";

    public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
    {
        // round.Limit caps how many rows one take returns.
        var pending = await _dataDb.GetPendingSpeakingResultsAsync(round.Limit);
        var list = new List<ResultLetter>(pending.Count);
        foreach (var p in pending)
        {
            var logs = await _dataDb.GetSpeakingLogsByResultIdAsync(p.ResultId);
            var steps = await _dataDb.GetLearningStepsForSyncAsync(Module, p.ResultId);
            // The uid is ensured before the extra-study check because that lookup is keyed by uid,
            // not by row id.
            var uid = await _dataDb.EnsureResultUidAsync(Table, p.ResultId);
            var isExtra = await _dataDb.IsExtraStudyResultAsync(uid);
            // Booleans go out as 1/0, and the nullable IsCorrect keeps three states: true → 1,
            // false → 0, null → null.
            var body = new
            {
                resultUid = uid, isExtraStudy = isExtra,
                studentId = p.StudentId, unitNo = p.UnitNo, level = p.Level, journeyNo = p.JourneyNo,
                isTestMode = p.IsTestMode ? 1 : 0,
                step1Count = p.Step1Count, step2Count = p.Step2Count,
                step3Total = p.Step3Total, step3Correct = p.Step3Correct,
                scoreFinal = p.ScoreFinal,
                masteryUpCount = p.MasteryUpCount,
                startedAt = p.StartedAt, completedAt = p.CompletedAt, inning = p.Inning,
                durationSec = p.DurationSec, isCompleted = p.IsCompleted, lastStepNo = p.LastStepNo,
                steps = steps.Select(st => new { stepCode = st.StepCode, startedAt = st.StartedAt, endedAt = st.EndedAt, durationSec = st.DurationSec }).ToList(),
                logs = logs.Select(l => new { sentenceId = l.SentenceId, step = l.Step, recognizedText = l.RecognizedText, matchRate = l.MatchRate, isCorrect = l.IsCorrect.HasValue ? (l.IsCorrect == true ? 1 : 0) : (int?)null, selfGrade = l.SelfGrade, masteryBefore = l.MasteryBefore, masteryAfter = l.MasteryAfter, answeredAt = l.AnsweredAt, gradingSource = l.GradingSource, machineScore = l.MachineScore, machineVerdict = l.MachineVerdict, recognizerVersion = l.RecognizerVersion, machinePhoneme = l.MachinePhoneme }).ToList(),
            };
            // IsCompleted is an int flag, so only the value 1 counts as completed; in-progress
            // rounds go out with no recordings.
            var attachments = p.IsCompleted == 1
                ? Attachments(uid, p.StudentId, p.ResultId)
                : System.Array.Empty<LetterAttachment>();
            // Key is the shared uid and Tag keeps the local ResultId, which AcceptedAsync and
            // RejectedAsync cast back to long.
            list.Add(new ResultLetter
            {
                Module = Module, Key = uid, Tag = p.ResultId, StudentId = p.StudentId,
                Head = new ResultLetterHead
                {
                    StudentId = p.StudentId, ResultUid = uid, Module = Module,
                    Level = p.Level, UnitNo = p.UnitNo, Inning = p.Inning, JourneyNo = p.JourneyNo,
                    IsCompleted = p.IsCompleted == 1, CompletedAt = p.CompletedAt,
                    Score = p.ScoreFinal, CorrectCount = p.Step3Correct, SentenceCount = p.Step3Total,
                },
                Route = Route, Body = body, Table = Table,
                Note = $"unit={p.UnitNo} inning={p.Inning}{(p.IsCompleted == 1 ? "" : " 진행 중")} logs={logs.Count}",
                Attachments = attachments,
            });
        }
        return list;
    }

    public async Task AcceptedAsync(ResultLetter letter, System.Text.Json.JsonElement reply)
    {
        // Tag holds the ResultId set in TakeAsync, so letters from elsewhere must carry a long
        // here.
        var id = (long)letter.Tag!;
        // The round row and then its learning steps for this module are both marked sent.
        await _dataDb.MarkSpeakingResultSentAsync(id);
        await _dataDb.MarkLearningStepsSentAsync(Module, id);
    }

    /// <summary>
    /// A rejected letter's row gets sync state 2 in column result_id.
    /// </summary>
    public Task RejectedAsync(ResultLetter letter)
        => _dataDb.SetSyncStateAsync(Table, "result_id", (long)letter.Tag!, 2);

    public async Task<IReadOnlyList<LetterAttachment>> LeftoverAttachmentsAsync()
    {
        // Recording files are read from the store across every student and result.
        var all = _recordings.GetAllFiles();
        if (all.Count == 0) return System.Array.Empty<LetterAttachment>();
        var result = new List<LetterAttachment>();
        // Files are grouped per (student, result) so each round's send state is looked up once.
        foreach (var g in all.GroupBy(f => (f.StudentId, f.ResultId)))
        {
            var st = await _dataDb.GetRecordingSendStateAsync(Table, g.Key.ResultId);
            // Only rounds that exist and are marked sent yield leftovers; unsent rounds get their
            // recordings through TakeAsync instead.
            if (st == null || st.IsSent != 1) continue;
            // A uid stored with the send state is reused; otherwise one is ensured for the row.
            var uid = st.ResultUid ?? await _dataDb.EnsureResultUidAsync(Table, g.Key.ResultId);
            result.AddRange(g.Select(f => Attachment(uid, f.SentenceId, f.Path)));
        }
        return result;
    }

    /// <summary>
    /// One attachment is built per stored file of this student and round.
    /// </summary>
    private IReadOnlyList<LetterAttachment> Attachments(string uid, long studentId, long resultId)
        => _recordings.GetFiles(studentId, resultId)
            .Select(f => Attachment(uid, f.SentenceId, f.Path)).ToList();

    /// <summary>
    /// Each attachment posts the file to the recording route with resultUid and sentenceId as form
    /// fields, plus a readable label.
    /// </summary>
    private static LetterAttachment Attachment(string uid, long sentenceId, string path)
        => new(path, RecordingRoute,
            new Dictionary<string, string> { ["resultUid"] = uid, ["sentenceId"] = sentenceId.ToString() },
            $"말하기 uid={uid} sentence={sentenceId}");
}
