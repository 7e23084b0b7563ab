namespace Selmelin.WPF.Common.Models.Content.Ebooks;

/// <summary>전자책 코스 한 권 — 레벨별 선반에 BookOrder 순으로 놓인다.</summary>
public class EbookBook
{
    public int CourseId { get; set; }
    public int Level { get; set; }
    public int BookOrder { get; set; }
    public string CourseTitle { get; set; } = string.Empty;
}
