using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Selmelin.WPF.Common.Helpers.Parsers;

/// <summary>등급 테스트 콘텐츠 HTML 서식 파서.
/// 태그: &lt;u&gt; (밑줄) · &lt;span class="red"&gt; (글자색) · &lt;br/&gt; (줄바꿈) + &amp;nbsp; 엔티티.</summary>
public static class GradeTestHtmlParser
{
    /// <summary>텍스트 구간 1개 — <see cref="IsLineBreak"/>이면 <see cref="Text"/>는 비고 줄바꿈을 뜻한다.</summary>
    public sealed class Piece
    {
        /// <summary>
        /// Empty for line-break pieces. Spaces from &amp;nbsp; are kept.
        /// </summary>
        public string Text { get; init; } = "";
        public bool Underline { get; init; }
        public bool Red { get; init; }
        public bool IsLineBreak { get; init; }
    }

    /// <summary>HTML 문자열을 서식 구간으로 파싱한다.</summary>
    public static List<Piece> Parse(string? raw)
    {
        var pieces = new List<Piece>();
        if (string.IsNullOrEmpty(raw)) return pieces;

        var buffer = new StringBuilder();
        var underline = false;
        var red = false;

        // Flush runs before every style change, so each piece carries exactly one style state.
        void Flush()
        {
            if (buffer.Length == 0) return;
            pieces.Add(new Piece { Text = buffer.ToString(), Underline = underline, Red = red });
            buffer.Clear();
        }

        var i = 0;
        while (i < raw.Length)
        {
            // 엔티티
            if (raw[i] == '&' && Match(raw, i, "&nbsp;"))
            {
                buffer.Append(' ');
                i += 6;
                continue;
            }

            if (raw[i] == '<')
            {
                // Tags are matched case-insensitively and by exact text. Any other tag, or one
                // with different spacing or attributes, stays in the output as literal text.
                if (Match(raw, i, "<u>")) { Flush(); underline = true; i += 3; continue; }
                // The styles are flags, not a stack. Nested &lt;u&gt; tags are closed entirely by
                // the first &lt;/u&gt;.
                if (Match(raw, i, "</u>")) { Flush(); underline = false; i += 4; continue; }
                // The token is 18 characters long, so i advances by 18. The length must change if
                // the token does.
                if (Match(raw, i, "<span class=\"red\">")) { Flush(); red = true; i += 18; continue; }
                // Any &lt;/span&gt; clears red, even one closing a span that was not red.
                if (Match(raw, i, "</span>")) { Flush(); red = false; i += 7; continue; }
                // A break is emitted as its own piece after flushing, so the text stays in order
                // around it.
                if (Match(raw, i, "<br/>")) { Flush(); pieces.Add(new Piece { IsLineBreak = true }); i += 5; continue; }
                if (Match(raw, i, "<br>")) { Flush(); pieces.Add(new Piece { IsLineBreak = true }); i += 4; continue; }
            }

            buffer.Append(raw[i]);
            i++;
        }

        // Text left after the last tag is flushed here. The input can end inside an open tag
        // without error.
        Flush();
        return pieces;
    }

    /// <summary>파싱 후 텍스트만 추출(줄바꿈은 공백으로).</summary>
    public static string ToPlainText(string? raw)
    {
        var sb = new StringBuilder();
        // Line breaks become single spaces, so the output has no newlines.
        foreach (var piece in Parse(raw)) sb.Append(piece.IsLineBreak ? ' ' : piece.Text);
        return sb.ToString();
    }

