namespace Selmelin.Learning.Reading.Services;

/// <summary>
/// 읽기 구문의 문장 "형식" — 명령문 · 권유문("Let's …") · There be("There is …").
/// 첫 덩어리의 낱말과 역할(V 로 열리는지, S 가 있는지)을 함께 보고 가린다.
/// </summary>
public static class ReadingSyntaxSentenceForm
{
    /// <summary>형식 칸의 역할 표.</summary>
    public const string Role = "F";

    public const string Imperative = "IMPERATIVE";
    public const string Suggestion = "SUGGEST";
    public const string ThereBe = "THERE_BE";

    /// <summary>가려낸 형식 — LeadWord 는 앞머리 낱말(Let's·There), LeadChunk 는 그 낱말이 든 덩어리 자리.</summary>
    public sealed record Form(string Kind, string Label, string? LeadWord, int LeadChunk);

    public static readonly IReadOnlyList<ReadingSyntaxChunkKind.Item> Menu =
    [
        new(Imperative, "명령문", "명령문"),
        new(Suggestion, "권유문", "권유문"),
        new(ThereBe, "There be", "There be"),
    ];

    /// <summary>단계가 2 미만이거나 첫 역할이 V 가 아니거나 어느 형식에도 맞지 않으면 평문(null).</summary>
    public static Form? Of(string[] roles, string[] engChunks, int level)
    {
        if (level < 2 || roles.Length == 0 || engChunks.Length == 0 || roles[0] != "V") return null;
        var first = engChunks[0].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (first.Length == 0) return null;

        if (!roles.Contains("S"))
        {
            if (first.Length > 1 && IsLets(first[0])) return new Form(Suggestion, LabelOf(Suggestion), first[0], 0);
            return new Form(Imperative, LabelOf(Imperative), null, 0);
        }
        if (first.Length > 1 && first[0].Equals("There", StringComparison.OrdinalIgnoreCase)
            && ReadingSyntaxChunkKind.BeForms.Contains(first[1].TrimEnd('.', ',')))
            return new Form(ThereBe, LabelOf(ThereBe), first[0], 0);
        return null;
    }

    /// <summary>형식 종류의 이름 — 메뉴에 없으면 종류 그대로.</summary>
    public static string LabelOf(string kind) => Menu.FirstOrDefault(x => x.Kind == kind)?.Label ?? kind;

    private static bool IsLets(string word)
        => word.Equals("Let's", StringComparison.OrdinalIgnoreCase)
           || word.Equals("Let’s", StringComparison.OrdinalIgnoreCase);
}
