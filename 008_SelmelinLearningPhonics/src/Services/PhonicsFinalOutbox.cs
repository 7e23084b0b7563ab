/*
 * Turns pending phonics final-test results from the database into outgoing result letters,
 * attaches the per-question speaking recordings found on disk, and updates each result's sync
 * state once the letter is answered. TakeAsync reads up to round.Limit pending results and loads
 * each result's question logs. It packs those logs into a body and a summary head, and uses the
 * result id as the letter key. AcceptedAsync and RejectedAsync parse that key back with
 * long.Parse, so the key must stay the numeric result id. LeftoverAttachmentsAsync walks the
 * recording folders and gathers attachments again for tests already marked sent. Both paths build
 * their attachment lists through Attachments.
 */
using System.IO;
using System.Text.Json;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Phonics.Services
{
    /// <summary>
    /// 파닉스 파이널 결과 아웃박스.
    /// </summary>
    public sealed class PhonicsFinalOutbox : IResultOutbox
    {
        /// <summary>
        /// Sent with each letter and also used by RejectedAsync as the table whose sync state is
        /// set.
        /// </summary>
        private const string Table = "DATA_PHONICS_FINALTEST_RESULT";
        private const string Route = "/api/phonicsfinaltest";                    // 결과 본체
        /// <summary>
        /// Recordings go to their own route as separate attachments, apart from the result body
        /// posted to Route.
        /// </summary>
        private const string RecordingRoute = "/api/phonicsfinaltest/recording";  // 문항별 녹음

        private readonly DataDatabaseService _dataDb;
        private readonly PhonicsFinalTestRecordingStore _recordings;

        public PhonicsFinalOutbox(DataDatabaseService dataDb, PhonicsFinalTestRecordingStore recordings)
        {
            _dataDb = dataDb;
            _recordings = recordings;
        }

        public string Module => "PHONICS_FINAL";

        public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
        {
            // round.Limit caps how many pending results a single round reads.
            var pending = await _dataDb.GetPendingPhonicsFinalTestResultsAsync(round.Limit);
            var letters = new List<ResultLetter>(pending.Count);

            foreach (var p in pending)
            {
                // One query per result; the same log list feeds both the body and the attachment
                // list.
                var logs = await _dataDb.GetPhonicsFinalTestLogsForSyncAsync(p.ResultId);

                // The property names of this anonymous object are the body's field names. The logs
                // are copied one to one, including machine grading fields.
                var body = new
                {
                    studentId = p.StudentId,
                    courseId = p.CourseId,
                    writeTotal = p.WriteTotal,
                    writeCorrect = p.WriteCorrect,
                    writeScore = p.WriteScore,
                    startedAt = p.StartedAt,
                    completedAt = p.CompletedAt,
                    logs = logs.Select(l => new
                    {
                        finalTestId = l.FinalTestId,
                        questionNo = l.QuestionNo,
                        questionType = l.QuestionType,
                        question = l.Question,
                        studentAnswer = l.StudentAnswer,
                        recordFile = l.RecordFile,
                        isCorrect = l.IsCorrect,
                        answeredAt = l.AnsweredAt,
                        recognizedText = l.RecognizedText,
                        gradingSource = l.GradingSource,
                        machineScore = l.MachineScore,
                        machineVerdict = l.MachineVerdict,
                        recognizerVersion = l.RecognizerVersion,
                        machinePhoneme = l.MachinePhoneme
                    }).ToList()
                };

                // The head reports module "PHONICS" with IsTestSlot set, not the outbox's
                // "PHONICS_FINAL". CourseId is cast to int as the unit number, and the write
                // total, correct count and score fill the head's count and score fields.
                letters.Add(new ResultLetter
                {
                    Module = Module,
                    Key = p.ResultId.ToString(),
                    StudentId = p.StudentId,
                    Head = new ResultLetterHead
                    {
                        StudentId = p.StudentId,
                        Module = "PHONICS",
                        UnitNo = (int)p.CourseId,
                        IsTestSlot = true,
                        CompletedAt = p.CompletedAt,
                        Score = p.WriteScore,
                        CorrectCount = p.WriteCorrect,
                        SentenceCount = p.WriteTotal
                    },
                    Route = Route,
                    Body = body,
                    Table = Table,
                    Attachments = Attachments(p.StudentId, p.CourseId, logs),
                    Note = $"course={p.CourseId} logs={logs.Count}"
                });
            }
            return letters;
        }

        /// <summary>
        /// The reply content is not read; acceptance only marks the result row as sent.
        /// </summary>
        public Task AcceptedAsync(ResultLetter letter, JsonElement reply) =>
            _dataDb.MarkPhonicsFinalTestResultSentAsync(long.Parse(letter.Key));

        /// <summary>
        /// On rejection the row found by result_id in Table gets sync state 2.
        /// </summary>
        public Task RejectedAsync(ResultLetter letter) =>
            _dataDb.SetSyncStateAsync(Table, "result_id", long.Parse(letter.Key), 2);

        /// <summary>발송 완료(is_sent=1)됐지만 업로드 못해 남은 녹음 — 찌꺼기 정리 대상.</summary>
        public async Task<IReadOnlyList<LetterAttachment>> LeftoverAttachmentsAsync()
        {
            var atts = new List<LetterAttachment>();
            // The folder path from the store is discarded; Attachments looks the folder up again
            // from student and course.
            foreach (var (studentId, courseId, _) in _recordings.GetAllCourseFolders())
            {
                var key    = await _dataDb.GetPhonicsFinalTestKeyAsync(studentId, courseId);
                // Folders with no test row, or whose test is not yet sent, are skipped, so only
                // already-sent tests yield leftovers.
                if (key is null || key.IsSent != 1) continue;
                var logs   = await _dataDb.GetPhonicsFinalTestLogsForSyncAsync(key.ResultId);
                atts.AddRange(Attachments(studentId, courseId, logs));
            }
            return atts;
        }

        // 녹음 파일이 실제 있는 말하기 문항만 첨부한다.
        private List<LetterAttachment> Attachments(long studentId, long courseId, List<Selmelin.WPF.Common.Models.Result.PhonicsFinalTestLogPending> logs)
        {
            var folder = _recordings.GetCourseFolder(studentId, courseId);
            var list = new List<LetterAttachment>();
            foreach (var l in logs)
            {
                // Only logs whose type is exactly "speak" (case-sensitive) can carry a recording.
                if (l.QuestionType != "speak") continue;
                if (string.IsNullOrWhiteSpace(l.RecordFile)) continue;
                var local = Path.Combine(folder, l.RecordFile);
                // Logs whose file is missing on disk are skipped without a log entry, so the list
                // can be shorter than the number of speak questions.
                if (!File.Exists(local)) continue;
                list.Add(new LetterAttachment(
                    Path: local,
                    Route: RecordingRoute,
                    Fields: new Dictionary<string, string>
                    {
                        ["studentId"]  = studentId.ToString(),
                        ["courseId"]   = courseId.ToString(),
                        ["questionNo"] = l.QuestionNo.ToString()
                    },
                    What: $"파이널 course={courseId} q{l.QuestionNo}"));
            }
            return list;
        }
    }
}
