// Local stand-in for the academy mini server's result side: keeps the result letters and recordings
// the module outboxes send (a classroom review failure comes as one multipart letter with its recording),
// and answers the record, library and mock-test queries from them. A finished unit moves the student's place
// (the userLocs the login hands out) past it.
using System.Text.Json.Nodes;

namespace Selmelin.StandIn;

public static class ResultRoutes
{
    /// <summary>Result routes of the outboxes and ResultSyncService, and the module each belongs to.</summary>
    static readonly Dictionary<string, string> Modules = new()
    {
        ["/api/wordresult"] = "WORD",
        ["/api/grammarresult"] = "GRAMMAR",
        ["/api/syntaxresult"] = "SYNTAX",
        ["/api/readingresult"] = "READING",
        ["/api/speakingresult"] = "SPEAKING",
        ["/api/writingresult"] = "WRITING",
        ["/api/listeningresult"] = "LISTENING",
        ["/api/libraryresult"] = "LIBRARY",
        ["/api/mocktestresult"] = "READING2",
        ["/api/portfolio"] = "PORTFOLIO",
        ["/api/vocaphonicsresult"] = "VOCAPHONICS",
        ["/api/phonicsresult"] = "PHONICS",
        ["/api/phonicsfinaltest"] = "PHONICS_TEST",
        ["/api/level-test/submit"] = "LEVELTEST",
    };

    const string ReviewRoute = "/api/classroomreview/failure";

    static readonly string[] RecordingRoutes =
    [
        "/api/speakingresult/recording", "/api/portfolio/recording",
        "/api/vocaphonicsresult/recording", "/api/phonicsfinaltest/recording", ReviewRoute,
    ];

