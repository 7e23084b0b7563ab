/*
 * Row model for a listening sentence, filled by ContentDbReader's sentence query through its
 * column aliases; only AudioClipUrl may be null.
 */
namespace Selmelin.WPF.Common.Models.Content.Listening;

/// <summary>단문(list) 한 줄 — 받아쓰기와 결과 화면의 스크립트.</summary>
public class ListeningSentence
{
    public int SentenceId { get; set; }
    public int ListId { get; set; }
    public int SentenceNo { get; set; }
    public string SentenceEn { get; set; } = string.Empty;
    public string SentenceKo { get; set; } = string.Empty;
    public string? AudioClipUrl { get; set; }
}
