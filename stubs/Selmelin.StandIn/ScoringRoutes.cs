// Local stand-in for the academy mini server's scoring endpoints (the GPT scoring of IGptClient,
// the level-test graders, the translation graders). Plain scoring: an answer scores when it matches
// a given answer once case, spacing and end punctuation are set aside. The Korean and translation
// graders take their answers from the served content database and the library books of seed.json,
// for the sentence the client names. No language model is called.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Selmelin.StandIn;

public static class ScoringRoutes
{
    public static void MapScoring(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var content = app.Services.GetRequiredService<ContentDb>();

        // A chunk is named by its sentence (senno) and its English; it scores against that chunk's Korean.
        app.MapPost("/api/scoring/grade-korean", (JsonObject body) =>
        {
            var senno = J.Long(body, "senno") ?? 0;
            var scores = J.Arr(body, "chunks").OfType<JsonObject>()
                .Select(c => Passes(J.Str(c, "kor"), KoreanForms(content, senno, J.Str(c, "eng"))) ? 100 : 0).ToArray();
            return Results.Json(new { success = true, scores });
        });

        app.MapPost("/api/scoring/grade-writing", (JsonObject body) =>
        {
            var answer = J.Plain(J.Str(body, "student_answer"));
            var score = answer.Length > 0 && answer == J.Plain(J.Str(body, "eng_text")) ? 100
                : answer.Length > 0 && answer == J.Plain(J.Str(body, "eng_text2")) ? 50
                : 0;
            return Results.Json(new { success = true, score });
        });

        app.MapPost("/api/scoring/grade-grammar", (JsonObject body) =>
        {
            var accepted = J.Arr(body, "extra_answers").Select(a => a?.ToString())
                .Append(J.Str(body, "main_answer"));
            return Score(J.Str(body, "student_answer"), accepted);
        });

        app.MapPost("/api/scoring/grade-english-word", (JsonObject body)
            => Score(J.Str(body, "student_answer"), [J.Str(body, "answer")]));

        app.MapPost("/api/scoring/grade-word-meaning", (JsonObject body)
            => Score(J.Str(body, "student_answer"), Meanings(J.Str(body, "answer_meaning"))));

        app.MapPost("/api/level-test/grade-word", (JsonObject body) =>
        {
            var accepted = Meanings(J.Str(body, "primaryMeaning"))
                .Concat(J.Arr(body, "allowedMeanings").Select(a => a?.ToString()));
            return Score(J.Str(body, "studentAnswer"), accepted);
        });
        app.MapPost("/api/level-test/grade-grammar", (JsonObject body) => Score(J.Str(body, "studentAnswer"),
            J.Arr(body, "allowedAnswers").Select(a => a?.ToString()).Append(J.Str(body, "primaryAnswer"))));
        app.MapPost("/api/level-test/grade-reading", (JsonObject body)
            => Score(J.Str(body, "studentAnswer"), [J.Str(body, "primaryTranslation")]));

        app.MapPost("/api/scoring/library-translation", (JsonObject body)
            => GradeTranslation(body, LibraryReference(store, J.Long(body, "sentence_id") ?? 0)));
        foreach (var (route, table) in new[] { ("mocktest-translation", "CONTENT_MOCKTEST_SENTENCE"), ("reading-translation", "CONTENT_READING_SENTENCE_LIST") })
            app.MapPost("/api/scoring/" + route, (JsonObject body)
                => GradeTranslation(body, ContentReference(content, table, J.Long(body, "sentence_id") ?? 0)));
    }

    static IEnumerable<string?> Meanings(string? list) => (list ?? "").Split(',', ';');

    static bool Passes(string? studentAnswer, IEnumerable<string?> accepted)
    {
        var answer = J.Plain(studentAnswer);
        return answer.Length > 0 && accepted.Any(a => J.Plain(a) == answer);
    }

    static IResult Score(string? studentAnswer, IEnumerable<string?> accepted)
    {
        var score = Passes(studentAnswer, accepted) ? 100 : 0;
        return Results.Json(new { success = true, score, error = "" });
    }

    /// <summary>A sentence's English chunks, the accepted Korean of each chunk (the shown one first) and its whole Korean.</summary>
    sealed record Reference(string[] Eng, string[][] Kor, string KorText);