    public static void MapResults(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var content = app.Services.GetRequiredService<ContentDb>();

        foreach (var (route, module) in Modules)
            app.MapPost(route, (JsonObject body) =>
            {
                lock (store.Gate)
                {
                    var letter = Keep(store, route, module, body);
                    MovePlace(store, content, letter);
                    var award = Points.AwardFor(store, letter);
                    return Results.Json(new
                    {
                        success = true,
                        resultId = letter.Id,
                        resultUid = letter.Uid,
                        awardedPoints = award,
                        extras = new Dictionary<string, int>
                        {
                            ["played_today"] = store.Letters.Count(l => l.Module == module
                                && l.StudentId == letter.StudentId && l.ReceivedAt.Date == DateTime.Today),
                        },
                    });
                }
            });

        foreach (var route in RecordingRoutes)
            app.MapPost(route, async (HttpRequest req) =>
            {
                if (!req.HasFormContentType) return Results.BadRequest(new { success = false, message = "multipart form expected" });
                var form = await req.ReadFormAsync();
                var file = form.Files.GetFile("file");
                if (file is null) return Results.BadRequest(new { success = false, message = "file missing" });
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                var fields = form.ToDictionary(f => f.Key, f => f.Value.ToString());
                lock (store.Gate)
                {
                    var upload = new Upload(route, fields, file.FileName, file.ContentType ?? "application/octet-stream", ms.ToArray());
                    // The same file sent again (a leftover attachment) replaces the first copy.
                    store.Uploads.RemoveAll(u => u.Route == route && u.FileName == upload.FileName
                        && u.Fields.OrderBy(f => f.Key).SequenceEqual(fields.OrderBy(f => f.Key)));
                    store.Uploads.Add(upload);
                    if (route == ReviewRoute)
                        Keep(store, route, "CLASSROOM_REVIEW", new JsonObject(fields.Select(f => KeyValuePair.Create(f.Key, (JsonNode?)f.Value))));
                }
                return Results.Json(new { success = true, bytes = ms.Length });
            });

        app.MapGet("/api/results/record/{studentId:int}/units", (int studentId, string? module, int? level, long? unit) =>
        {
            lock (store.Gate)
            {
                var rows = store.Letters
                    .Where(l => l.StudentId == studentId && string.Equals(l.Module, module, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(l => (Level: J.Int(l.Body, "level", "bookLevel", "levelNo") ?? 0, Unit: UnitOf(l)))
                    .Where(g => (level is null or <= 0 || g.Key.Level == level) && (unit is null || g.Key.Unit == unit))
                    .Select(g =>
                    {
                        var last = g.OrderBy(l => l.ReceivedAt).Last().Body;
                        return new
                        {
                            module = module!.ToUpperInvariant(),
                            level = g.Key.Level,
                            unitNo = g.Key.Unit,
                            lastInning = g.Max(l => J.Int(l.Body, "inning") ?? 1),
                            bestScore = g.Max(ScoreOf) ?? 0,
                            completed = g.Any(IsCompleted),
                            writeScore = J.Int(last, "writeScoreFinal"),
                            speakScore = J.Int(last, "speakScoreFinal"),
                        };
                    })
                    .OrderBy(r => r.level).ThenBy(r => r.unitNo).ToList();
                return Results.Json(rows);
            }
        });

        app.MapGet("/api/results/record/{studentId:int}/history", (int studentId, DateTime? from, DateTime? to) =>
        {
            lock (store.Gate)
            {
                var rows = store.Letters
                    .Where(l => l.StudentId == studentId && IsCompleted(l))
                    .Select(l => (Letter: l, At: J.Date(l.Body, "completedAt") ?? l.ReceivedAt))
                    .Where(x => (from is null || x.At.Date >= from.Value.Date) && (to is null || x.At.Date <= to.Value.Date))
                    .OrderByDescending(x => x.At)
                    .Select(x => new
                    {
                        moduleName = x.Letter.Module == "READING2" ? "MOCKTEST" : x.Letter.Module,
                        resultId = x.Letter.Id,
                        unitNo = (int)UnitOf(x.Letter),
                        inning = J.Int(x.Letter.Body, "inning") ?? 1,
                        score = ScoreOf(x.Letter),
                        totalCount = J.Int(x.Letter.Body, "totalCount", "testTotal", "writeTotal") ?? 0,
                        correctCount = J.Int(x.Letter.Body, "correctCount", "testCorrect", "writeCorrect") ?? 0,
                        completedAt = x.At.ToString("yyyy-MM-ddTHH:mm:ss"),
                        isExtra = J.Bool(x.Letter.Body, "isExtra", "isExtraStudy"),
                    }).ToList();
                return Results.Json(rows);
            }
        });

        app.MapGet("/api/results/record/{studentId:int}/syntax-seen", (int studentId) =>
        {
            lock (store.Gate)
            {
                var seen = store.Letters.Where(l => l.StudentId == studentId && l.Module == "SYNTAX")
                    .SelectMany(l => J.Arr(l.Body, "logs").OfType<JsonObject>())
                    .Where(g => J.Int(g, "sentenceId") is not null)
                    .GroupBy(g => J.Int(g, "sentenceId")!.Value)
                    .Select(g => new { sentenceId = g.Key, lastSeen = g.Max(x => J.Str(x, "answeredAt")) })
                    .OrderBy(r => r.sentenceId).ToList();
                return Results.Json(seen);
            }
        });

        app.MapGet("/api/libraryresult/records/{studentId:int}", (int studentId) =>
        {
            lock (store.Gate)
            {
                var books = store.Letters.Where(l => l.StudentId == studentId && l.Module == "LIBRARY")
                    .GroupBy(l => J.Int(l.Body, "bookId") ?? 0)
                    .Select(g => g.OrderBy(l => l.ReceivedAt).Last().Body)
                    .Select(b => new
                    {
                        bookId = J.Int(b, "bookId") ?? 0,
                        bookRev = J.Int(b, "bookRev") ?? 0,
                        bookLevel = J.Int(b, "bookLevel") ?? 0,
                        resultUid = J.Str(b, "uid") ?? "",
                        lastStepNo = J.Int(b, "lastStepNo") ?? 0,
                        isCompleted = J.Bool(b, "isCompleted"),
                        steps = J.Arr(b, "steps").OfType<JsonObject>().Select(s => new
                        {
                            stepCode = J.Str(s, "stepCode") ?? "",
                            bestScore = J.Int(s, "bestScore"),
                            tries = J.Int(s, "tries") ?? 0,
                            logs = Logs(J.Arr(s, "logs"), J.Str(s, "stepCode")),
                        }).ToList(),
                    }).ToList();
                var assigned = store.DeskOf("library-assignments")
                    .Where(a => J.Int(a, "studentId") == studentId)
                    .Select(a => J.Int(a, "bookId") ?? 0).Distinct().ToList();
                return Results.Json(new { books, assignedBookIds = assigned });
            }
        });

        app.MapGet("/api/mocktestresult/records/{studentId:int}", (int studentId, int? levelNo) =>
        {
            lock (store.Gate)
            {
                var days = store.Letters.Where(l => l.StudentId == studentId && l.Module == "READING2"
                        && (levelNo is null || J.Int(l.Body, "levelNo") == levelNo))
                    .GroupBy(l => J.Int(l.Body, "dayNo") ?? 0)
                    .Select(g => g.OrderBy(l => l.ReceivedAt).Last().Body)
                    .Select(b => new
                    {
                        levelNo = J.Int(b, "levelNo") ?? 0,
                        dayNo = J.Int(b, "dayNo") ?? 0,
                        testScore = J.Int(b, "testScore"),
                        testTotal = J.Int(b, "testTotal") ?? 0,
                        testCorrect = J.Int(b, "testCorrect") ?? 0,
                        testSec = J.Int(b, "testSec") ?? 0,
                        lastStepNo = J.Int(b, "lastStepNo") ?? 0,
                        isCompleted = J.Bool(b, "isCompleted"),
                        resultUid = J.Str(b, "resultUid") ?? "",
                        questions = J.Arr(b, "logs").OfType<JsonObject>().Select(q => new
                        {
                            questionId = J.Long(q, "questionId") ?? 0,
                            passageId = J.Long(q, "passageId") ?? 0,
                            myAnswer = J.Int(q, "myAnswer") ?? 0,
                            isCorrect = J.Bool(q, "isCorrect"),
                            solveSec = J.Int(q, "solveSec") ?? 0,
                        }).ToList(),
                        steps = J.Arr(b, "steps").OfType<JsonObject>().Select(s => new
                        {
                            passageId = J.Long(s, "passageId") ?? 0,
                            stepCode = J.Str(s, "stepCode") ?? "",
                            bestScore = J.Int(s, "bestScore"),
                            readSec = J.Int(s, "readSec"),
                            wpm = J.Int(s, "wpm"),
                            tries = J.Int(s, "tries") ?? 0,
                            logs = Logs(J.Arr(s, "stepLogs"), J.Str(s, "stepCode")),
                        }).ToList(),
                    })
                    .OrderBy(d => d.dayNo).ToList();
                return Results.Json(days);
            }
        });
    }

    static Letter Keep(Store store, string route, string module, JsonObject body)
    {
        var uid = J.Str(body, "resultUid", "uid", "resultId") ?? "";
        var studentId = J.Int(body, "studentId") ?? 0;
        var existing = uid.Length > 0 ? store.Letters.FirstOrDefault(l => l.Route == route && l.Uid == uid) : null;
        if (existing is not null)
        {
            existing.Body = body.DeepClone().AsObject();
            existing.StudentId = studentId;
            existing.ReceivedAt = DateTime.Now;
            return existing;
        }
        var id = store.NextId();
        var letter = new Letter
        {
            Id = id,
            Route = route,
            Module = module,
            Uid = uid.Length > 0 ? uid : id.ToString(),
            StudentId = studentId,
            Body = body.DeepClone().AsObject(),
            ReceivedAt = DateTime.Now,
        };
        store.Letters.Add(letter);
        return letter;
    }

    /// <summary>
    /// A finished unit of the day's range (current unit up to pace units on) moves the place past it and stamps it
    /// today; an extra unit or one done again leaves it.
    /// </summary>
    static void MovePlace(Store store, ContentDb content, Letter letter)
    {
        if (!IsCompleted(letter) || J.Bool(letter.Body, "isExtra", "isExtraStudy", "extra")) return;
        var place = J.Arr(store.Student(letter.StudentId), "userLocs").OfType<JsonObject>()
            .FirstOrDefault(p => J.Str(p, "moduleName") == letter.Module);
        if (place is null) return;
        var unit = letter.Module == "SYNTAX" ? content.SyntaxSeqOf(UnitOf(letter)) : UnitOf(letter);
        var current = J.Long(place, "currentUnit") ?? 1;
        if (unit < current || unit >= current + Math.Max(1, J.Int(place, "pace") ?? 1)) return;
        place["currentUnit"] = unit + 1;
        place["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public static long UnitOf(Letter l) => J.Long(l.Body, "unitNo", "unitId", "dayNo", "bookId", "courseId") ?? 0;

    /// <summary>The letter's score; null when it carries none (a library book).</summary>
    public static int? ScoreOf(Letter l)
        => J.Int(l.Body, "scoreFinal", "score", "writeScoreFinal", "testScore", "writeScore");

    public static bool IsCompleted(Letter l)
        => J.Get(l.Body, "isCompleted") is not null ? J.Bool(l.Body, "isCompleted") : J.Str(l.Body, "completedAt") is { Length: > 0 };

    static List<object> Logs(JsonArray logs, string? stepCode) => logs.OfType<JsonObject>().Select(g => (object)new
    {
        stepCode = stepCode ?? "",
        itemNo = J.Int(g, "itemNo") ?? 0,
        itemText = J.Str(g, "itemText") ?? "",
        myAnswer = J.Str(g, "myAnswer"),
        answer = J.Str(g, "answer"),
        isCorrect = J.Get(g, "isCorrect") is null ? (bool?)null : J.Bool(g, "isCorrect"),
        score = J.Int(g, "score"),
        answeredAt = J.Str(g, "answeredAt") ?? "",
        chunks = J.Arr(g, "chunks").OfType<JsonObject>().Select(c => new
        {
            chunkNo = J.Int(c, "chunkNo") ?? 0,
            engText = J.Str(c, "engText") ?? "",
            myAnswer = J.Str(c, "myAnswer"),
            answer = J.Str(c, "answer"),
            score = J.Int(c, "score") ?? 0,
        }).ToList(),
    }).ToList();
}
