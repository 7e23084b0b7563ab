namespace Selmelin.Learning.Syntax.Services;

/// <summary>
/// 배열제시의 문장 "형식"이에요.
///
/// 첫 청크의 낱말(Let's·There be)과 역할(V 로 열리는지, S 가 있는지)을 함께 보고 가려요 —
/// 명령문("Let's learn." 아닌 V 로 여는 문장) · 권유문("Let's learn English.") · There be("There is …")예요.
/// </summary>
public static class SyntaxSentenceForm
{
    /// <summary>형식 칸의 역할 표예요.</summary>
    public const string Role = "F";

    public const string Imperative = "IMPERATIVE";
    public const string Suggestion = "SUGGEST";
    public const string ThereBe = "THERE_BE";

    /// <summary>가려낸 형식이에요 — LeadWord 는 앞머리 낱말(Let's·There), LeadChunk 는 그 낱말이 든 청크 자리예요.</summary>
    public sealed record Form(string Kind, string Label, string? LeadWord, int LeadChunk);

    public static readonly IReadOnlyList<SyntaxChunkKind.Item> Menu = new[]
    {
        new SyntaxChunkKind.Item(Imperative, "명령문", "명령문"),
        new SyntaxChunkKind.Item(Suggestion, "권유문", "권유문"),
        new SyntaxChunkKind.Item(ThereBe, "There be", "There be"),
    };

    /// <summary>형식을 가려내요. 단계가 2 미만이거나 첫 역할이 V 가 아니거나 어느 형식에도 맞지 않으면 평문이에요(null).</summary>
    public static Form? Of(string[] roles, string[] engChunks, int level)
    {
        // Only level 2 and up is classified, and only sentences whose first role is V; anything
        // else is plain (null).
        if (level < 2 || roles.Length == 0 || engChunks.Length == 0 || roles[0] != "V") return null;
        // Splitting on spaces with empty entries removed lets double spaces or padding still yield
        // the lead word; a blank first chunk returns null.
        var first = engChunks[0].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (first.Length == 0) return null;

        // With no subject role the sentence is a command or suggestion; with one, only "There be"
        // qualifies.
        if (!roles.Contains("S"))
        {
            // "Let's" alone as the whole first chunk stays a command, since at least one more word
            // is required.
            if (first.Length > 1 && IsLets(first[0])) return new Form(Suggestion, LabelOf(Suggestion), first[0], 0);
            return new Form(Imperative, LabelOf(Imperative), null, 0);
        }
        if (first.Length > 1 && first[0].Equals("There", StringComparison.OrdinalIgnoreCase)
            && SyntaxChunkKind.BeForms.Contains(first[1].TrimEnd('.', ',')))
            return new Form(ThereBe, LabelOf(ThereBe), first[0], 0);
        return null;
    }

    /// <summary>형식 종류의 머리말이에요 — 메뉴에 없으면 종류 그대로예요.</summary>
    public static string LabelOf(string kind)
        => Menu.FirstOrDefault(x => x.Kind == kind)?.Label ?? kind;

    private static bool IsLets(string word)
        => word.Equals("Let's", StringComparison.OrdinalIgnoreCase)
           || word.Equals("Let’s", StringComparison.OrdinalIgnoreCase);
}
