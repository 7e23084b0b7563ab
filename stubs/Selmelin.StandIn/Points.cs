// Local stand-in for the academy mini server's points routes (PointsApiClient): points come from
// teacher grants and from finished results under the policy in Data/seed.json, and every answer
// (summary, months, log, ranks, awards) is counted from the kept point log.
using System.Text.Json.Nodes;

namespace Selmelin.StandIn;

public static class Points
{
    static int ThisYm => DateTime.Today.Year * 100 + DateTime.Today.Month;

    static int PrevYm(int ym) => ym % 100 == 1 ? (ym / 100 - 1) * 100 + 12 : ym - 1;

    /// <summary>Points for a finished result, once per result: the policy row of its module that covers its inning.</summary>
    public static int AwardFor(Store store, Letter letter)
    {
        if (letter.AwardedPoints > 0 || !ResultRoutes.IsCompleted(letter) || store.Student(letter.StudentId) is null)
            return letter.AwardedPoints;
        var inning = J.Int(letter.Body, "inning") ?? 1;
        var rule = store.PointPolicy.FirstOrDefault(p => J.Str(p, "areaCode") == letter.Module
            && (J.Int(p, "fromAttempt") ?? 1) <= inning && (J.Int(p, "toAttempt") is not { } to || inning <= to));
        if (rule is null) return 0;
        var points = J.Int(rule, "points") ?? 0;
        store.PointLogs.Add(new PointLog(store.NextId(), letter.StudentId, "GRANT", points, letter.Module,
            J.Str(rule, "ruleCode") ?? "", J.Str(rule, "description") ?? "", null, DateTime.Now));
        letter.AwardedPoints = points;
        return points;
    }

