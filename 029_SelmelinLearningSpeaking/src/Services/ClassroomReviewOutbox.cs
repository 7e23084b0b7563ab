/*
 * Collects unsynced classroom review failure logs from the local database and turns each into an
 * upload letter that carries the student's audio file and form fields. TakeAsync builds the
 * letters. AcceptedAsync and RejectedAsync then mark each log synced, using the letter Key, which
 * holds the LogId. Logs whose audio file is missing are marked synced at once and never sent.
 */
using System.IO;
using System.Text.Json;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>교실영어 "검토(녹음)" 실패 로그를 학생 음성 파일과 함께 서버로 보낸다.</summary>
public sealed class ClassroomReviewOutbox : IResultOutbox
{
    private const string Route = "/api/classroomreview/failure";
    private readonly DataDatabaseService _dataDb;
    public ClassroomReviewOutbox(DataDatabaseService dataDb) { _dataDb = dataDb; }

    public string Module => "CLASSROOM_REVIEW";

    public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
    {
        // Reads at most 200 unsynced logs per call, so any remaining logs wait for later rounds.
        var failures = await _dataDb.GetUnsyncedClassroomReviewFailuresAsync(200);
        var letters = new List<ResultLetter>();
        foreach (var f in failures)
        {
            if (string.IsNullOrEmpty(f.AudioPath) || !File.Exists(f.AudioPath))
            {
                // Marking it synced keeps the same fileless log from coming back on every round.
                await _dataDb.MarkClassroomReviewSyncedAsync(f.LogId);   // 파일이 없으면 보낼 게 없다
                continue;
            }
            // The same field map serves as the letter body and travels with the file attachment.
            var fm = new Dictionary<string, string>
            {
                ["studentId"] = f.StudentId.ToString(),
                ["logId"] = f.LogId.ToString(),
                ["track"] = "CLASSROOM",
                ["sentenceId"] = f.ExpressionId.ToString(),
                ["machineScore"] = f.MachineScore.ToString(),
                ["phonemeVariant"] = f.MachinePhoneme,
                ["recognizerVersion"] = f.RecognizerVersion,
                ["answeredAt"] = f.AnsweredAt,
            };
            letters.Add(new ResultLetter
            {
                Module = Module,
                Key = f.LogId.ToString(),
                StudentId = f.StudentId,
                Route = Route,
                Body = fm,
                File = new LetterAttachment(f.AudioPath, Route, fm, $"교실영어 검토 log={f.LogId}"),
                RequireSuccessFlag = false,
                Table = "DATA_SPEAKING_CLASSROOM_LOG(검토 녹음)",
                Note = $"expr={f.ExpressionId} score={f.MachineScore}",
            });
        }
        return letters;
    }

    public Task AcceptedAsync(ResultLetter letter, JsonElement reply)
        => _dataDb.MarkClassroomReviewSyncedAsync(long.Parse(letter.Key));

    /// <summary>
    /// Both outcomes mark the log synced, so a rejected letter is not taken again. long.Parse
    /// succeeds because Key was built from LogId.
    /// </summary>
    public Task RejectedAsync(ResultLetter letter)
        => _dataDb.MarkClassroomReviewSyncedAsync(long.Parse(letter.Key));
}