    private static bool Match(string src, int at, string token)
        => at + token.Length <= src.Length && string.Compare(src, at, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>첨부 속성 — TextBlock에 원문 HTML을 건다. 값이 바뀌면 서식 구간을 Run으로 다시 짓는다.</summary>
    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.RegisterAttached("Html", typeof(string), typeof(GradeTestHtmlParser),
            new PropertyMetadata("", OnHtmlChanged));

    /// <summary>
    /// Null is accepted, and Parse treats it the same as an empty string.
    /// </summary>
    public static void SetHtml(DependencyObject d, string? value) => d.SetValue(HtmlProperty, value);
    public static string GetHtml(DependencyObject d) => (string)d.GetValue(HtmlProperty);

    /// <summary><c>red</c> 서식(&lt;span class="red"&gt;)의 글자색 브러시 — 비워두면 기본 빨강을 쓴다.</summary>
    public static readonly DependencyProperty HtmlRedBrushProperty =
        DependencyProperty.RegisterAttached("HtmlRedBrush", typeof(Brush), typeof(GradeTestHtmlParser),
            new PropertyMetadata(null, OnHtmlChanged));

    public static void SetHtmlRedBrush(DependencyObject d, Brush? value) => d.SetValue(HtmlRedBrushProperty, value);
    public static Brush? GetHtmlRedBrush(DependencyObject d) => (Brush?)d.GetValue(HtmlRedBrushProperty);

    /// <summary><c>&lt;u&gt;</c> 밑줄 색 브러시 — 비워두면 기본 밑줄을 쓴다.</summary>
    public static readonly DependencyProperty HtmlUnderlineBrushProperty =
        DependencyProperty.RegisterAttached("HtmlUnderlineBrush", typeof(Brush), typeof(GradeTestHtmlParser),
            new PropertyMetadata(null, OnHtmlChanged));

    public static void SetHtmlUnderlineBrush(DependencyObject d, Brush? value) => d.SetValue(HtmlUnderlineBrushProperty, value);
    public static Brush? GetHtmlUnderlineBrush(DependencyObject d) => (Brush?)d.GetValue(HtmlUnderlineBrushProperty);

    /// <summary><c>red</c> 서식 구간의 밑줄 색 브러시 — 설정하면 붉은 구간에 밑줄을 그린다. 비워두면 밑줄을 덧붙이지 않는다.</summary>
    public static readonly DependencyProperty HtmlRedUnderlineBrushProperty =
        DependencyProperty.RegisterAttached("HtmlRedUnderlineBrush", typeof(Brush), typeof(GradeTestHtmlParser),
            new PropertyMetadata(null, OnHtmlChanged));

    public static void SetHtmlRedUnderlineBrush(DependencyObject d, Brush? value) => d.SetValue(HtmlRedUnderlineBrushProperty, value);
    public static Brush? GetHtmlRedUnderlineBrush(DependencyObject d) => (Brush?)d.GetValue(HtmlRedUnderlineBrushProperty);

    /// <summary>
    /// Shared by all TextBlocks when HtmlRedBrush is not set.
    /// </summary>
    private static readonly Brush DefaultRed = new SolidColorBrush(Color.FromRgb(255, 90, 90));

    /// <summary>색상 브러시로 2px 밑줄 장식을 만든다.</summary>
    private static TextDecorationCollection ColoredUnderline(Brush brush)
    {
        // A 2px pen at a 3px offset. Freezing it lets the decoration be shared and reused across
        // runs.
        var pen = new Pen(brush, 2);
        pen.Freeze();
        var collection = new TextDecorationCollection();
        collection.Add(new TextDecoration(TextDecorationLocation.Underline, pen, 3, TextDecorationUnit.Pixel, TextDecorationUnit.Pixel));
        collection.Freeze();
        return collection;
    }

    /// <summary>Html 또는 색 속성 변경 시 TextBlock 인라인을 새로 짓는다.</summary>
    private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlock targets are handled. The property is ignored on any other element.
        if (d is not TextBlock tb) return;

        // Every change rebuilds from scratch, so the brush properties also re-render the full
        // text.
        tb.Inlines.Clear();

        // Brushes are read once per rebuild, so all runs share the same decoration objects.
        var red = GetHtmlRedBrush(tb) ?? DefaultRed;
        var underline = GetHtmlUnderlineBrush(tb);
        var underlineDecorations = underline is null ? null : ColoredUnderline(underline);
        var redUnderline = GetHtmlRedUnderlineBrush(tb);
        var redDecorations = redUnderline is null ? null : ColoredUnderline(redUnderline);

        foreach (var piece in Parse(GetHtml(tb)))
        {
            if (piece.IsLineBreak)
            {
                tb.Inlines.Add(new LineBreak());
                continue;
            }

            var run = new Run(piece.Text);
            // Without a custom brush, the standard underline is used.
            if (piece.Underline) run.TextDecorations = underlineDecorations ?? TextDecorations.Underline;
            if (piece.Red)
            {
                run.Foreground = red;
                // The red underline replaces any &lt;u&gt; underline on the same run rather than
                // adding to it. Without a red-underline brush, the &lt;u&gt; underline stays.
                if (redDecorations is not null) run.TextDecorations = redDecorations;
            }
            tb.Inlines.Add(run);
        }
    }
}
