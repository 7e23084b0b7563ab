/*
 * Pins how GradeTestHtmlParser turns a small HTML subset into styled pieces and plain text. It
 * also pins how MeaningMarkupParser splits {L:...} and {R:...} tags, with malformed input left as
 * text.
 */
using Selmelin.WPF.Common.Helpers.Parsers;
using static Selmelin.WPF.Common.Helpers.Parsers.MeaningMarkupParser;

namespace Selmelin.Tests.Common;

public sealed class ParserTests
{
    [Fact]
    public void Grade_test_html_gives_styled_pieces_and_keeps_unknown_tags_as_text()
    {
        // Tags match case-insensitively, so <U> is closed by </u>. Underline and red close
        // independently even where they overlap. <br/> yields an empty line-break piece, &nbsp;
        // becomes a space, and the unknown <b> stays as literal text.
        var pieces = GradeTestHtmlParser.Parse("a<U>b<span class=\"red\">c</u>d</span>e<br/>f&nbsp;g<b>h");

        Assert.Equal(
            new[] { ("a", false, false, false), ("b", true, false, false), ("c", true, true, false),
                    ("d", false, true, false), ("e", false, false, false), ("", false, false, true),
                    ("f g<b>h", false, false, false) },
            pieces.Select(p => (p.Text, p.Underline, p.Red, p.IsLineBreak)));
        // In plain text the line break and &nbsp; both become single spaces, so "e<br/>f&nbsp;g"
        // reads "e f g".
        Assert.Equal("abcde f g<b>h", GradeTestHtmlParser.ToPlainText("a<U>b<span class=\"red\">c</u>d</span>e<br/>f&nbsp;g<b>h"));
        Assert.Empty(GradeTestHtmlParser.Parse(null));
        // An unclosed tag is returned as written.
        Assert.Equal("x<span", GradeTestHtmlParser.ToPlainText("x<span"));
    }

    [Fact]
    public void Meaning_markup_splits_prefix_and_suffix_tags_and_leaves_broken_ones_plain()
    {
        // {L:b} marks b as a prefix and {R:d} marks d as a suffix; the empty {R:} gives no
        // segment.
        Assert.Equal(
            new[] { new Segment("a", Side.Plain), new Segment("b", Side.Prefix), new Segment("c", Side.Plain),
                    new Segment("d", Side.Suffix) },
            Parse("a{L:b}c{R:}{R:d}"));
        Assert.Equal("x{L:y", Strip("x{L:y"));
        // Strip keeps an unknown tag letter with its braces, just as it keeps the unclosed {L:
        // above.
        Assert.Equal("{Q:z}", Strip("{Q:z}"));
        Assert.Empty(Parse(""));
    }
}
