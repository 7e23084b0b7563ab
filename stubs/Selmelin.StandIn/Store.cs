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
    public Dictionary<string, int> Tokens { get; } = [];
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
