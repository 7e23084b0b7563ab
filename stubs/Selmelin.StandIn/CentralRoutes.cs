// Local stand-in for the academy's central server (CentralServerBaseUrl): the routes
// CentralServerApiService posts to. Activation and everything that needs an activated device is refused.
using System.Text.Json.Nodes;

namespace Selmelin.StandIn;

public static class CentralRoutes
{
    public static void MapCentral(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var content = app.Services.GetRequiredService<ContentDb>();

        // No device is ever activated here, so the licence answers all refuse.
        app.MapPost("/api/activate", (JsonObject body) => Results.Json(new
        {
            success = false,
            status = "invalid_code",
            message = "This server activates no device.",
        }));
        app.MapPost("/api/activate/role", (JsonObject body) => Results.Json(new { success = false, status = "not_activated" }));
        app.MapPost("/api/cdn/pass", (JsonObject body) => Results.Json(new
        {
            success = false,
            status = "not_activated",
            query = "",
            expiresAt = (DateTime?)null,
        }));
        app.MapPost("/api/code/issue-student", (JsonObject body) => Results.Unauthorized());

        app.MapPost("/api/academy/status", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (store.Academy(J.Str(body, "code")) is null) return Refused("invalid_code");
                var status = J.Str(store.Lock, "status") ?? "OK";
                return Results.Json(new
                {
                    success = true,
                    status,
                    lockKind = J.Bool(store.Lock, "locked") ? status : "NONE",
                });
            }
        });

        app.MapPost("/api/app/version-check", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var appType = J.Str(body, "appType") ?? "";
                var current = J.Str(body, "currentVersion");
                if (J.Str(body, "lastUpdateResult") is { Length: > 0 })
                    store.UpdateReports.Add(body.DeepClone().AsObject());
                var row = store.AppVersions.FirstOrDefault(v =>
                    string.Equals(J.Str(v, "appType"), appType, StringComparison.OrdinalIgnoreCase));
                if (row is null)
                    return Results.Json(new { known = false, latestVersion = "", updateAvailable = false, forceUpdate = false, downloadUrl = "" });
                var latest = J.Str(row, "latestVersion") ?? "";
                var newer = J.CompareVersions(latest, current) > 0;
                // One shape serves both the central and the mini-server version check.
                return Results.Json(new
                {
                    known = true,
                    latestVersion = latest,
                    updateAvailable = newer,
                    forceUpdate = newer && J.Bool(row, "forceUpdate"),
                    downloadUrl = J.Str(row, "downloadUrl") ?? "",
                    sha256 = J.Str(row, "sha256"),
                    manifestUrl = J.Str(row, "manifestUrl"),
                    manifestSha256 = J.Str(row, "manifestSha256"),
                });
            }
        });

        app.MapPost("/api/content/version-check", (JsonObject body, HttpRequest req) => Results.Json(new
        {
            latestVersion = content.Version,
            updateAvailable = J.CompareVersions(content.Version, J.Str(body, "currentContentVersion")) > 0,
            signedUrl = $"{req.Scheme}://{req.Host}/cdn/content/{ContentDb.FileName}",
            sha256 = content.Sha256,
        }));
        app.MapGet("/cdn/content/" + ContentDb.FileName,
            () => Results.File(content.Path, "application/octet-stream", ContentDb.FileName));

        app.MapPost("/api/books", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (store.Academy(J.Str(body, "code")) is not { } academy) return Refused("invalid_code");
                return Results.Json(new
                {
                    success = true,
                    status = "ok",
                    books = store.Books,
                    defaultAddress = J.Str(academy, "defaultAddress"),
                });
            }
        });

        app.MapPost("/api/book-orders/create", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var lines = new JsonArray();
                var total = 0;
                foreach (var line in J.Arr(body, "lines").OfType<JsonObject>())
                {
                    var book = store.Books.FirstOrDefault(b => J.Int(b, "bookId") == J.Int(line, "bookId"));
                    var qty = J.Int(line, "quantity") ?? 0;
                    if (book is null || qty <= 0)
                        return Results.Json(new { success = false, status = "invalid_line", message = $"book {J.Int(line, "bookId")}" });
                    if (!J.Bool(book, "isInStock"))
                        return Results.Json(new { success = false, status = "out_of_stock", message = J.Str(book, "title") });
                    var price = J.Int(book, "price") ?? 0;
                    total += price * qty;
                    lines.Add(new JsonObject
                    {
                        ["bookId"] = J.Int(book, "bookId"),
                        ["bookTitle"] = J.Str(book, "title"),
                        ["quantity"] = qty,
                        ["unitPrice"] = price,
                    });
                }
                if (lines.Count == 0) return Results.Json(new { success = false, status = "empty", message = "No lines." });
                var id = (int)store.NextId();
                var now = DateTime.Now;
                var order = new JsonObject
                {
                    ["code"] = code,
                    ["orderId"] = id,
                    ["orderNo"] = $"BO-{now:yyyyMMdd}-{id}",
                    ["orderedAt"] = now,
                    ["status"] = "ordered",
                    ["address"] = J.Str(body, "address") ?? "",
                    ["memo"] = J.Str(body, "memo") ?? "",
                    ["totalAmount"] = total,
                    ["updatedAt"] = now,
                    ["lines"] = lines,
                };
                store.BookOrders.Add(order);
                return Results.Json(new { success = true, status = "created", orderNo = J.Str(order, "orderNo"), orderId = id, totalAmount = total });
            }
        });

        app.MapPost("/api/book-orders/list", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var orders = store.BookOrders.Where(o => J.Str(o, "code") == code).OrderByDescending(o => J.Int(o, "orderId"));
                return Results.Json(new { success = true, status = "ok", orders });
            }
        });

        app.MapPost("/api/book-orders/cancel", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var order = store.BookOrders.FirstOrDefault(o => J.Str(o, "code") == code && J.Int(o, "orderId") == J.Int(body, "orderId"));
                if (order is null) return Results.Json(new { success = false, status = "not_found" });
                if (J.Str(order, "status") != "ordered")
                    return Results.Json(new { success = false, status = "not_cancellable", message = J.Str(order, "status") });
                order["status"] = "cancelled";
                order["updatedAt"] = DateTime.Now;
                return Results.Json(new { success = true, status = "cancelled" });
            }
        });

        app.MapPost("/api/notices", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var notices = store.Notices
                    .Where(n => string.Equals(J.Str(n, "academyCode"), code, StringComparison.OrdinalIgnoreCase))
                    .Select(n => new
                    {
                        noticeId = J.Int(n, "noticeId") ?? 0,
                        title = J.Str(n, "title"),
                        body = J.Str(n, "body"),
                        publishedAt = J.Date(n, "publishedAt"),
                        isRead = store.NoticesRead.Contains((code!, J.Int(n, "noticeId") ?? 0)),
                    }).ToList();
                return Results.Json(new { success = true, status = "ok", notices });
            }
        });

        app.MapPost("/api/notices/read", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var id = J.Int(body, "noticeId") ?? 0;
                if (!store.Notices.Any(n => J.Int(n, "noticeId") == id)) return Results.Json(new { success = false, status = "not_found" });
                store.NoticesRead.Add((code!, id));
                return Results.Json(new { success = true, status = "ok" });
            }
        });

        app.MapPost("/api/inquiries", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var id = (int)store.NextId();
                store.Inquiries.Add(new JsonObject
                {
                    ["code"] = code,
                    ["inquiryId"] = id,
                    ["category"] = J.Str(body, "category") ?? "",
                    ["title"] = J.Str(body, "title") ?? "",
                    ["body"] = J.Str(body, "body") ?? "",
                    ["status"] = "open",
                    ["replyBody"] = null,
                    ["repliedAt"] = null,
                    ["createdAt"] = DateTime.Now,
                    ["isReplyRead"] = false,
                });
                return Results.Json(new { success = true, status = "created", inquiryId = id });
            }
        });

        app.MapPost("/api/inquiries/list", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var inquiries = store.Inquiries.Where(i => J.Str(i, "code") == code)
                    .OrderByDescending(i => J.Int(i, "inquiryId")).ToList();
                return Results.Json(new { success = true, status = "ok", inquiries });
            }
        });

        app.MapPost("/api/inquiries/reply-read", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var marked = 0;
                foreach (var i in store.Inquiries.Where(i => J.Str(i, "code") == code && J.Str(i, "replyBody") != null && !J.Bool(i, "isReplyRead")))
                {
                    i["isReplyRead"] = true;
                    marked++;
                }
                return Results.Json(new { success = true, status = "ok", markedCount = marked });
            }
        });

        app.MapPost("/api/backup/list", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var items = store.DeskOf("backups").Where(b => J.Str(b, "code") == code).Select(b => new
                {
                    id = J.Int(b, "id") ?? 0,
                    day = J.Str(b, "day"),
                    uploadedAt = J.Date(b, "uploadedAt"),
                    sizeBytes = J.Long(b, "sizeBytes") ?? 0,
                }).ToList();
                return Results.Json(new { success = true, status = "ok", items });
            }
        });

        app.MapPost("/api/backup/download", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var b = store.DeskOf("backups").FirstOrDefault(b => J.Str(b, "code") == code && J.Int(b, "id") == J.Int(body, "backupId"));
                if (b is null) return Results.Json(new { success = false, status = "not_found", url = "", sizeBytes = 0 });
                return Results.Json(new { success = true, status = "ok", url = J.Str(b, "url") ?? "", sizeBytes = J.Long(b, "sizeBytes") ?? 0 });
            }
        });

        app.MapPost("/api/homework/schedule/pull", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var latest = store.DeskOf("homework-schedule").Where(s => J.Str(s, "code") == code)
                    .MaxBy(s => J.Long(s, "scheduleVersion") ?? 0);
                return Results.Json(new
                {
                    success = true,
                    status = latest is null ? "empty" : "ok",
                    scheduleVersion = latest is null ? 0 : J.Long(latest, "scheduleVersion") ?? 0,
                    payload = J.Copy(latest?["payload"]),
                    updatedAt = J.Date(latest, "updatedAt"),
                });
            }
        });

        app.MapPost("/api/homework/result/push", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var code = J.Str(body, "code");
                if (store.Academy(code) is null) return Refused("invalid_code");
                var accepted = new List<string>();
                var rejected = new List<string>();
                foreach (var item in J.Arr(body, "items").OfType<JsonObject>())
                {
                    var uid = J.Str(item, "resultUid") ?? "";
                    if (uid.Length == 0 || J.Get(item, "payload") is null) { rejected.Add(uid); continue; }
                    store.HomeworkResults[uid] = item.DeepClone().AsObject();
                    accepted.Add(uid);
                }
                return Results.Json(new { success = true, status = "ok", accepted, rejected });
            }
        });
    }

    static IResult Refused(string status) => Results.Json(new { success = false, status });
}
