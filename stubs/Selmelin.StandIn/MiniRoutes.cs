// Local stand-in for the academy's mini server (MiniServerBaseUrl): login, location check,
// academy lock, media, learning sessions, level-move acks, the teacher's desk lists and the /hubs/ping hub.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace Selmelin.StandIn;

public sealed class PingHub : Hub;

public static class MiniRoutes
{
    public static void MapMini(this WebApplication app, string mediaDir)
    {
        var store = app.Services.GetRequiredService<Store>();

        app.MapPost("/api/auth/login", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code")?.Trim();
                var s = store.Students.FirstOrDefault(s =>
                    string.Equals(J.Str(s, "studentCode"), code, StringComparison.OrdinalIgnoreCase));
                if (s is null) return Results.Unauthorized();
                var token = Guid.NewGuid().ToString("N");
                var studentId = J.Int(s, "studentId") ?? 0;
                return Results.Json(new
                {
                    studentId,
                    academyCode = J.Str(s, "academyCode"),
                    studentCode = J.Str(s, "studentCode"),
                    name = J.Str(s, "name"),
                    level = J.Int(s, "level") ?? 0,
                    orientationCompleted = J.Bool(s, "orientationCompleted"),
                    authToken = token,
                    tokenExpiresAt = DateTime.Now.AddHours(12).ToString("yyyy-MM-dd HH:mm:ss"),
                    userLocs = J.Copy(J.Get(s, "userLocs")) ?? new JsonArray(),
                });
            }
        });

        // The location check, made before anyone logs in: answers a device that sends its fingerprint
        // and the code of an academy served here.
        app.MapGet("/api/wordresult/{id:long}", (long id, HttpRequest req) =>
        {
            lock (store.Gate)
                return store.Academy(req.Headers["X-Selmelin-Code"]) is null || string.IsNullOrWhiteSpace(req.Headers["X-Selmelin-Fp"])
                    ? Results.StatusCode(StatusCodes.Status403Forbidden)
                    : Results.Json(new { success = true });
        });

        app.MapGet("/api/academy/lock", () =>
        {
            lock (store.Gate) return Results.Json(store.Lock.DeepClone());
        });
        // Set by the academy's staff (or a test): the lock answers only from what was set here.
        app.MapPost("/api/academy/lock", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var locked = J.Bool(body, "locked");
                store.Lock = new JsonObject
                {
                    ["status"] = J.Str(body, "status") ?? (locked ? "CLOSED" : "OK"),
                    ["locked"] = locked,
                    ["lockedAt"] = locked ? J.Date(body, "lockedAt") ?? DateTime.Now : null,
                    ["warnSilence"] = J.Bool(body, "warnSilence"),
                    ["silentDays"] = J.Int(body, "silentDays") ?? 0,
                    ["silentLockDays"] = J.Int(body, "silentLockDays") ?? 0,
                };
                return Results.Json(store.Lock.DeepClone());
            }
        });

        app.MapGet("/api/media/{**path}", (string path) =>
        {
            var root = Path.GetFullPath(mediaDir);
            var file = Path.GetFullPath(Path.Combine(root, path));
            if (!File.Exists(file) && file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)) file = Path.Combine(root, "silent.mp3");
            if (!file.StartsWith(root, StringComparison.Ordinal) || !File.Exists(file)) return Results.NotFound();
            return Results.File(file, ContentTypeOf(file));
        });

        app.MapPost("/api/learning-session/start", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (store.Student(J.Int(body, "studentId") ?? 0) is null) return Results.NotFound();
                var id = store.NextId();
                var session = body.DeepClone().AsObject();
                session["sessionId"] = id;
                session["startedAt"] = DateTime.Now;
                store.Sessions[id] = session;
                return Results.Json(new { sessionId = id });
            }
        });

        app.MapPost("/api/learning-session/{sessionId:long}/end", (long sessionId, JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (!store.Sessions.TryGetValue(sessionId, out var s)) return Results.NotFound();
                s["endReason"] = J.Str(body, "endReason");
                s["endedAt"] = DateTime.Now;
                return Results.Json(new { success = true });
            }
        });

        app.MapPost("/api/level-move/ack", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (store.Student(J.Int(body, "studentId") ?? 0) is not { } student) return Results.NotFound();
                // The move is done on the device: the next login no longer asks for it.
                foreach (var place in J.Arr(student, "userLocs").OfType<JsonObject>().Where(p => J.Str(p, "moduleName") == J.Str(body, "area")))
                    place["pendingLevelMove"] = 0;
                var ack = body.DeepClone().AsObject();
                ack["ackedAt"] = DateTime.Now;
                store.LevelMoveAcks.Add(ack);
                return Results.Json(new { success = true });
            }
        });

        app.MapPost("/api/client-error", (JsonObject body) => Keep(store, body, "client-error"));
        app.MapPost("/api/client-error/warn-summary", (JsonObject body) => Keep(store, body, "warn-summary"));

        app.MapGet("/api/classroomspotcheck/pending/{studentId:int}", (int studentId) =>
        {
            lock (store.Gate)
                return Results.Json(store.DeskOf("spotchecks")
                    .Where(r => J.Int(r, "studentId") == studentId && !J.Bool(r, "acked"))
                    .Select(r => r.DeepClone()).ToList());
        });

        app.MapPost("/api/classroomspotcheck/ack", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var studentId = J.Int(body, "studentId");
                var ids = J.Arr(body, "spotcheckIds").Select(n => n?.GetValue<long>()).ToHashSet();
                var marked = 0;
                foreach (var r in store.DeskOf("spotchecks").Where(r => J.Int(r, "studentId") == studentId && ids.Contains(J.Long(r, "spotcheckId"))))
                {
                    r["acked"] = true;
                    marked++;
                }
                return Results.Json(new { success = true, marked });
            }
        });

        app.MapGet("/api/vocaphonicsresult/student/{studentId:int}", (int studentId) =>
        {
            lock (store.Gate)
                return Results.Json(store.DeskOf("vocaphonics-corrections")
                    .Where(r => J.Int(r, "studentId") == studentId).Select(r => r.DeepClone()).ToList());
        });

        app.MapGet("/api/students/{studentId:int}/reading-next", (int studentId, int? after) =>
        {
            lock (store.Gate)
            {
                var next = store.DeskOf("reading-plan")
                    .Where(r => J.Int(r, "studentId") == studentId && (J.Int(r, "seq") ?? 0) > (after ?? 0))
                    .MinBy(r => J.Int(r, "seq"));
                return next is null ? Results.NotFound() : Results.Json(next.DeepClone());
            }
        });

        app.MapGet("/api/worksheet-prints/homework-answers/{studentId:int}", (int studentId, string? month) =>
        {
            lock (store.Gate)
            {
                var ym = month ?? DateTime.Today.ToString("yyyy-MM");
                var days = store.DeskOf("homework-answers")
                    .Where(d => J.Int(d, "studentId") == studentId && (J.Str(d, "date") ?? "").StartsWith(ym, StringComparison.Ordinal))
                    .OrderBy(d => J.Str(d, "date"))
                    .Select(d => d.DeepClone()).ToList();
                return Results.Json(new { studentId, month = ym, today = DateTime.Today.ToString("yyyy-MM-dd"), days });
            }
        });

        app.MapGet("/api/library/shelf", () =>
        {
            lock (store.Gate)
            {
                var books = store.DeskOf("library-books").Select(p => p["book"] as JsonObject).OfType<JsonObject>()
                    .Where(b => (J.Int(b, "isActive") ?? 1) == 1)
                    .Select(b => new
                    {
                        bookId = J.Int(b, "bookId") ?? 0,
                        rev = J.Int(b, "rev") ?? 0,
                        level = J.Int(b, "level") ?? 0,
                        shelfId = J.Int(b, "shelfId") ?? 0,
                        form = J.Str(b, "form") ?? "",
                        bookKind = J.Str(b, "bookKind") ?? "NONFICTION",
                        title = J.Str(b, "title") ?? "",
                        titleKor = J.Str(b, "titleKor") ?? "",
                        imageUrl = J.Str(b, "imageUrl"),
                        sentenceCount = store.DeskOf("library-books")
                            .First(p => p["book"] == b)["sentences"]?.AsArray().Count ?? 0,
                    }).ToList();
                return Results.Json(new
                {
                    branches = store.DeskOf("library-branches").Select(r => r.DeepClone()).ToList(),
                    shelves = store.DeskOf("library-shelves").Select(r => r.DeepClone()).ToList(),
                    books,
                });
            }
        });

        app.MapGet("/api/library/book/{bookId:int}", (int bookId) =>
        {
            lock (store.Gate)
            {
                var p = store.DeskOf("library-books").LastOrDefault(p => J.Int(p["book"] as JsonObject, "bookId") == bookId);
                return p is null ? Results.NotFound() : Results.Json(p.DeepClone());
            }
        });

        app.MapHub<PingHub>("/hubs/ping");
    }

    static IResult Keep(Store store, JsonObject body, string kind)
    {
        lock (store.Gate)
        {
            var row = body.DeepClone().AsObject();
            row["kind"] = kind;
            row["receivedAt"] = DateTime.Now;
            store.ClientErrors.Add(row);
        }
        return Results.Json(new { success = true });
    }

    static string ContentTypeOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".pdf" => "application/pdf",
        ".mp4" => "video/mp4",
        _ => "application/octet-stream",
    };
}
