/*
 * Works out per-unit guide settings for syntax lessons and speaks guide lines from cached audio.
 * SyntaxGuideRule maps a learner level to one of four bands and finds which roles count as long
 * for a unit, then packs both into a SyntaxGuide record. SyntaxNarrationKey turns each spoken line
 * into a hashed mp3 path, and LinesOf gathers the distinct Say lines from demo steps.
 * SyntaxNarrator preloads, checks and plays those paths through the audio cache and player.
 */
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Services.System;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Shared.Logging;

namespace Selmelin.Learning.Syntax.Services;

public static class SyntaxGuideRule
{
    public const int BandCount = 4;

    /// <summary>
    /// Levels up to 2 give band 1, 3–4 band 2, 5–8 band 3 and anything higher band 4, so zero and
    /// negative levels also land in band 1.
    /// </summary>
    public static int BandOf(int level)
    {
        if (level <= 2) { return 1; }
        if (level <= 4) { return 2; }
        if (level <= 8) { return 3; }
        return 4;
    }

    /// <summary>
    /// Null gives an empty array, and " a, B ,a" gives ["A","B"]: blank entries are dropped, the
    /// rest trimmed and upper-cased, and repeats removed with first order kept.
    /// </summary>
    public static string[] ParseRoles(string teachRoles) =>
        (teachRoles ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Units are sorted by UnitNo before positions are compared, and an unknown unitNo gives an
    /// empty set.
    /// </summary>
    public static IReadOnlySet<string> LongRolesFor(IReadOnlyList<SyntaxUnit> courseUnits, int unitNo)
    {
        var ordered = courseUnits.OrderBy(u => u.UnitNo).ToList();
        var roles = new HashSet<string>(StringComparer.Ordinal);
        var current = ordered.FindIndex(u => u.UnitNo == unitNo);
        if (current < 0) { return roles; }

        foreach (var role in ParseRoles(ordered[current].TeachRoles)) { roles.Add(role); }
        // A unit without study content gets only its own roles.
        if (!SyntaxUnitKind.HasStudy(ordered[current].UnitKind)) { return roles; }

        // For a study unit, a role is added when it was first taught at or before this unit and
        // every unit strictly between that first unit and the current one has study content; with
        // the role first at index 1 and the current unit at 4, indexes 2 and 3 must both be study
        // units.
        foreach (var role in ordered.SelectMany(u => ParseRoles(u.TeachRoles)).Distinct(StringComparer.Ordinal))
        {
            var first = ordered.FindIndex(u => ParseRoles(u.TeachRoles).Contains(role, StringComparer.Ordinal));
            if (first < 0 || first > current) { continue; }
            // When first equals current or current − 1, Take gets a count of −1 or 0, so no units
            // are checked and the role qualifies.
            if (!ordered.Skip(first + 1).Take(current - first - 1).Any(u => !SyntaxUnitKind.HasStudy(u.UnitKind)))
            {
                roles.Add(role);
            }
        }
        return roles;
    }

    public static SyntaxGuide For(int level, IReadOnlyList<SyntaxUnit> courseUnits, int unitNo) =>
        new(BandOf(level), LongRolesFor(courseUnits, unitNo), level);
}

/// <summary>
/// Level defaults to 1, so a guide from Band1Long has both grade flags false.
/// </summary>
public sealed record SyntaxGuide(int Band, IReadOnlySet<string> LongRoles, int Level = 1)
{
    public bool IsLong(string role) => LongRoles.Contains(role);

    public bool FromGrade2 => Level >= 2;

    public bool FromGrade3 => Level >= 3;

    public static SyntaxGuide Band1Long(params string[] roles) =>
        new(1, new HashSet<string>(roles, StringComparer.Ordinal));
}

public static class SyntaxNarrationKey
{
    public const string Folder = "audios/syntax/guide";

    /// <summary>
    /// The key is the first 8 bytes of the SHA-256 of the trimmed UTF-8 text as 16 lowercase hex
    /// characters, so surrounding whitespace does not change the file name.
    /// </summary>
    public static string Of(string text)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text.Trim()));
        var b = new System.Text.StringBuilder(16);
        for (var i = 0; i < 8; i++) { b.Append(hash[i].ToString("x2")); }
        return b.ToString();
    }

    public static string PathOf(string text) => $"{Folder}/{Of(text)}.mp3";

    /// <summary>
    /// The trimmed text is used both for deduplication and output, matching the trimming that Of
    /// applies.
    /// </summary>
    public static List<string> LinesOf(IEnumerable<SyntaxDemoScript.Step> steps)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var lines = new List<string>();
        foreach (var step in steps)
        {
            if (step.Kind != SyntaxDemoScript.StepKind.Say || string.IsNullOrWhiteSpace(step.Text)) { continue; }
            if (seen.Add(step.Text.Trim())) { lines.Add(step.Text.Trim()); }
        }
        return lines;
    }
}

public sealed class SyntaxNarrator(IAudioCache cache, IAudioPlayer player)
{
    public async Task PreloadAsync(IEnumerable<string> texts, CancellationToken ct)
    {
        foreach (var text in texts)
        {
            if (string.IsNullOrWhiteSpace(text)) { continue; }
            await cache.PreloadAsync(SyntaxNarrationKey.PathOf(text), ct);
        }
    }

    /// <summary>
    /// Blank texts are skipped, and the method returns false at the first line whose bytes are
    /// still not cached after preloading, so no later lines are preloaded.
    /// </summary>
    public async Task<bool> HasAllAsync(IEnumerable<string> texts, CancellationToken ct)
    {
        foreach (var text in texts)
        {
            if (string.IsNullOrWhiteSpace(text)) { continue; }
            var path = SyntaxNarrationKey.PathOf(text);
            await cache.PreloadAsync(path, ct);
            if (cache.GetCachedBytes(path) == null) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Missing audio is logged and the line is skipped. Cancellation is rethrown, while other
    /// playback errors are only logged.
    /// </summary>
    public async Task SpeakAsync(string text, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text)) { return; }
        var path = SyntaxNarrationKey.PathOf(text);
        await cache.PreloadAsync(path, ct);
        var bytes = cache.GetCachedBytes(path);
        if (bytes == null)
        {
            AppLog.Warn(LogPolicy.NoAudio("구문 길잡이 말", text), null);
            return;
        }
        try { await player.PlayAsync(bytes, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { AppLog.Warn("[Syntax] 읽어 주기 실패 — 이 줄은 글자만", ex); }
    }

    /// <summary>
    /// Pause, Resume and Cancel log any player exception instead of letting it reach the caller.
    /// </summary>
    public void Pause() { try { player.Pause(); } catch (Exception ex) { AppLog.Warn("[Syntax] 읽어 주기 일시정지 실패", ex); } }

    public void Resume() { try { player.Resume(); } catch (Exception ex) { AppLog.Warn("[Syntax] 읽어 주기 계속 실패", ex); } }

    public void Cancel() { try { player.Stop(); } catch (Exception ex) { AppLog.Warn("[Syntax] 읽어 주기 멈춤 실패", ex); } }
}
