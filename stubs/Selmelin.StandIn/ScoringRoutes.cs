// Local stand-in for the academy mini server's scoring endpoints (the GPT scoring of IGptClient,
// the level-test graders, the translation graders). Plain scoring: an answer scores when it matches
// a given answer once case, spacing and end punctuation are set aside. No language model is called.
using System.Text.Json.Nodes;

namespace Selmelin.StandIn;

public static class ScoringRoutes
{
    public static void MapScoring(this WebApplication app)
    {
        app.MapPost("/api/scoring/grade-korean", (JsonObject body) =>
        {
            // The reference Korean is not sent, so a chunk scores when it was answered at all.
            var scores = J.Arr(body, "chunks").OfType<JsonObject>()
                .Select(c => string.IsNullOrWhiteSpace(J.Str(c, "kor")) ? 0 : 100).ToArray();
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

        foreach (var route in new[] { "/api/scoring/library-translation", "/api/scoring/mocktest-translation", "/api/scoring/reading-translation" })
            app.MapPost(route, (JsonObject body) => GradeTranslation(body));
    }

    static IEnumerable<string?> Meanings(string? list) => (list ?? "").Split(',', ';');

    static IResult Score(string? studentAnswer, IEnumerable<string?> accepted)
    {
        var answer = J.Plain(studentAnswer);
        var score = answer.Length > 0 && accepted.Any(a => J.Plain(a) == answer) ? 100 : 0;
        return Results.Json(new { success = true, score, error = "" });
    }

    /// <summary>
    /// Cuts are the chunk indexes where the student split the sentence; each group scores when it
    /// was answered. The reference translation lives in content this server does not hold.
    /// </summary>
    static IResult GradeTranslation(JsonObject body)
    {
        var cuts = J.Arr(body, "cuts").Select(c => (int)(c?.GetValue<long>() ?? 0)).ToList();
        var answers = J.Arr(body, "answers").Select(a => a?.ToString() ?? "").ToList();
        if (answers.Count == 0)
            return Results.Json(new { success = false, error = "no answers" });
        var groups = answers.Select((mine, i) => new
        {
            chunkFrom = i == 0 ? 0 : cuts.ElementAtOrDefault(i - 1),
            chunkTo = i < cuts.Count ? cuts[i] - 1 : -1,
            score = string.IsNullOrWhiteSpace(mine) ? 0 : 100,
            eng = "",
            mine,
            answer = "",
            source = "plain",
        }).ToList();
        return Results.Json(new
        {
            success = true,
            error = "",
            sentenceScore = (int)Math.Round(groups.Average(g => g.score)),
            sameCuts = cuts.Count == answers.Count - 1,
            groups,
        });
    }
}
