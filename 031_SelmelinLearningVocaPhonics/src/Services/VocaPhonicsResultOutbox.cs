/*
 * Builds outgoing ResultLetter objects from unsent VOCAPHONICS results and records the server's
 * answer for each. TakeAsync reads up to round.Limit pending rows and gathers each one's word
 * logs, step timings, result uid and extra-study flag into an anonymous request body plus a
 * summary head. It also attaches every recording that VocaPhonicsRecordingStore finds for that
 * result. The pending row travels in Tag, so AcceptedAsync and RejectedAsync can cast it back to
 * mark the row and its steps sent, or set its sync state to 2. LeftoverAttachmentsAsync offers
 * recordings again, but only for results already marked sent.
 */
using System.Text.Json;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.VocaPhonics.Services
{
    /// <summary>
    /// VOCAPHONICS(파닉스 단어 학습) 결과보따리. 교과별.
    ///
    /// 파닉스 퀴즈와 같은 자리(DATA_WORD_PHONICS_RESULT)에 쓴다.
    ///
    /// 단어별 기록에는 채점 기계 결과(machine_score, machine_verdict, machine_phoneme)와
    /// 맞음 여부(is_correct)가 실린다.
    /// </summary>
    public sealed class VocaPhonicsResultOutbox : IResultOutbox
    {
        /// <summary>
        /// Internal so VocaPhonicsResultStore can generate uids against the same table name.
        /// </summary>
        internal const string Table = "DATA_WORD_PHONICS_RESULT";
        private const string Route = "/api/vocaphonicsresult";
        private const string RecordingRoute = "/api/vocaphonicsresult/recording";

        private readonly DataDatabaseService _dataDb;
        private readonly VocaPhonicsRecordingStore _recordings;

        public VocaPhonicsResultOutbox(DataDatabaseService dataDb, VocaPhonicsRecordingStore recordings)
        {
            _dataDb = dataDb;
            _recordings = recordings;
        }

        public string Module => "VOCAPHONICS";

        public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
        {
            // round.Limit caps how many results become letters in one round.
            var pendings = await _dataDb.GetPendingVocaPhonicsResultsAsync(round.Limit);
            var letters = new List<ResultLetter>(pendings.Count);

            foreach (var pending in pendings)
            {
                var logs = await _dataDb.GetVocaPhonicsLogsForSyncAsync(pending.ResultId);
                var steps = await _dataDb.GetLearningStepsForSyncAsync("VOCAPHONICS", pending.ResultId);
                // The uid is fetched first because the extra-study check that follows is keyed by
                // uid, not by result id.
                var uid = await _dataDb.EnsureResultUidAsync(Table, pending.ResultId);
                // 추가 학습(EXTRA_STUDY) 회차인지 따로 표시해 보낸다.
                var isExtra = await _dataDb.IsExtraStudyResultAsync(uid);

                // Word-level isCorrect is sent as the integer 1 or 0 rather than as a boolean.
                var req = new
                {
                    resultUid = uid, isExtra,
                    studentId = pending.StudentId,
                    startedAt = pending.StartedAt,
                    unitId = pending.UnitId,
                    inning = pending.Inning,
                    journeyNo = pending.JourneyNo,
                    totalCount = pending.TotalCount,
                    correctCount = pending.CorrectCount,
                    score = pending.Score,
                    completedAt = pending.CompletedAt,
                    durationSec = pending.DurationSec,
                    step1Passed = pending.Step1Passed,
                    step2Passed = pending.Step2Passed,
                    step3Passed = pending.Step3Passed,
                    isCompleted = pending.IsCompleted,
                    // 단계별 시작·끝 시각.
                    steps = steps.Select(st => new { stepCode = st.StepCode, startedAt = st.StartedAt, endedAt = st.EndedAt, durationSec = st.DurationSec }).ToList(),
                    logs = logs.Select(l => new
                    {
                        studentId = l.StudentId,
                        wordId = l.WordId,
                        word = l.Word,
                        recognizedText = l.RecognizedText,
                        isCorrect = l.IsCorrect ? 1 : 0,
                        answeredAt = l.AnsweredAt,
                        machineScore = l.MachineScore,
                        machineVerdict = l.MachineVerdict,
                        recognizerVersion = l.RecognizerVersion,
                        machinePhoneme = l.MachinePhoneme,
                        gradingSource = l.GradingSource
                    }).ToList()
                };

                // Key is the result uid, and the head maps TotalCount to SentenceCount and casts
                // the long UnitId to int. IsCompleted is turned into a bool by comparing it with
                // 1. An unfinished result gets the suffix " 진행 중" in Note.
                letters.Add(new ResultLetter
                {
                    Module = Module, Key = uid, StudentId = pending.StudentId,
                    Head = new ResultLetterHead
                    {
                        StudentId = pending.StudentId, ResultUid = uid, Module = Module,
                        UnitNo = (int)pending.UnitId, Inning = pending.Inning,
                        JourneyNo = pending.JourneyNo,
                        IsCompleted = pending.IsCompleted == 1,
                        CompletedAt = pending.CompletedAt,
                        Score = pending.Score, CorrectCount = pending.CorrectCount,
                        SentenceCount = pending.TotalCount
                    },
                    Route = Route, Body = req, Table = Table,
                    Note = $"unit={pending.UnitId} inning={pending.Inning}"
                         + $" passed={pending.Step1Passed}{pending.Step2Passed}{pending.Step3Passed}"
                         + (pending.IsCompleted == 1 ? "" : " 진행 중") + $" logs={logs.Count}",
                    Attachments = Attachments(uid, pending.StudentId, pending.ResultId),
                    Tag = pending
                });
            }
            return letters;
        }

        /// <summary>
        /// Recordings are listed when the letter is built, so files saved after TakeAsync do not
        /// join this letter.
        /// </summary>
        private List<LetterAttachment> Attachments(string uid, long studentId, long resultId)
            => _recordings.GetFiles(studentId, resultId)
                .Select(f => Attachment(uid, f.WordId, f.Path))
                .ToList();

        /// <summary>
        /// Each file is posted to the recording route with resultUid and wordId as string fields.
        /// The method is static and shared by TakeAsync and LeftoverAttachmentsAsync, so both send
        /// the same fields.
        /// </summary>
        private static LetterAttachment Attachment(string uid, long wordId, string path)
            => new LetterAttachment(
                path, RecordingRoute,
                new Dictionary<string, string> { ["resultUid"] = uid, ["wordId"] = wordId.ToString() },
                $"파닉스단어 uid={uid} word={wordId}");

        public async Task AcceptedAsync(ResultLetter letter, JsonElement reply)
        {
            // Tag must be the pending object set in TakeAsync, or this cast throws.
            var p = (VocaPhonicsResultPending)letter.Tag!;
            // The step and completion flags passed here are the ones captured when the letter was
            // taken, not values read again.
            await _dataDb.MarkVocaPhonicsResultSentAsync(
                p.ResultId, p.Step1Passed, p.Step2Passed, p.Step3Passed, p.IsCompleted);
            // 이 결과의 단계 기록도 보냄으로 표시한다.
            await _dataDb.MarkLearningStepsSentAsync("VOCAPHONICS", p.ResultId);
        }

        /// <summary>
        /// Sets the sync-state column to 2 on the row whose result_id matches the letter's pending
        /// row.
        /// </summary>
        public Task RejectedAsync(ResultLetter letter) =>
            _dataDb.SetSyncStateAsync(Table, "result_id", ((VocaPhonicsResultPending)letter.Tag!).ResultId, 2);

        public async Task<IReadOnlyList<LetterAttachment>> LeftoverAttachmentsAsync()
        {
            // 본결과가 접수됐는데 녹음만 남았다 — 접수되지 않은 결과에는 안 부친다.
            var all = _recordings.GetAllFiles();
            // Returns early when there are no recordings, so the database is not queried.
            if (all.Count == 0) return Array.Empty<LetterAttachment>();
            var result = new List<LetterAttachment>();
            // Grouping by (StudentId, ResultId) means one state lookup per result instead of one
            // per file.
            foreach (var g in all.GroupBy(f => (f.StudentId, f.ResultId)))
            {
                var state = await _dataDb.GetRecordingSendStateAsync(Table, g.Key.ResultId);
                // Skips results that have no state row or whose IsSent is anything other than 1.
                if (state is not { IsSent: 1 }) continue;
                // Uses the stored uid when there is one, otherwise obtains one the same way
                // TakeAsync does.
                var uid = state.ResultUid ?? await _dataDb.EnsureResultUidAsync(Table, g.Key.ResultId);
                result.AddRange(g.Select(f => Attachment(uid, f.WordId, f.Path)));
            }
            return result;
        }
    }
}