    static string[] Slashed(string? chunks)
        => (chunks ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();

    static string[] Strings(JsonArray? a) => (a ?? []).Select(n => n?.ToString() ?? "").ToArray();

    static List<string?[]> Rows(ContentDb content, string sql, long id)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = content.Path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        var rows = new List<string?[]>();
        while (r.Read()) rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i))).ToArray());
        return rows;
    }

    /// <summary>
    /// The Korean accepted for the chunk whose English is <paramref name="eng"/> in syntax, review or
    /// reading-syntax sentence <paramref name="senno"/>: its kor_chunk and the chunk's answer rows, brackets dropped.
    /// </summary>
    static IEnumerable<string> KoreanForms(ContentDb content, long senno, string? eng)
    {
        const string sql = """
            SELECT l.eng_chunk, l.kor_chunk, a.chunk_idx, a.kor_input FROM CONTENT_SYNTAX_LIST l
                LEFT JOIN CONTENT_SYNTAX_KOR_ANSWER a ON a.sentence_id = l.sentence_id WHERE l.sentence_id = $id
            UNION ALL SELECT l.eng_chunk, l.kor_chunk, a.chunk_idx, a.kor_input FROM CONTENT_SYNTAX_REVIEW_LIST l
                LEFT JOIN CONTENT_SYNTAX_REVIEW_ANSWER a ON a.sentence_id = l.sentence_id WHERE l.sentence_id = $id
            UNION ALL SELECT eng_chunk, kor_chunk, NULL, NULL FROM CONTENT_READING_SYNTAX_LIST WHERE sentence_id = $id
            """;
        foreach (var r in Rows(content, sql, senno))
        {
            var idx = Array.FindIndex(Slashed(r[0]), e => J.Plain(e) == J.Plain(eng));
            if (idx < 0) continue;
            if (Slashed(r[1]).ElementAtOrDefault(idx) is { } kor) yield return kor;
            if (r[2] == (idx + 1).ToString()) yield return r[3]!.Replace("[", "").Replace("]", "");
        }
    }

    static Reference? ContentReference(ContentDb content, string table, long id)
    {
        static string[] Json(string? a) => string.IsNullOrEmpty(a) ? [] : JsonSerializer.Deserialize<string[]>(a) ?? [];
        return Rows(content, $"SELECT eng_chunk, kor_chunk, kor_text FROM {table} WHERE sentence_id = $id", id)
            .Select(r => new Reference(Json(r[0]), Json(r[1]).Select(k => new[] { k }).ToArray(), r[2] ?? "")).FirstOrDefault();
    }

    /// <summary>A library book's sentence; its kor_accept, where given, adds accepted forms to each chunk.</summary>
    static Reference? LibraryReference(Store store, long id)
    {
        lock (store.Gate)
        {
            var s = store.DeskOf("library-books").SelectMany(p => J.Arr(p, "sentences")).OfType<JsonObject>()
                .LastOrDefault(s => J.Long(s, "sentenceId") == id);
            if (s is null) return null;
            var accept = J.Arr(s, "kor_accept");
            return new Reference(Strings(J.Arr(s, "eng_chunk")),
                Strings(J.Arr(s, "kor_chunk")).Select((k, i) => Strings(accept.ElementAtOrDefault(i) as JsonArray).Prepend(k).ToArray()).ToArray(),
                J.Str(s, "korText") ?? "");
        }
    }

    /// <summary>
    /// Cuts are the word indexes after which the student split the sentence. Where a cut falls on the
    /// end of a reference chunk, the student's and the reference's groups close together; in between,
    /// the student's pieces and the reference's chunks are each joined and compared as one group.
    /// A group covering the whole sentence may also be answered with the sentence's whole Korean.
    /// </summary>
    static IResult GradeTranslation(JsonObject body, Reference? reference)
    {
        var cuts = J.Arr(body, "cuts").Select(c => (int)(c?.GetValue<long>() ?? 0)).ToList();
        var answers = J.Arr(body, "answers").Select(a => a?.ToString() ?? "").ToList();
        if (answers.Count == 0)
            return Results.Json(new { success = false, error = "no answers" });
        if (reference is null || reference.Eng.Length == 0)
            return Results.Json(new { success = false, error = "no reference for this sentence" });

        var ends = new List<int>();
        var word = -1;
        foreach (var eng in reference.Eng) ends.Add(word += eng.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        var closes = ends.SkipLast(1).Where(cuts.Contains).Append(ends[^1]).ToList();
        var groups = closes.Select((end, g) =>
        {
            var prev = g == 0 ? -1 : closes[g - 1];
            int from = ends.IndexOf(prev) + 1, to = ends.IndexOf(end), piece = cuts.Count(c => c <= prev);
            var forms = Enumerable.Range(from, to - from + 1).Aggregate(new List<string> { "" },
                (acc, i) => acc.SelectMany(p => (reference.Kor.ElementAtOrDefault(i) ?? []).Select(f => (p + " " + f).Trim())).ToList());
            if (from == 0 && to == ends.Count - 1) forms.Insert(0, reference.KorText);
            var mine = string.Join(' ', answers.Skip(piece).Take(cuts.Count(c => c < end) - piece + 1).Select(a => a.Trim()));
            return new
            {
                chunkFrom = from + 1,
                chunkTo = to + 1,
                score = Passes(mine, forms) ? 100 : 0,
                eng = string.Join(' ', reference.Eng[from..(to + 1)]),
                mine,
                answer = forms.FirstOrDefault() ?? "",
                source = "plain",
            };
        }).ToList();
        return Results.Json(new
        {
            success = true,
            error = "",
            sentenceScore = (int)Math.Round(groups.Average(g => g.score)),
            sameCuts = cuts.ToHashSet().SetEquals(ends.SkipLast(1)),
            groups,
        });
    }
}