    public static void MapPoints(this WebApplication app, string photoDir)
    {
        var store = app.Services.GetRequiredService<Store>();

        string? PhotoOf(int studentId) => new[] { ".jpg", ".png" }
            .Select(ext => Path.Combine(photoDir, studentId + ext)).FirstOrDefault(File.Exists);

        int Sum(int studentId, int ym) => store.PointLogs.Where(l => l.StudentId == studentId && (ym == 0 || l.Ym == ym)).Sum(l => l.Points);

        object Ranks(IEnumerable<JsonObject> students, int ym, int me, string scope, int classId, string className) => new
        {
            ym,
            scope,
            classId,
            className,
            isAwarded = ym < ThisYm,
            rows = students
                .Select(s => (S: s, Id: J.Int(s, "studentId") ?? 0))
                .Select(x => (x.S, x.Id, Points: Sum(x.Id, ym)))
                .OrderByDescending(x => x.Points).ThenBy(x => x.Id)
                .Select((x, i) => new
                {
                    rank = i + 1,
                    studentId = x.Id,
                    classId = J.Int(x.S, "classId") ?? 0,
                    studentName = J.Str(x.S, "name") ?? "",
                    className = J.Str(x.S, "className") ?? "",
                    points = x.Points,
                    isMe = x.Id == me,
                    hasPhoto = PhotoOf(x.Id) is not null,
                }).ToList(),
        };

        app.MapGet("/api/points/summary/{studentId:int}", (int studentId) =>
        {
            lock (store.Gate)
            {
                if (store.Student(studentId) is null) return Results.NotFound();
                return Results.Json(new
                {
                    studentId,
                    totalPoints = Sum(studentId, 0),
                    monthPoints = Sum(studentId, ThisYm),
                    ym = ThisYm,
                    prevMonthPoints = Sum(studentId, PrevYm(ThisYm)),
                });
            }
        });

        app.MapGet("/api/points/months/{studentId:int}", (int studentId) =>
        {
            lock (store.Gate)
                return Results.Json(store.PointLogs.Where(l => l.StudentId == studentId).GroupBy(l => l.Ym)
                    .OrderByDescending(g => g.Key).Select(g => new { ym = g.Key, points = g.Sum(l => l.Points) }).ToList());
        });

        app.MapGet("/api/points/log/{studentId:int}", (int studentId, int? ym) =>
        {
            lock (store.Gate)
                return Results.Json(store.PointLogs
                    .Where(l => l.StudentId == studentId && (ym is null or 0 || l.Ym == ym))
                    .OrderByDescending(l => l.CreatedAt)
                    .Select(l => new
                    {
                        logId = l.LogId,
                        pointType = l.PointType,
                        points = l.Points,
                        areaCode = l.AreaCode,
                        ruleCode = l.RuleCode,
                        reasonText = l.ReasonText,
                        teacherName = l.TeacherName,
                        createdAt = l.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    }).ToList());
        });

        app.MapGet("/api/points/rank/class/{studentId:int}", (int studentId, int? ym) =>
        {
            lock (store.Gate)
            {
                if (store.Student(studentId) is not { } me) return Results.NotFound();
                var classId = J.Int(me, "classId") ?? 0;
                var mates = store.Students.Where(s => J.Int(s, "classId") == classId);
                return Results.Json(Ranks(mates, ym is null or 0 ? ThisYm : ym.Value, studentId, "class", classId, J.Str(me, "className") ?? ""));
            }
        });

        app.MapGet("/api/points/rank/academy", (int? ym, int? studentId) =>
        {
            lock (store.Gate)
                return Results.Json(Ranks(store.Students, ym is null or 0 ? ThisYm : ym.Value, studentId ?? 0, "all", 0, ""));
        });

        app.MapGet("/api/points/awards", (int? months) =>
        {
            lock (store.Gate)
            {
                var awards = new List<object>();
                var ym = ThisYm;
                for (var i = 0; i < (months ?? 12); i++)
                {
                    ym = PrevYm(ym);
                    var groups = store.Students.GroupBy(s => (Id: J.Int(s, "classId") ?? 0, Name: J.Str(s, "className") ?? ""))
                        .Select(g => (Scope: "class", g.Key.Id, g.Key.Name, Students: g.ToList()))
                        .Append((Scope: "all", Id: 0, Name: "", Students: store.Students));
                    foreach (var (scope, classId, className, students) in groups)
                    {
                        var top = students.Select(s => (S: s, Id: J.Int(s, "studentId") ?? 0))
                            .Select(x => (x.S, x.Id, Points: Sum(x.Id, ym)))
                            .Where(x => x.Points > 0)
                            .OrderByDescending(x => x.Points).ThenBy(x => x.Id).Take(3);
                        awards.AddRange(top.Select((x, r) => (object)new
                        {
                            ym,
                            scope,
                            classId,
                            className,
                            rank = r + 1,
                            studentId = x.Id,
                            studentName = J.Str(x.S, "name") ?? "",
                            points = x.Points,
                            hasPhoto = PhotoOf(x.Id) is not null,
                        }));
                    }
                }
                return Results.Json(awards);
            }
        });

        app.MapGet("/api/points/policy", () =>
        {
            lock (store.Gate) return Results.Json(store.PointPolicy.Select(p => p.DeepClone()).ToList());
        });

        app.MapGet("/api/points/photo/{studentId:int}", (int studentId) =>
            PhotoOf(studentId) is { } file ? Results.File(file, file.EndsWith(".png") ? "image/png" : "image/jpeg") : Results.NotFound());

        app.MapPost("/api/points/grant", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var points = J.Int(body, "points") ?? 0;
                if (points == 0) return Results.BadRequest(new { message = "points must not be 0" });
                var ids = J.Arr(body, "studentIds").Select(n => (int)(n?.GetValue<long>() ?? 0)).ToList();
                if (ids.Count == 0 && J.Int(body, "classId") is > 0 and var classId)
                    ids = store.Students.Where(s => J.Int(s, "classId") == classId).Select(s => J.Int(s, "studentId") ?? 0).ToList();
                ids = ids.Distinct().Where(id => store.Student(id) is not null).ToList();
                if (ids.Count == 0) return Results.BadRequest(new { message = "no known student" });
                var reason = store.PointReasons.FirstOrDefault(r => J.Int(r, "reasonId") == J.Int(body, "reasonId"));
                var reasonText = J.Str(body, "reasonText") is { Length: > 0 } t ? t : J.Str(reason, "reasonText") ?? "";
                int total = 0, clipped = 0;
                foreach (var id in ids)
                {
                    var applied = points;
                    // A penalty takes no student below zero.
                    if (points < 0 && Sum(id, 0) + points < 0)
                    {
                        applied = -Sum(id, 0);
                        clipped++;
                    }
                    if (applied == 0) continue;
                    store.PointLogs.Add(new PointLog(store.NextId(), id, applied > 0 ? "GRANT" : "PENALTY", applied,
                        "TEACHER", reason is null ? "" : $"REASON_{J.Int(reason, "reasonId")}", reasonText, null, DateTime.Now));
                    total += applied;
                }
                return Results.Json(new { studentCount = ids.Count, totalApplied = total, clippedCount = clipped });
            }
        });

        app.MapGet("/api/points/reasons", (bool? all) =>
        {
            lock (store.Gate)
                return Results.Json(store.PointReasons.Where(r => all == true || J.Bool(r, "isActive"))
                    .OrderBy(r => J.Int(r, "sortOrder")).Select(r => r.DeepClone()).ToList());
        });

        app.MapPost("/api/points/reasons", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (string.IsNullOrWhiteSpace(J.Str(body, "reasonText"))) return Results.BadRequest(new { message = "reasonText is empty" });
                var row = Reason(body, (int)store.NextId());
                store.PointReasons.Add(row);
                return Results.Json(row.DeepClone());
            }
        });

        app.MapPut("/api/points/reasons/{reasonId:int}", (int reasonId, JsonObject body) =>
        {
            lock (store.Gate)
            {
                var i = store.PointReasons.FindIndex(r => J.Int(r, "reasonId") == reasonId);
                if (i < 0) return Results.NotFound(new { message = $"reason {reasonId} not found" });
                if (string.IsNullOrWhiteSpace(J.Str(body, "reasonText"))) return Results.BadRequest(new { message = "reasonText is empty" });
                store.PointReasons[i] = Reason(body, reasonId);
                return Results.Json(store.PointReasons[i].DeepClone());
            }
        });

        app.MapDelete("/api/points/reasons/{reasonId:int}", (int reasonId) =>
        {
            lock (store.Gate)
                return store.PointReasons.RemoveAll(r => J.Int(r, "reasonId") == reasonId) > 0
                    ? Results.Json(new { success = true })
                    : Results.NotFound(new { message = $"reason {reasonId} not found" });
        });
    }

    static JsonObject Reason(JsonObject body, int id) => new()
    {
        ["reasonId"] = id,
        ["reasonText"] = J.Str(body, "reasonText"),
        ["points"] = J.Int(body, "points") ?? 0,
        ["sortOrder"] = J.Int(body, "sortOrder") ?? 0,
        ["isActive"] = J.Get(body, "isActive") is null || J.Bool(body, "isActive"),
    };
}
