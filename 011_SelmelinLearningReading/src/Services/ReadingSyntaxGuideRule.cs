/*
 * Decides how the reading guide spaces roles: a level maps to one of four bands, and long roles
 * come from a course's syntax units, found by unit number or by matching a question's role
 * sequence to a known pattern. MatchUnit feeds ForReading, which adds the roles matching stripped
 * off. Every role comparison is ordinal.
 */
using Selmelin.WPF.Common.Models.Content.Syntax;

namespace Selmelin.Learning.Reading.Services;

/// <summary>구문 길잡이 말 단계 — 다리 묶음 4개의 띄워 읽기 규칙을 적용합니다.</summary>
public static class ReadingSyntaxGuideRule
{
    public const int BandCount = 4;

    /// <summary>
    /// Levels of zero or below fall in band 1; level 5 passes the first two arms and lands in band
    /// 3, and anything above 8 is band 4.
    /// </summary>
    public static int BandOf(int level) => level switch { <= 2 => 1, <= 4 => 2, <= 8 => 3, _ => BandCount };

    /// <summary>
    /// Null input yields an empty array; entries are trimmed, uppercased and deduplicated, so " s,
    /// S,v" gives S and V.
    /// </summary>
    public static string[] ParseRoles(string? teachRoles) =>
        (teachRoles ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static x => x.ToUpperInvariant()).Distinct(StringComparer.Ordinal).ToArray();

    public static IReadOnlySet<string> LongRolesFor(IReadOnlyList<SyntaxUnit> courseUnits, int unitNo)
    {
        var unit = courseUnits.OrderBy(static u => u.UnitNo).ToList();
        var result = new HashSet<string>(StringComparer.Ordinal);
        int idx = unit.FindIndex(u => u.UnitNo == unitNo);
        if (idx < 0) return result;

        foreach (var r in ParseRoles(unit[idx].TeachRoles)) result.Add(r);
        // When HasStudy is false for the target unit, only its own roles count.
        if (!SyntaxUnitKind.HasStudy(unit[idx].UnitKind)) return result;

        foreach (var role in unit.SelectMany(static u => ParseRoles(u.TeachRoles)).Distinct(StringComparer.Ordinal))
        {
            // A role starts at the first sorted unit that teaches it and is kept only if every
            // unit strictly between that one and the target passes HasStudy; when it starts at the
            // target, Take gets a negative count, which is empty, so it passes.
            int earlier = unit.FindIndex(u => ParseRoles(u.TeachRoles).Contains(role, StringComparer.Ordinal));
            if (earlier < 0 || earlier > idx) continue;
            if (!unit.Skip(earlier + 1).Take(idx - earlier - 1).Any(u => !SyntaxUnitKind.HasStudy(u.UnitKind))) result.Add(role);
        }
        return result;
    }

    public static ReadingSyntaxGuide For(int level, IReadOnlyList<SyntaxUnit> courseUnits, int unitNo) =>
        new(BandOf(level), LongRolesFor(courseUnits, unitNo), level);

    private static readonly Dictionary<string, (int Level, int UnitNo)> PatternUnits = new(StringComparer.Ordinal)
    {
        ["S V"]    = (1, 1), ["S V SC"] = (1, 5), ["S V O"] = (1, 10), ["S V M"] = (1, 18),
        ["S V M M"] = (1, 24), ["S V O M"] = (1, 26), ["S V O O"] = (2, 35),
        ["V S"]    = (2, 53), ["V S M"] = (2, 54), ["M S V"] = (2, 62), ["M S V SC"] = (2, 62), ["M S V O"] = (2, 62),
    };

    /// <summary>문제가 어느 단계의 무슨 묶음으로 연습한 건지 알아냅니다.</summary>
    public record Match(int Level, int UnitNo, IReadOnlyList<string> Stripped)
    {
        /// <summary>
        /// Level 2, unit 35 gives 235.
        /// </summary>
        public int UnitId => Level * 100 + UnitNo;
    }

    public static IReadOnlyDictionary<string, (int Level, int UnitNo)> KnownPatterns => PatternUnits;

    public static Match MatchUnit(IReadOnlyList<string> roles)
    {
        var seq = roles.Select(static r => r.Trim().ToUpperInvariant()).Where(static r => r.Length > 0).ToList();
        var stripped = new List<string>(seq);
        var tail = new List<string>();
        while (stripped.Count > 0)
        {
            if (PatternUnits.TryGetValue(string.Join(' ', stripped), out var unit))
                return new Match(unit.Level, unit.UnitNo, tail);
            // Only trailing M roles are peeled, one per pass: S V O M M misses, drops one M, then
            // hits S V O M at (1, 26) with tail [M].
            if (stripped[^1] != "M") break;
            tail.Add("M");
            stripped.RemoveAt(stripped.Count - 1);
        }
        // If no pattern fits, including empty input, this falls back to level 1, unit 1, with
        // every distinct role marked as stripped.
        return new Match(1, 1, seq.Distinct(StringComparer.Ordinal).ToList());
    }

    public static ReadingSyntaxGuide ForReading(Match m, IReadOnlyList<SyntaxUnit> courseUnits)
    {
        var longRoles = new HashSet<string>(LongRolesFor(courseUnits, m.UnitNo), StringComparer.Ordinal);
        foreach (var r in m.Stripped) longRoles.Add(r);
        return new ReadingSyntaxGuide(BandOf(m.Level), longRoles, m.Level);
    }
}

/// <summary>구문 길잡이 말 단계의 띄워 읽기 규칙입니다(순수 값 — WPF·XAML 미의존).</summary>
public sealed record ReadingSyntaxGuide(int Band, IReadOnlySet<string> LongRoles, int Level = 1)
{
    public bool IsLong(string role) => LongRoles.Contains(role);

    public bool FromGrade2 => Level >= 2;
    public bool FromGrade3 => Level >= 3;

    public static ReadingSyntaxGuide Band1Long(params string[] roles) =>
        new(1, new HashSet<string>(roles, StringComparer.Ordinal));
}
