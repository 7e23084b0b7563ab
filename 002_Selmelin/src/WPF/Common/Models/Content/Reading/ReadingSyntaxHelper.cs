/*
 * Holds one helper message for a book. The message can be narrowed by sentence, chunk index, chunk
 * code or student input.
 */
using Selmelin.WPF.Common.Models.Content;

namespace Selmelin.WPF.Common.Models.Content.Reading;

/// <summary>
/// 직독직해 모드 분석 카드 풀.
/// </summary>
public class ReadingSyntaxHelper
{
    public int HelperId { get; set; }
    public int BookId { get; set; }
    public int? SentenceId { get; set; }
    public int? ChunkIdx { get; set; }
    public string? ChunkCode { get; set; }
    public string? StudentInput { get; set; }
    public string Message { get; set; } = "";
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";
}
