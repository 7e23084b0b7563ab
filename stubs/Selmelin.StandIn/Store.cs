// Local stand-in for the academy's servers: everything they are sent is kept here, in memory,
// and every answer is read back from it. Academies, students, books and the like come from Data/seed.json.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selmelin.StandIn;

public sealed class Store
{
    public object Gate { get; } = new();

    public JsonObject Lock { get; set; }
    public List<JsonObject> Academies { get; }
    public List<JsonObject> Students { get; }
    public List<JsonObject> AppVersions { get; }
    public List<JsonObject> Books { get; }
    public List<JsonObject> Notices { get; }
    public List<JsonObject> PointPolicy { get; }
    public List<JsonObject> PointReasons { get; }

    /// <summary>Lists the client reads but only the academy's own staff write (teacher judgments, plans, shelves).</summary>
    public Dictionary<string, List<JsonObject>> Desk { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<Letter> Letters { get; } = [];
    public List<Upload> Uploads { get; } = [];
    public List<PointLog> PointLogs { get; } = [];
    public Dictionary<long, JsonObject> Sessions { get; } = [];
    public List<JsonObject> BookOrders { get; } = [];
    public HashSet<(string Code, int NoticeId)> NoticesRead { get; } = [];
    public List<JsonObject> Inquiries { get; } = [];
    public HashSet<(int StudentId, long ResultId)> Claps { get; } = [];
    public List<JsonObject> ClientErrors { get; } = [];
    public List<JsonObject> UpdateReports { get; } = [];
    public Dictionary<string, JsonObject> HomeworkResults { get; } = [];
    public List<JsonObject> LevelMoveAcks { get; } = [];

    long _nextId = 1000;
    public long NextId() => ++_nextId;

    Store(JsonObject seed)
    {
        Lock = seed["lock"]!.AsObject();
        Academies = List(seed, "academies");
        Students = List(seed, "students");
        AppVersions = List(seed, "appVersions");
        Books = List(seed, "books");
        Notices = List(seed, "notices");
        PointPolicy = List(seed, "pointPolicy");
        PointReasons = List(seed, "pointReasons");
        if (seed["desk"] is JsonObject desk)
            foreach (var (name, rows) in desk)
                Desk[name] = rows!.AsArray().Select(r => r!.AsObject()).ToList();
    }

    public static Store Load(string dataDir)
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "seed.json")))!.AsObject();
        return new Store(seed);
    }

    static List<JsonObject> List(JsonObject seed, string name)
        => seed[name] is JsonArray a ? a.Select(n => n!.AsObject()).ToList() : [];

    public List<JsonObject> DeskOf(string name)
    {
        if (!Desk.TryGetValue(name, out var rows)) Desk[name] = rows = [];
        return rows;
    }

    public JsonObject? Academy(string? code)
        => Academies.FirstOrDefault(a => string.Equals(J.Str(a, "code"), code?.Trim(), StringComparison.OrdinalIgnoreCase));

    public JsonObject? Student(int studentId) => Students.FirstOrDefault(s => J.Int(s, "studentId") == studentId);
}

/// <summary>One result letter as the program sent it. A letter sent again under the same uid replaces the earlier one.</summary>
public sealed class Letter
{
    public long Id { get; init; }
    public required string Route { get; init; }
    public required string Module { get; init; }
    public required string Uid { get; set; }
    public int StudentId { get; set; }
    public required JsonObject Body { get; set; }
    public DateTime ReceivedAt { get; set; }
    public bool IsShared { get; set; }
    public DateTime? SharedAt { get; set; }
    public int AwardedPoints { get; set; }
}

/// <summary>A file sent with multipart form fields (recordings).</summary>
public sealed record Upload(string Route, Dictionary<string, string> Fields, string FileName, string ContentType, byte[] Bytes)
{
    public string? Field(string name) => Fields.FirstOrDefault(f => J.Norm(f.Key) == J.Norm(name)).Value;
}

public sealed record PointLog(long LogId, int StudentId, string PointType, int Points, string AreaCode,
    string RuleCode, string ReasonText, string? TeacherName, DateTime CreatedAt)
{
    public int Ym => CreatedAt.Year * 100 + CreatedAt.Month;
}

/// <summary>Field reading that tolerates both snake_case and camelCase/PascalCase names, as the clients send both.</summary>
public static class J
{
    public static string Norm(string name) => name.Replace("_", "").ToLowerInvariant();

    public static JsonNode? Get(JsonObject? o, params string[] names)
    {
        if (o is null) return null;
        foreach (var name in names)
        {
            var n = Norm(name);
            foreach (var (key, value) in o)
                if (Norm(key) == n && value is not null) return value;
        }
        // Letters may carry their fields in a head or body object.
        foreach (var inner in new[] { "head", "body" })
            if (o[inner] is JsonObject child && Get(child, names) is { } found) return found;
        return null;
    }

    public static string? Str(JsonObject? o, params string[] names) => Get(o, names) switch
    {
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v => v.ToJsonString(),
        _ => null,
    };

    public static long? Long(JsonObject? o, params string[] names) => Get(o, names) switch
    {
        JsonValue v when v.TryGetValue<long>(out var l) => l,
        JsonValue v when v.TryGetValue<double>(out var d) => (long)d,
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? 1 : 0,
        JsonValue v when v.TryGetValue<string>(out var s) && long.TryParse(s, out var p) => p,
        _ => null,
    };

    public static int? Int(JsonObject? o, params string[] names) => (int?)Long(o, names);

    public static bool Bool(JsonObject? o, params string[] names) => Get(o, names) switch
    {
        JsonValue v when v.TryGetValue<bool>(out var b) => b,
        JsonValue v when v.TryGetValue<long>(out var l) => l != 0,
        JsonValue v when v.TryGetValue<string>(out var s) => s is "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    public static JsonArray Arr(JsonObject? o, params string[] names) => Get(o, names) as JsonArray ?? [];

    public static DateTime? Date(JsonObject? o, params string[] names)
        => DateTime.TryParse(Str(o, names), out var d) ? d : null;

    public static JsonNode? Copy(JsonNode? n) => n?.DeepClone();

    /// <summary>Compares dotted versions ("1.0.10" &gt; "1.0.9"); missing parts count as 0.</summary>
    public static int CompareVersions(string? a, string? b)
    {
        var x = (a ?? "").Split('.');
        var y = (b ?? "").Split('.');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var p = i < x.Length && int.TryParse(x[i], out var xi) ? xi : 0;
            var q = i < y.Length && int.TryParse(y[i], out var yi) ? yi : 0;
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }

    /// <summary>Answer comparison for the plain scorers: case, spacing and end punctuation do not count.</summary>
    public static string Plain(string? s)
        => string.Join(' ', (s ?? "").Trim().TrimEnd('.', '!', '?').ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
