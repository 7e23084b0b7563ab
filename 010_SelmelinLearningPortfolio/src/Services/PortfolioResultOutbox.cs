/*
 * Feeds pending portfolio results to the sync outbox, one ResultLetter per database row, and
 * attaches the row's recording when PortfolioRecordingStore can find one. Each letter's Tag
 * carries the row's ResultId, which AcceptedAsync and RejectedAsync cast back to long. Accepted
 * letters are marked as sent and rejected ones as failed. LeftoverAttachmentsAsync handles results
 * that are already sent: it re-offers their recordings that are still on disk, and it deletes sent
 * rows whose recording is gone.
 */
using System.Text.Json;

using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Portfolio.Services;

/// <summary>
/// 포트폴리오 결과의 전송 어댑터(IResultOutbox) — 결과의 녹음 파일이 있으면 첨부한다.
/// </summary>
public sealed class PortfolioResultOutbox : IResultOutbox
{
    internal const string Route = "/api/portfolio";
    internal const string RecordingRoute = "/api/portfolio/recording";
    internal const string Table = "DATA_PORTFOLIO_RESULT";
    private readonly DataDatabaseService _dataDb;
    private readonly PortfolioRecordingStore _recordings;

    public PortfolioResultOutbox(DataDatabaseService dataDb, PortfolioRecordingStore recordings)
    {
        _dataDb = dataDb;
        _recordings = recordings;
    }

    public string Module => "PORTFOLIO";

    public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
    {
        // round.Limit caps how many pending rows are taken in this round.
        var items = await _dataDb.GetPendingPortfolioResultsAsync(round.Limit);
        return items.Select(item =>
        {
            // The file lookup is synchronous and runs once per row. A null path means the letter
            // has no attachments, and its Note ends with the missing-file marker, for example
            // "book=3 unit=7 42s 파일 없음".
            var recordingPath = _recordings.Find(item.StudentId, item.UnitId, item.ResultUid);
            return new ResultLetter
            {
                Module = Module,
                Key = item.ResultUid,
                Tag = item.ResultId,
                StudentId = item.StudentId,
                Route = Route,
                Body = Body(item),
                Table = Table,
                Note = $"book={item.BookId} unit={item.UnitId} {item.DurationSec}s"
                    + (recordingPath == null ? " 파일 없음" : ""),
                Attachments = recordingPath == null ? Array.Empty<LetterAttachment>()
                    : new[] { Attachment(item.StudentId, item.ResultUid, recordingPath) },
            };
        }).ToList();
    }

    /// <summary>
    /// Builds an anonymous object whose property names come from the item's fields, for example
    /// ResultUid and StudentId.
    /// </summary>
    public static object Body(PortfolioOutboxResult item) => new
    {
        item.ResultUid, item.StudentId, item.BookId, item.StoryId, item.UnitId, item.ChapterNo,
        item.Level, item.DurationSec, item.RecordedAt,
    };

    /// <summary>녹음 파일 첨부 1건.</summary>
    public static LetterAttachment Attachment(long studentId, string uid, string path) => new(
        path, RecordingRoute,
        new Dictionary<string, string>
        {
            ["studentId"] = studentId.ToString(),
            ["resultUid"] = uid,
        },
        "포트폴리오 uid=" + uid);

    /// <summary>
    /// The cast only holds because TakeAsync stores item.ResultId in Tag.
    /// </summary>
    public Task AcceptedAsync(ResultLetter letter, JsonElement reply)
        => _dataDb.MarkPortfolioResultSentAsync((long)letter.Tag);

    /// <summary>
    /// A rejected row is not deleted; its sync state in the "result_id" column is set to Failed.
    /// </summary>
    public Task RejectedAsync(ResultLetter letter)
        => _dataDb.SetSyncStateAsync(Table, "result_id", (long)letter.Tag, SyncState.Failed);

    /// <summary>보낸 결과의 녹음 파일을 다시 첨부한다.
    /// 녹음 파일이 없는 보낸 결과는 기록에서 지운다.</summary>
    public async Task<IReadOnlyList<LetterAttachment>> LeftoverAttachmentsAsync()
    {
        // The file list is read once and shared by both loops below.
        var files = _recordings.GetAllFiles();
        var result = new List<LetterAttachment>();
        foreach (var (studentId, _, uid, path) in files)
        {
            var row = await _dataDb.GetPortfolioResultByUidAsync(uid);
            // Recordings whose uid has no row, or whose row is not yet sent, are skipped here.
            // Unsent rows still get their file through TakeAsync.
            if (row is { IsSent: 1 })
            {
                result.Add(Attachment(studentId, uid, path));
            }
        }

        foreach (var sent in await _dataDb.GetSentPortfolioResultsAsync())
        {
            // A sent row is removed only if no listed file carries its uid. Recording files
            // themselves are never deleted here.
            if (files.All(f => f.ResultUid != sent.ResultUid))
            {
                await _dataDb.DeletePortfolioResultAsync(sent.ResultId);
            }
        }

        return result;
    }
}
