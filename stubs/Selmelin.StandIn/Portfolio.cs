// Local stand-in for the academy mini server's portfolio routes (PortfolioApiClient): the rows are
// the /api/portfolio letters and /api/portfolio/recording files the program sent, with the shares
// and claps set through these routes.
using System.Text.Json.Nodes;

namespace Selmelin.StandIn;

public static class Portfolio
{
    const long CapBytes = 524288000L;
    const string RecordingRoute = "/api/portfolio/recording";

    static int YmOf(DateTime d) => d.Year * 100 + d.Month;

    public static void MapPortfolio(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();

        IEnumerable<Letter> Rows() => store.Letters.Where(l => l.Module == "PORTFOLIO");

        Upload? AudioOf(Letter l) => store.Uploads.LastOrDefault(u => u.Route == RecordingRoute && u.Field("resultUid") == l.Uid);

        DateTime RecordedAt(Letter l) => J.Date(l.Body, "recordedAt") ?? l.ReceivedAt;

        object Row(Letter l) => new
        {
            resultId = l.Id,
            resultUid = l.Uid,
            studentId = l.StudentId,
            studentName = J.Str(store.Student(l.StudentId), "name") ?? "",
            bookId = J.Int(l.Body, "bookId") ?? 0,
            storyId = J.Int(l.Body, "storyId") ?? 0,
            unitId = J.Int(l.Body, "unitId") ?? 0,
            chapterNo = J.Int(l.Body, "chapterNo") ?? 0,
            level = J.Int(l.Body, "level") ?? 0,
            durationSec = J.Int(l.Body, "durationSec") ?? 0,
            recordedAt = RecordedAt(l).ToString("yyyy-MM-dd HH:mm:ss"),
            isShared = l.IsShared,
            sharedAt = l.SharedAt?.ToString("yyyy-MM-dd HH:mm:ss"),
            hasAudio = AudioOf(l) is not null,
            clapCount = store.Claps.Count(c => c.ResultId == l.Id),
        };

        app.MapGet("/api/portfolio/mine/{studentId:int}", (int studentId) =>
        {
            lock (store.Gate)
            {
                var mine = Rows().Where(l => l.StudentId == studentId).OrderBy(RecordedAt).ToList();
                return Results.Json(new
                {
                    rows = mine.Select(Row).ToList(),
                    usedBytes = mine.Sum(l => (long)(AudioOf(l)?.Bytes.Length ?? 0)),
                    capBytes = CapBytes,
                });
            }
        });

        app.MapGet("/api/portfolio/history/{studentId:int}", (int studentId) =>
        {
            lock (store.Gate)
                return Results.Json(new { rows = Rows().Where(l => l.StudentId == studentId).OrderByDescending(RecordedAt).Select(Row).ToList() });
        });

        app.MapGet("/api/portfolio/contest/{studentId:int}", (int studentId) =>
        {
            lock (store.Gate)
            {
                var ym = YmOf(DateTime.Today);
                var awardYm = YmOf(DateTime.Today.AddMonths(-1));
                var shared = Rows().Where(l => l.IsShared && l.SharedAt is { } at).ToList();
                var awards = shared.Where(l => YmOf(l.SharedAt!.Value) == awardYm)
                    .Select(l => (Letter: l, Claps: store.Claps.Count(c => c.ResultId == l.Id)))
                    .Where(x => x.Claps > 0)
                    .OrderByDescending(x => x.Claps).ThenBy(x => x.Letter.SharedAt).Take(3)
                    .Select((x, i) => new
                    {
                        rank = i + 1,
                        resultId = x.Letter.Id,
                        studentId = x.Letter.StudentId,
                        studentName = J.Str(store.Student(x.Letter.StudentId), "name") ?? "",
                        bookId = J.Int(x.Letter.Body, "bookId") ?? 0,
                        storyId = J.Int(x.Letter.Body, "storyId") ?? 0,
                        chapterNo = J.Int(x.Letter.Body, "chapterNo") ?? 0,
                        recordedAt = RecordedAt(x.Letter).ToString("yyyy-MM-dd HH:mm:ss"),
                        clapCount = x.Claps,
                    }).ToList();
                return Results.Json(new
                {
                    ym,
                    rows = shared.Where(l => YmOf(l.SharedAt!.Value) == ym).OrderByDescending(l => l.SharedAt).Select(Row).ToList(),
                    awardYm,
                    awards,
                });
            }
        });

        app.MapPost("/api/portfolio/share", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var row = Rows().FirstOrDefault(l => l.Id == J.Long(body, "resultId") && l.StudentId == J.Int(body, "studentId"));
                if (row is null) return Results.NotFound();
                row.IsShared = J.Bool(body, "isShared");
                row.SharedAt = row.IsShared ? DateTime.Now : null;
                return Results.Json(new { success = true });
            }
        });

        app.MapPost("/api/portfolio/clap", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var resultId = J.Long(body, "resultId") ?? 0;
                var studentId = J.Int(body, "studentId") ?? 0;
                if (!Rows().Any(l => l.Id == resultId && l.IsShared) || store.Student(studentId) is null) return Results.NotFound();
                if (J.Bool(body, "isOn")) store.Claps.Add((studentId, resultId));
                else store.Claps.Remove((studentId, resultId));
                return Results.Json(new { success = true, clapCount = store.Claps.Count(c => c.ResultId == resultId) });
            }
        });

        app.MapPost("/api/portfolio/delete", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var row = Rows().FirstOrDefault(l => l.Id == J.Long(body, "resultId") && l.StudentId == J.Int(body, "studentId"));
                if (row is null) return Results.NotFound();
                store.Letters.Remove(row);
                store.Uploads.RemoveAll(u => u.Route == RecordingRoute && u.Field("resultUid") == row.Uid);
                store.Claps.RemoveWhere(c => c.ResultId == row.Id);
                return Results.Json(new { success = true });
            }
        });

        app.MapGet("/api/portfolio/audio/{studentId:int}/{resultId:long}", (int studentId, long resultId) =>
        {
            lock (store.Gate)
            {
                var row = Rows().FirstOrDefault(l => l.Id == resultId && l.StudentId == studentId);
                return row is not null && AudioOf(row) is { } a ? Results.File(a.Bytes, a.ContentType) : Results.NotFound();
            }
        });

        app.MapGet("/api/portfolio/shared/{resultId:long}/audio", (long resultId) =>
        {
            lock (store.Gate)
            {
                var row = Rows().FirstOrDefault(l => l.Id == resultId && l.IsShared);
                return row is not null && AudioOf(row) is { } a ? Results.File(a.Bytes, a.ContentType) : Results.NotFound();
            }
        });
    }
}
