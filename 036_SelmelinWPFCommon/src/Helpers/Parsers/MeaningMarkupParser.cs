/*
 * Splits meaning text into an ordered list of plain runs and runs tagged {L:...} or {R:...}; Strip
 * joins every segment's text, dropping only the tag syntax.
 */
using System.Collections.Generic;

namespace Selmelin.WPF.Common.Helpers.Parsers;

public static class MeaningMarkupParser
{
    public enum Side { Plain, Prefix, Suffix }

    public readonly record struct Segment(string Text, Side Side);

    public static List<Segment> Parse(string markup)
    {
        var result = new List<Segment>();
        // Null or empty input gives an empty list, so Strip returns an empty string.
        if (string.IsNullOrEmpty(markup)) return result;

        var chunk = new System.Text.StringBuilder();
        int i = 0;
        while (i < markup.Length)
        {
            // A tag opens only with a brace, then L or R, then a colon; for example "a{L:b}c"
            // yields Plain "a", Prefix "b", Plain "c".
            if (markup[i] == '{' && i + 2 < markup.Length &&
                (markup[i + 1] == 'L' || markup[i + 1] == 'R') &&
                markup[i + 2] == ':')
            {
                int end = markup.IndexOf('}', i + 3);
                // If no closing brace follows, the opening brace is kept as plain text and
                // scanning moves on one character.
                if (end > 0)
                {
                    if (chunk.Length > 0) { result.Add(new Segment(chunk.ToString(), Side.Plain)); chunk.Clear(); }
                    var side = markup[i + 1] == 'L' ? Side.Prefix : Side.Suffix;
                    var content = markup.Substring(i + 3, end - (i + 3));
                    // An empty tag such as {R:} is removed and adds no segment.
                    if (content.Length > 0) result.Add(new Segment(content, side));
                    i = end + 1;
                    continue;
                }
            }
            chunk.Append(markup[i]);
            i++;
        }
        if (chunk.Length > 0) result.Add(new Segment(chunk.ToString(), Side.Plain));
        return result;
    }

    public static string Strip(string markup)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var s in Parse(markup)) sb.Append(s.Text);
        return sb.ToString();
    }
}
